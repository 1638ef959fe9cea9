/*
 * Hosts a native child window inside WPF. BuildWindowCore creates a visible "static" child of the
 * supplied parent at the panel's current size and keeps its handle in Hwnd so other code can reach
 * it. DestroyWindowCore destroys that handle when WPF tears down the host.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WindowsCommon.WpfControls
{
    public class HwndPanel : HwndHost
    {
        [Flags]
        private enum WindowStyles : UInt32
        {
            /// <summary>
            /// Win32 window style flags for a child window and for one that is shown on creation.
            /// </summary>
            WS_CHILD = 0x40000000,
            WS_VISIBLE = 0x10000000,
        }

        public IntPtr Hwnd { get; set; }

        [DllImport("user32.dll", EntryPoint = "DestroyWindow", CharSet = CharSet.Unicode)]
        internal static extern bool DestroyWindow(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateWindowEx(
            int dwExStyle,
            string lpszClassName,
            string lpszWindowName,
            uint style,
            int x,
            int y,
            int width,
            int height,
            IntPtr hwndParent,
            IntPtr hMenu,
            IntPtr hInst,
            [MarshalAs(UnmanagedType.AsAny)] object pvParam);


        protected override HandleRef BuildWindowCore(HandleRef parent)
        {
            // The size is read from ActualWidth and ActualHeight when the window is built.
            this.Hwnd = CreateWindowEx(
                0,
                "static",
                "",
                (uint)(WindowStyles.WS_VISIBLE | WindowStyles.WS_CHILD),
                0,
                0,
                (int)this.ActualWidth,
                (int)this.ActualHeight,
                parent.Handle,
                IntPtr.Zero,
                IntPtr.Zero,
                0);
            return new HandleRef(this, this.Hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            // Destroys the handle that WPF passes in, which is the one returned from
            // BuildWindowCore.
            DestroyWindow(hwnd.Handle);
        }

    }
}
