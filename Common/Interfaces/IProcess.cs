using System;

namespace Common.Interfaces
{
    public interface IProcess
    {
        // **********************************************************************
        // Quit - tell the application to terminate
        // **********************************************************************
        void Exit( int exitCode );
        // **********************************************************************
        // add an action to call when the application is quitting
        // **********************************************************************
        void OnExit( Action<int> onExitAction );
        // **********************************************************************
        // is the application quitting?
        // **********************************************************************
        bool Exiting { get; }
    }
}
