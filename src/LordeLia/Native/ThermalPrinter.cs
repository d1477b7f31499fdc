using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace LordeLia.Native;

/// <summary>
/// ESC/POS thermal printing to USB printers (a RAW job through the Windows spooler) and to
/// network printers (raw TCP).
///
/// The spooler calls sit behind <see cref="IUsbPrinterApi"/> so that printer selection and the
/// short-write check can run against fakes.
/// </summary>
public static class ThermalPrinter
{
    /// <summary>
    /// One <c>findPrinters</c> entry; goes on the wire as <c>{ name, portName, connection }</c>,
    /// the shape the page hands back to <c>print</c>.
    /// </summary>
    internal sealed record UsbPrinterEntry(string Name, string PortName)
    {
        public string Connection => "USB";
    }

    /// <summary>
    /// The installed printers whose port is a USB port (the spooler names them "USB001", ...).
    /// </summary>
    internal static List<UsbPrinterEntry> EnumerateUsbPrinters(IUsbPrinterApi api)
        => api.GetPrinters()
            .Where(printer => printer.PortName.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
            .Select(printer => new UsbPrinterEntry(printer.Name, printer.PortName))
            .ToList();

    /// <summary>
    /// Sends the bytes as one RAW job to the installed printer whose port name or name is the
    /// identifier.
    /// </summary>
    internal static void PrintRaw(string? identifier, byte[] bytes, IUsbPrinterApi api)
    {
        // The port name is tried like the name because the page may hand back either, and the
        // spooler only opens printers by name.
        var name = identifier == null
            ? null
            : api.GetPrinters()
                .Where(printer => string.Equals(printer.PortName, identifier, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(printer.Name, identifier, StringComparison.OrdinalIgnoreCase))
                .Select(printer => printer.Name)
                .FirstOrDefault();
        if (name == null)
        {
            throw new InvalidOperationException($"USB printer '{identifier ?? "(none given)"}' is not installed on this PC");
        }

        // A partial job would print a cut-off receipt with no sign of failure, so it is an error.
        var written = api.WriteRawJob(name, bytes);
        if (written != bytes.Length)
        {
            throw new IOException($"USB printer '{name}' accepted only {written} of {bytes.Length} bytes");
        }
    }

    /// <summary>
    /// Writes the raw ESC/POS payload to a network printer. Only the connect is bounded by the
    /// timeout: a big receipt may legitimately take longer to drain into a slow printer.
    /// </summary>
    public static async Task PrintEscposTcpAsync(string ip, int port, byte[] bytes, int timeoutMs)
    {
        using var client = new TcpClient();
        using (var timeout = new CancellationTokenSource(timeoutMs))
        {
            try
            {
                await client.ConnectAsync(ip, port, timeout.Token);
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested)
            {
                throw new TimeoutException($"Network printer {ip}:{port} did not accept a connection within {timeoutMs} ms");
            }
        }

        await client.GetStream().WriteAsync(bytes);
    }

    // ----- Spooler seam -------------------------------------------------------

    internal interface IUsbPrinterApi
    {
        /// <summary>Every installed printer (local and connected) with its port.</summary>
        IReadOnlyList<(string Name, string PortName)> GetPrinters();

        /// <summary>Sends one RAW job; returns how many bytes the spooler took.</summary>
        int WriteRawJob(string printerName, byte[] bytes);
    }

    /// <summary>
    /// Production adapter over winspool.drv.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class DefaultUsbPrinterApi : IUsbPrinterApi
    {
        private const int PRINTER_ENUM_LOCAL = 0x2;
        private const int PRINTER_ENUM_CONNECTIONS = 0x4;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        public IReadOnlyList<(string Name, string PortName)> GetPrinters()
        {
            const int flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
            // The first call only asks how big the buffer must be; with no printers installed it
            // succeeds and needs nothing.
            if (!EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out var needed, out _)
                && Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
            {
                throw Failure("EnumPrinters");
            }

            var printers = new List<(string Name, string PortName)>();
            if (needed == 0)
            {
                return printers;
            }

            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!EnumPrinters(flags, null, 2, buffer, needed, out _, out var returned))
                {
                    throw Failure("EnumPrinters");
                }

                var size = Marshal.SizeOf<PRINTER_INFO_2>();
                for (var index = 0; index < returned; index++)
                {
                    var info = Marshal.PtrToStructure<PRINTER_INFO_2>(buffer + index * size);
                    printers.Add((info.pPrinterName ?? "", info.pPortName ?? ""));
                }

                return printers;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public int WriteRawJob(string printerName, byte[] bytes)
        {
            if (!OpenPrinter(printerName, out var handle, IntPtr.Zero))
            {
                throw Failure("OpenPrinter");
            }

            try
            {
                // RAW makes the spooler pass the ESC/POS bytes through untouched by the driver.
                var document = new DOC_INFO_1 { pDocName = "ESC/POS receipt", pDatatype = "RAW" };
                if (StartDocPrinter(handle, 1, ref document) == 0)
                {
                    throw Failure("StartDocPrinter");
                }

                int written;
                try
                {
                    if (!StartPagePrinter(handle))
                    {
                        throw Failure("StartPagePrinter");
                    }

                    if (!WritePrinter(handle, bytes, bytes.Length, out written))
                    {
                        throw Failure("WritePrinter");
                    }

                    if (!EndPagePrinter(handle))
                    {
                        throw Failure("EndPagePrinter");
                    }
                }
                catch
                {
                    // The job is still ended so the spooler doesn't keep a half-open document
                    // queued; the first failure is the one reported.
                    EndDocPrinter(handle);
                    throw;
                }

                if (!EndDocPrinter(handle))
                {
                    throw Failure("EndDocPrinter");
                }

                return written;
            }
            finally
            {
                ClosePrinter(handle);
            }
        }

        // Must run straight after the failed call, before anything else can reset the error.
        private static Win32Exception Failure(string call)
        {
            var error = Marshal.GetLastWin32Error();
            return new Win32Exception(error, $"{call} failed: {new Win32Exception(error).Message}");
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_INFO_2
        {
            public string? pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation;
            public IntPtr pDevMode;
            public string? pSepFile, pPrintProcessor, pDatatype, pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOC_INFO_1
        {
            public string pDocName;
            public string? pOutputFile;
            public string pDatatype;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "EnumPrintersW")]
        private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr buffer, int bufferSize, out int needed, out int returned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
        private static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartDocPrinterW")]
        private static extern int StartDocPrinter(IntPtr handle, int level, ref DOC_INFO_1 document);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr handle);
    }
}
