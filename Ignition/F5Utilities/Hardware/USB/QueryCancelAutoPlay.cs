/*
 * Declares the Windows shell's IQueryCancelAutoPlay COM interface, the content-type flags passed
 * to it, and a disposable contract exposing a volume label.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace F5Utilities.Hardware.USB {
    /// <summary>
    /// Indication of media content (for example, a DVD or music CD).
    /// The application can combine two of these flag values with the bitwise OR
    /// (|) operator to describe media that contains two different content types.
    /// The autoplay application parses this flag to determine which content
    /// types the autoplay application supports.
    /// </summary>
    [Flags]
    public enum AutorunContent : int {
        AutorunInf = 0x00000002,
        AudioCD = 0x00000004,
        DVDMovie = 0x00000008,
        BlankCD = 0x00000010,
        BlankDVD = 0x00000020,
        UnknownContent = 0x00000040,
        AutoPlayPictures = 0x00000080,
        AutoPlayMusics = 0x00000100,
        AutoPlayMovies = 0x00000200
    }

    /// <summary>
    /// Binds to the shell's interface ID with an IUnknown-only vtable, so member order and
    /// signatures must match the native declaration.
    /// </summary>
    [ComImport]
    [Guid("DDEFE873-6997-4e68-BE26-39B633ADBE12")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IQueryCancelAutoPlay {
        /// <summary>
        /// PreserveSig returns the HRESULT unchanged instead of turning failures into exceptions;
        /// in the shell's contract S_FALSE cancels AutoPlay and S_OK lets it proceed.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int AllowAutoPlay(
            [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
            [MarshalAs(UnmanagedType.U4)] AutorunContent dwContentType,
            [MarshalAs(UnmanagedType.LPWStr)] string pszLabel,
            [MarshalAs(UnmanagedType.U4)] int dwSerialNumber);
    }

    public interface ICancelAutoPlay : IDisposable {
        string VolumeLabel {
            get;
            set;
        }
    }

}
