/*
 * Writes raw byte buffers to a named Windows printer through winspool calls: open the printer,
 * start a RAW document and a page, write the bytes once per copy, then end page and document and
 * close the handle. The RAW data type makes the spooler hand the bytes to the printer unrendered,
 * so command bytes arrive as written.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Kiosk.Bridge;

/// <summary>
/// ارسال مستقیم بایت‌ها (ESC/POS یا متن) به چاپگر ویندوز از طریق spooler (winspool) به صورت RAW.
/// </summary>
public static class RawPrinterHelper
{
    /// <summary>
    /// Sequential ANSI layout matching the Win32 DOC_INFO_1A structure: document name, output file,
    /// data type; a null output file sends the job to the printer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private class DOCINFOA
    {
        public string pDocName = "";
        public string? pOutputFile;
        public string pDataType = "RAW";
    }

    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFOA di);

    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

    /// <summary>
    /// The text goes out as UTF-8 bytes under a fixed document name, with no printer commands
    /// added.
    /// </summary>
    public static void SendStringToPrinter(string printerName, string text) =>
        SendBytesToPrinter(printerName, Encoding.UTF8.GetBytes(text), docName: "Kiosk Bridge Test");

    /// <summary>
    /// Sends the bytes as one RAW job, written once per copy. Throws Win32Exception with the spooler's
    /// error code when a step fails.
    /// </summary>
    public static void SendBytesToPrinter(string printerName, byte[] bytes, string docName = "Kiosk Bridge Job", int copies = 1)
    {
        // A failed open leaves no handle, so it throws before the try block that closes one.
        if (!OpenPrinter(printerName, out var hPrinter, IntPtr.Zero))
            throw Fail($"OpenPrinter('{printerName}')");

        try
        {
            // StartDocPrinter returns the job id, or 0 on failure.
            if (StartDocPrinter(hPrinter, 1, new DOCINFOA { pDocName = docName }) == 0)
                throw Fail("StartDocPrinter");

            var ok = StartPagePrinter(hPrinter);
            // Copies below one count as one; all copies go into the same page of one job, and the
            // loop stops at the first failed or short write.
            for (var i = 0; ok && i < Math.Max(1, copies); i++)
                ok = WritePrinter(hPrinter, bytes, bytes.Length, out var written) && written == bytes.Length;
            // The error is captured now, before the End calls can replace the thread's last Win32
            // error.
            var writeError = ok ? null : Fail("WritePrinter");

            // Page and document are ended even after a failed write so the job is not left open;
            // EndPagePrinter's result is not checked.
            EndPagePrinter(hPrinter);
            // A write error takes precedence; EndDocPrinter's failure is reported only when the
            // writes succeeded.
            if (!EndDocPrinter(hPrinter) && writeError is null)
                writeError = Fail("EndDocPrinter");
            if (writeError is not null)
                throw writeError;
        }
        finally
        {
            ClosePrinter(hPrinter);
        }
    }

    /// <summary>
    /// Returns rather than throws so the caller can finish cleanup first; reading the last error
    /// relies on SetLastError on the imports.
    /// </summary>
    private static Win32Exception Fail(string step)
    {
        var code = Marshal.GetLastWin32Error();
        return new Win32Exception(code, $"{step} failed (Win32 error {code}).");
    }
}
