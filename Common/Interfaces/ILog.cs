using Common.Interfaces;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.ComponentModel.Composition;

namespace Common.Interfaces
{
    public interface ILog : IDisposable
    {
        void Warn( string msg, params object[] args );
        void Debug( string msg, params object[] args );
        void Diag( string category, string msg, params object[] args );
        // **********************************************************************
        // see if a diag is even enabled to avoid the work of the call if not
        // **********************************************************************
        bool IsDiagCategoryEnabled( string category );
        void Init( LogOptions options );
        // **********************************************************************
        // For debugging, if the Log has LogToStream on, returns the contents
        // **********************************************************************
        string DumpMemoryStream();
    }
}
