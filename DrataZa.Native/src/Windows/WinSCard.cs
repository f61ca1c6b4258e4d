/*
 * Windows form of the PC/SC declarations, bound to winscard.dll with Unicode strings; callers
 * establish a context, list readers, poll status and release the context.
 */
using System.Runtime.InteropServices;

namespace DrataZa.Native.Windows;

internal static class WinSCard
{
    public const uint ScopeUser = 0;
    public const int Success = 0;
    public const uint StateUnaware = 0x00000;
    public const uint StatePresent = 0x00020;

    [DllImport("winscard.dll")]
    public static extern int SCardEstablishContext(
        uint dwScope,
        nint pvReserved1,
        nint pvReserved2,
        out nint phContext);

    [DllImport("winscard.dll")]
    public static extern int SCardReleaseContext(nint hContext);

    /// <summary>
    /// Lengths count chars, not bytes: a first call with a null buffer gets the size, and a second
    /// fills the array with null-separated names.
    /// </summary>
    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    public static extern int SCardListReaders(
        nint hContext,
        string? mszGroups,
        char[]? mszReaders,
        ref int pcchReaders);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    public static extern int SCardGetStatusChange(
        nint hContext,
        uint dwTimeout,
        [In, Out] ScardReaderState[] rgReaderStates,
        uint cReaders);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ScardReaderState
    {
        public string szReader;

        public nint pvUserData;

        /// <summary>
        /// StateUnaware makes the call report the current state at once in dwEventState, where the
        /// StatePresent bit marks a card.
        /// </summary>
        public uint dwCurrentState;

        public uint dwEventState;

        public uint cbAtr;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] rgbAtr;
    }
}
