using System;

namespace Common.Interfaces
{
    public interface IDI
    {
        // Get the only exported instance of the supplied type. Throw if there are any errors/ambiguities.
        T One<T>();
        object One( Type t );
        
        // Get a new instance of the supplied type, satisfying dependencies. Throw if there are any errors/ambiguities.
        T New<T>();
        object New( Type t );

        // Get any one exported instance of the requested type. Throw if there are any errors/ambiguities.
        T Any<T>();
        object Any( Type t );
        
        // Get a collection of all exported instances of the requested type. Throw if there are any errors/ambiguities.
        System.Collections.Generic.IEnumerable<T> Many<T>();
        System.Collections.Generic.IEnumerable<object> Many( Type t );

        // Satisfy imports into the object.
        void Satisfy( object o );
    }
}
