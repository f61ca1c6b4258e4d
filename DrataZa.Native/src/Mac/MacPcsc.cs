/*
 * Declares the macOS PC/SC framework calls used to open a smart card context, list readers and
 * poll their state. The handle from SCardEstablishContext goes to the other calls and is freed
 * with SCardReleaseContext.
 */
using System.Runtime.InteropServices;

namespace DrataZa.Native.Mac;

internal static class MacPcsc
{
    private const string PcscFramework = "/System/Library/Frameworks/PCSC.framework/PCSC";

    public const uint ScopeUser = 0;
    public const int Success = 0;
    public const uint StateUnaware = 0x00000;
    public const uint StatePresent = 0x00020;

    [DllImport(PcscFramework)]
    public static extern int SCardEstablishContext(
        uint dwScope,
        nint pvReserved1,
        nint pvReserved2,
        out nint phContext);

    [DllImport(PcscFramework)]
    public static extern int SCardReleaseContext(nint hContext);

    /// <summary>
    /// A call with a null buffer reports the needed length in pcchReaders; a second call fills the
    /// bytes with null-separated reader names.
    /// </summary>
    [DllImport(PcscFramework, CharSet = CharSet.Ansi)]
    public static extern int SCardListReaders(
        nint hContext,
        string? mszGroups,
        byte[]? mszReaders,
        ref int pcchReaders);

    [DllImport(PcscFramework, CharSet = CharSet.Ansi)]
    public static extern int SCardGetStatusChange(
        nint hContext,
        uint dwTimeout,
        [In, Out] ScardReaderState[] rgReaderStates,
        uint cReaders);

    public struct ScardReaderState
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string szReader;

        public nint pvUserData;

        public uint dwCurrentState;

        public uint dwEventState;

        public uint cbAtr;

        /// <summary>
        /// Fixed 36-byte inline buffer; cbAtr says how many bytes hold the card's ATR.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] rgbAtr;
    }
}
