using System.ComponentModel;
using System.Runtime.InteropServices;

namespace LordeLia.Native;

/// <summary>
/// One reader as the presence monitor posts it: <c>{ name, cardPresent }</c>.
/// </summary>
internal readonly record struct SmartCardPresence(string Name, bool CardPresent);

/// <summary>
/// Smart cards over PC/SC (<c>winscard.dll</c>). Every call opens its own user-scope context, so a
/// presence poll never shares a handle with an open card session.
/// </summary>
internal static class SmartCardReader
{
    private const int SCARD_S_SUCCESS = 0;
    private const int SCARD_SCOPE_USER = 0;
    private const int SCARD_SHARE_SHARED = 2;
    private const int SCARD_PROTOCOL_T0 = 1;
    private const int SCARD_PROTOCOL_T1 = 2;
    private const int SCARD_LEAVE_CARD = 0;
    private const int SCARD_STATE_PRESENT = 0x20;
    private const int SCARD_E_UNKNOWN_READER = unchecked((int)0x80100009);
    private const int SCARD_E_NO_SMARTCARD = unchecked((int)0x8010000C);
    private const int SCARD_E_NO_SERVICE = unchecked((int)0x8010001D);
    private const int SCARD_E_SERVICE_STOPPED = unchecked((int)0x8010001E);
    private const int SCARD_E_NO_READERS_AVAILABLE = unchecked((int)0x8010002E);
    private const int SCARD_W_REMOVED_CARD = unchecked((int)0x80100069);

    /// <summary>
    /// Room for an extended-length response (65,536 data bytes plus SW1 SW2), so a card answering
    /// more than a short APDU's 256 bytes is not cut off with an insufficient-buffer error.
    /// </summary>
    private const int MaxResponseBytes = 65_538;

    private const string NoReaderMessage = "No smart card reader is connected";

    /// <summary>
    /// Every reader and whether it holds a card. No reader, or no smart-card service (Windows stops
    /// it when the last reader is unplugged), is an empty snapshot rather than an error.
    /// </summary>
    public static IReadOnlyList<SmartCardPresence> ReadPresence()
    {
        if (EstablishContext() is not { } context)
        {
            return [];
        }

        try
        {
            return Query(context);
        }
        finally
        {
            SCardReleaseContext(context);
        }
    }

    /// <summary>
    /// Connects, in shared mode so other applications keep access, to the named reader or else the
    /// first reader holding a card. The session owns the context and releases it on dispose.
    /// </summary>
    public static ISmartCardSession ConnectFirst(string? readerName)
    {
        var context = EstablishContext() ?? throw new InvalidOperationException(NoReaderMessage);
        try
        {
            var reader = !string.IsNullOrEmpty(readerName) ? readerName : FirstReaderWithCard(Query(context));
            var rc = SCardConnect(
                context,
                reader,
                SCARD_SHARE_SHARED,
                SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1,
                out var card,
                out var protocol);
            if (rc is SCARD_E_NO_SMARTCARD or SCARD_W_REMOVED_CARD)
            {
                throw new InvalidOperationException($"No smart card is inserted in reader '{reader}'");
            }
            if (rc == SCARD_E_UNKNOWN_READER)
            {
                throw new InvalidOperationException($"Smart card reader '{reader}' is not connected");
            }
            Check(rc, "SCardConnect");
            return new Session(context, card, protocol, reader);
        }
        catch
        {
            // The session never took ownership, so the context would otherwise leak.
            SCardReleaseContext(context);
            throw;
        }
    }

    private static string FirstReaderWithCard(SmartCardPresence[] readers)
    {
        if (readers.Length == 0)
        {
            throw new InvalidOperationException(NoReaderMessage);
        }

        foreach (var reader in readers)
        {
            if (reader.CardPresent)
            {
                return reader.Name;
            }
        }

        throw new InvalidOperationException("No smart card is inserted in any reader");
    }

    /// <summary>
    /// Null when PC/SC has no reader or no running service; throws on any other failure.
    /// </summary>
    private static nint? EstablishContext()
    {
        var rc = SCardEstablishContext(SCARD_SCOPE_USER, 0, 0, out var context);
        if (IsUnavailable(rc))
        {
            return null;
        }
        Check(rc, "SCardEstablishContext");
        return context;
    }

