/*
 * Sets the app-wide wait cursor while an instance lives, and Dispose puts back whatever override
 * was active before.
 */
using System;
using System.Windows.Input;

namespace WindowsCommon
{
    public class WaitCursor : IDisposable
    {
        private Cursor previous;

        public WaitCursor()
        {
            this.previous = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = this.previous;
        }
    }
}
