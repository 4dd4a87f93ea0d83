/*
 * Reads the whole of standard input as a byte payload, opens the printer named by the single
 * argument, and checks the queue's attributes and status before starting any job. If the queue
 * passes, the bytes go to the spooler as one RAW document with one page. Every failure is reported
 * on stderr and mapped to a distinct process exit code. The printer handle from OpenPrinter is
 * shared by every later call and is closed once at the end.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

// Writes raw ESC/POS bytes to a Windows print queue through the spooler's
// RAW datatype.

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct DocInfo1
{
    [MarshalAs(UnmanagedType.LPWStr)] public string DocName;
    [MarshalAs(UnmanagedType.LPWStr)] public string OutputFile; // null = spooled job
    [MarshalAs(UnmanagedType.LPWStr)] public string Datatype;
}

/// <summary>
/// Mirrors the field order of the spooler's level-5 printer record; the name fields stay raw
/// pointers, and only Attributes is read here.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct PrinterInfo5
{
    public IntPtr PrinterName;
    public IntPtr PortName;
    public uint Attributes;
    public uint DeviceNotSelectedTimeout;
    public uint TransmissionRetryTimeout;
}

/// <summary>
/// Only the status word of the level-6 record is needed.
/// </summary>
internal struct PrinterInfo6 { public uint Status; }

internal static class Program
{
    /// <summary>
    /// Zero means the bytes were written; both bad arguments and an empty payload use exit code 2.
    /// </summary>
    const int ExitUsage = 2, ExitPrinterNotFound = 3, ExitWriteFailed = 4, ExitPrinterOffline = 5;

    const int LevelPrinterInfo5 = 5, LevelPrinterInfo6 = 6;
    const int ErrorInsufficientBuffer = 122;

    // PRINTER_ATTRIBUTE_WORK_OFFLINE: the spooler holds jobs instead of sending
    // them.
    const uint AttributeWorkOffline = 0x00000400;

    // PRINTER_STATUS_* that mean "do not hand this printer work".
    const uint StatusError = 0x00000002, StatusPaperJam = 0x00000008, StatusPaperOut = 0x00000010,
        StatusPaperProblem = 0x00000040, StatusOffline = 0x00000080, StatusNotAvailable = 0x00001000,
        StatusUserIntervention = 0x00100000, StatusDoorOpen = 0x00400000;

    /// <summary>
    /// A status with any of these bits counts as not ready; for example, 0x10 (paper out) masked
    /// with this value is nonzero, so CheckOnline returns 5.
    /// </summary>
    const uint StatusBlocking = StatusError | StatusPaperJam | StatusPaperOut | StatusPaperProblem
        | StatusOffline | StatusNotAvailable | StatusUserIntervention | StatusDoorOpen;

    static int Main(string[] args)
    {
        if (args.Length != 1 || string.IsNullOrWhiteSpace(args[0]))
        {
            Console.Error.WriteLine("usage: lorderel-rawprint <printer name>  (ESC/POS bytes on stdin)");
            return ExitUsage;
        }
        var payload = ReadStdin();
        // An empty stdin is refused before the printer is opened, so no job is ever started
        // without data.
        if (payload.Length == 0)
        {
            Console.Error.WriteLine("empty payload");
            return ExitUsage;
        }

        // Fail must run straight after the failing call, because it reads the thread's last Win32
        // error.
        if (!OpenPrinter(args[0], out var printer, IntPtr.Zero))
            return Fail(ExitPrinterNotFound, "OpenPrinter");

        // Once the open succeeds, the finally block closes the handle on every path, including the
        // offline return.
        try
        {
            // The checks run before StartDocPrinter, so a blocked queue never gets a job.
            var online = CheckOnline(printer);
            if (online != 0) return online;
            return Write(printer, payload);
        }
        finally { ClosePrinter(printer); }
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetPrinter(IntPtr printer, int level, IntPtr buffer, int size, out int needed);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo1 docInfo);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    static extern bool WritePrinter(IntPtr printer, byte[] buffer, int count, out int written);

    static byte[] ReadStdin()
    {
        using (var stdin = Console.OpenStandardInput())
        using (var memory = new MemoryStream())
        {
            stdin.CopyTo(memory);
            return memory.ToArray();
        }
    }

    static int Write(IntPtr printer, byte[] payload)
    {
        // A null OutputFile spools to the queue, and RAW sends the bytes to the printer without
        // the driver rendering them.
        var docInfo = new DocInfo1 { DocName = "LordeRel receipt", OutputFile = null, Datatype = "RAW" };
        // StartDocPrinter returns a job id, and zero means it failed.
        if (StartDocPrinter(printer, 1, ref docInfo) == 0)
            return Fail(ExitWriteFailed, "StartDocPrinter");
        try
        {
            // The nested finally blocks call EndPagePrinter only after a page started and
            // EndDocPrinter only after the document started, in reverse order.
            if (!StartPagePrinter(printer)) return Fail(ExitWriteFailed, "StartPagePrinter");
            try
            {
                if (!WritePrinter(printer, payload, payload.Length, out var written))
                    return Fail(ExitWriteFailed, "WritePrinter");
                // A short write, such as 100 of 120 bytes, exits with 4 and prints its own
                // message, since no Win32 error applies.
                if (written != payload.Length)
                {
                    Console.Error.WriteLine("WritePrinter: wrote " + written + " of " + payload.Length + " bytes");
                    return ExitWriteFailed;
                }
            }
            finally { EndPagePrinter(printer); }
        }
        finally { EndDocPrinter(printer); }
        return 0;
    }

    // 0 when the queue will accept the job; otherwise the exit code, with the
    // reason already written to stderr. A queue we cannot query is treated as
    // online — the write itself stays the definitive answer.
    static int CheckOnline(IntPtr printer)
    {
        // If either query fails, that check is skipped rather than treated as offline.
        if (TryGetPrinter<PrinterInfo5>(printer, LevelPrinterInfo5, out var info5)
            && (info5.Attributes & AttributeWorkOffline) != 0)
        {
            Console.Error.WriteLine("printer is offline (work offline)");
            return ExitPrinterOffline;
        }

        if (TryGetPrinter<PrinterInfo6>(printer, LevelPrinterInfo6, out var info6)
            && (info6.Status & StatusBlocking) != 0)
        {
            Console.Error.WriteLine("printer is not ready (status 0x" + info6.Status.ToString("X") + ")");
            return ExitPrinterOffline;
        }
        return 0;
    }

    static int Fail(int code, string call)
    {
        var winError = Marshal.GetLastWin32Error();
        Console.Error.WriteLine(call + " failed: " + new Win32Exception(winError).Message + " (0x" + winError.ToString("X") + ")");
        return code;
    }

    // Two-call GetPrinter: the first call only asks for the buffer size.
    static bool TryGetPrinter<T>(IntPtr printer, int level, out T info) where T : struct
    {
        info = default(T);
        // The sizing call is expected to fail with error 122 and report the needed byte count; any
        // other error or a non-positive size gives false.
        GetPrinter(printer, level, IntPtr.Zero, 0, out var needed);
        if (Marshal.GetLastWin32Error() != ErrorInsufficientBuffer || needed <= 0)
            return false;
        // PtrToStructure copies the fields out before the finally block frees the unmanaged
        // buffer.
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            // The second call fills the buffer that the first call sized, and it fails if the
            // record has grown since.
            if (!GetPrinter(printer, level, buffer, needed, out needed))
                return false;
            info = Marshal.PtrToStructure<T>(buffer);
            return true;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