    private static SmartCardPresence[] Query(nint context)
    {
        // The first call asks for the length of the multi-string in characters, the second fills it.
        var length = 0;
        var rc = SCardListReaders(context, null, null, ref length);
        var buffer = new char[Math.Max(length, 1)];
        if (rc == SCARD_S_SUCCESS)
        {
            rc = SCardListReaders(context, null, buffer, ref length);
        }
        if (IsUnavailable(rc))
        {
            return [];
        }
        Check(rc, "SCardListReaders");

        // "Reader A\0Reader B\0\0": each name ends in a NUL and an empty one ends the list.
        var names = new string(buffer, 0, length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        if (names.Length == 0)
        {
            return [];
        }

        // A current state of UNAWARE (0) always differs from the real one, so a zero timeout returns
        // at once with every reader's present state instead of waiting for a change.
        var states = Array.ConvertAll(names, name => new ReaderState { Reader = name, Atr = new byte[36] });
        rc = SCardGetStatusChange(context, 0, states, states.Length);
        if (IsUnavailable(rc))
        {
            return [];
        }
        Check(rc, "SCardGetStatusChange");
        return Array.ConvertAll(states, state =>
            new SmartCardPresence(state.Reader, (state.EventState & SCARD_STATE_PRESENT) != 0));
    }

    private static bool IsUnavailable(int rc)
        => rc is SCARD_E_NO_READERS_AVAILABLE or SCARD_E_NO_SERVICE or SCARD_E_SERVICE_STOPPED;

    private static void Check(int rc, string operation)
    {
        if (rc != SCARD_S_SUCCESS)
        {
            throw new Win32Exception(rc, $"{operation} failed (0x{rc:X8})");
        }
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private sealed class Session(nint context, nint card, int protocol, string readerName) : ISmartCardSession
    {
        private int _disposed;

        public string ReaderName => readerName;

        public byte[] Transmit(byte[] apdu)
        {
            // The send PCI is SCARD_PCI_T0 or SCARD_PCI_T1: the protocol the card negotiated on
            // connect, and the 8-byte header length.
            var pci = new IoRequest { Protocol = protocol, PciLength = Marshal.SizeOf<IoRequest>() };
            var response = new byte[MaxResponseBytes];
            var length = response.Length;
            Check(SCardTransmit(card, ref pci, apdu, apdu.Length, 0, response, ref length), "SCardTransmit");
            return response[..length];
        }

        public void Dispose()
        {
            // A second dispose must not release handles that may by then belong to another session.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            SCardDisconnect(card, SCARD_LEAVE_CARD);
            SCardReleaseContext(context);
        }
    }

    // ----- winscard.dll -------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct IoRequest
    {
        public int Protocol;
        public int PciLength;
    }

    /// <summary>SCARD_READERSTATEW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReaderState
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Reader;
        public nint UserData;
        public int CurrentState;
        public int EventState;
        public int AtrLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] Atr;
    }

    [DllImport("winscard.dll")]
    private static extern int SCardEstablishContext(int scope, nint reserved1, nint reserved2, out nint context);

    [DllImport("winscard.dll")]
    private static extern int SCardReleaseContext(nint context);

    [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
    private static extern int SCardListReaders(nint context, string? groups, [Out] char[]? readers, ref int length);

    [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
    private static extern int SCardGetStatusChange(nint context, int timeout, [In, Out] ReaderState[] states, int count);

    [DllImport("winscard.dll", EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
    private static extern int SCardConnect(
        nint context, string reader, int shareMode, int preferredProtocols, out nint card, out int activeProtocol);

    [DllImport("winscard.dll")]
    private static extern int SCardTransmit(
        nint card, ref IoRequest sendPci, byte[] send, int sendLength, nint receivePci, [Out] byte[] receive, ref int receiveLength);

    [DllImport("winscard.dll")]
    private static extern int SCardDisconnect(nint card, int disposition);
}
