using System.Runtime.InteropServices;
using System.Text;

namespace TelsaBex.Helpers;

public static class RawPrinterHelper
{
    /// <summary>
    /// Field order and types must stay as they are: the struct is passed by pointer to
    /// StartDocPrinter level 1, which reads three ANSI string pointers in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private class DOCINFOA
    {
        [MarshalAs(UnmanagedType.LPStr)] public string? pDocName;
        [MarshalAs(UnmanagedType.LPStr)] public string? pOutputFile;
        [MarshalAs(UnmanagedType.LPStr)] public string? pDataType; // "RAW"
    }

    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);
    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);
    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr StartDocPrinter(IntPtr hPrinter, int level,
        [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);
    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);
    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);
    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);
    [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

    // Send raw bytes to printer
    public static bool SendBytesToPrinter(string printerName, byte[] bytes)
    {
        IntPtr hPrinter = IntPtr.Zero, pUnmanagedBytes = IntPtr.Zero;
        bool success = false;

        try
        {
            if (!OpenPrinter(printerName.Normalize(), out hPrinter, IntPtr.Zero)) return false;

            // The "RAW" data type makes the spooler pass the bytes to the printer unchanged, so
            // the ESC/POS commands reach the device without driver rendering.
            var di = new DOCINFOA { pDocName = "RMS Receipt", pDataType = "RAW" };
            // The handle is zeroed after each early close so the finally block does not close it a
            // second time.
            if (StartDocPrinter(hPrinter, 1, di) == IntPtr.Zero) { ClosePrinter(hPrinter); hPrinter = IntPtr.Zero; return false; }
            if (!StartPagePrinter(hPrinter)) { EndDocPrinter(hPrinter); ClosePrinter(hPrinter); hPrinter = IntPtr.Zero; return false; }

            // WritePrinter takes a raw pointer, so the bytes are copied to unmanaged memory, which
            // is freed in the finally block.
            pUnmanagedBytes = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, pUnmanagedBytes, bytes.Length);
            // The result depends only on WritePrinter's return value. The written count and the
            // EndPage and EndDoc results do not change it.
            success = WritePrinter(hPrinter, pUnmanagedBytes, bytes.Length, out _);

            EndPagePrinter(hPrinter);
            EndDocPrinter(hPrinter);
        }
        catch (Exception) { }
        finally
        {
            if (pUnmanagedBytes != IntPtr.Zero) Marshal.FreeCoTaskMem(pUnmanagedBytes);
            if (hPrinter != IntPtr.Zero) ClosePrinter(hPrinter);
        }
        // Any exception is swallowed, and the result is still false unless WritePrinter had
        // already succeeded.
        return success;
    }

    // Convert string to bytes with ESC/POS init + cut commands
    public static bool SendStringToPrinter(string printerName, string text)
    {
        try
        {
            var bytes = new List<byte>();
            // ESC @ — Initialize printer
            bytes.AddRange(new byte[] { 0x1B, 0x40 });
            // Text in CP437
            bytes.AddRange(Encoding.GetEncoding(437).GetBytes(text));
            // Feed 4 lines then partial cut
            bytes.AddRange(new byte[] { 0x0A, 0x0A, 0x0A, 0x0A });
            // GS V 'A' with n = 0 is the partial cut, issued after the four line feeds.
            bytes.AddRange(new byte[] { 0x1D, 0x56, 0x41, 0x00 }); // GS V 65

            return SendBytesToPrinter(printerName, bytes.ToArray());
        }
        catch (Exception) { return false; }
    }

    // ── Print bitmap directly to printer via ESC/POS raster (GS v 0) ─────────
    // Uses actual image file — reliable on Rongta/Xprinter.
    public static bool PrintQRFromFile(string printerName, string qrFilePath)
    {
        try
        {
            // A missing file returns false without opening the printer.
            if (!File.Exists(qrFilePath)) return false;

            using var bitmap = new Bitmap(qrFilePath);
            int imgW = bitmap.Width;
            int imgH = bitmap.Height;

            // Convert bitmap to monochrome ESC/POS raster
            // Bytes per row = ceil(imgW / 8)
            int bytesPerRow = (imgW + 7) / 8;
            var imageBytes = new List<byte>();

            // ESC a 1 = center image
            imageBytes.AddRange(new byte[] { 0x1B, 0x61, 0x01 });

            // GS v 0 m xL xH yL yH [data]
            imageBytes.Add(0x1D); imageBytes.Add(0x76); imageBytes.Add(0x30); imageBytes.Add(0x00);
            // xL/xH count bytes, not dots, while yL/yH count dots, both little-endian. For
            // example, 38 bytes and 300 rows give 26 00 2C 01.
            imageBytes.Add((byte)(bytesPerRow & 0xFF));
            imageBytes.Add((byte)((bytesPerRow >> 8) & 0xFF));
            imageBytes.Add((byte)(imgH & 0xFF));
            imageBytes.Add((byte)((imgH >> 8) & 0xFF));

            for (int y = 0; y < imgH; y++)
            {
                for (int xByte = 0; xByte < bytesPerRow; xByte++)
                {
                    byte b = 0;
                    // The most significant bit is the leftmost pixel. Padding bits past the image
                    // width stay 0, so they print white.
                    for (int bit = 0; bit < 8; bit++)
                    {
                        int x = xByte * 8 + bit;
                        if (x < imgW)
                        {
                            // GetBrightness ignores alpha, so a transparent pixel with dark RGB
                            // still prints black.
                            var pixel = bitmap.GetPixel(x, y);
                            // Dark pixel = print (1), brightness threshold 0.5
                            if (pixel.GetBrightness() < 0.5f)
                                b |= (byte)(0x80 >> bit);
                        }
                    }
                    imageBytes.Add(b);
                }
            }

            // ESC a 0 = left after image
            imageBytes.AddRange(new byte[] { 0x1B, 0x61, 0x00 });
            imageBytes.AddRange(new byte[] { 0x0A, 0x0A, 0x0A, 0x0A });
            imageBytes.AddRange(new byte[] { 0x1D, 0x56, 0x41, 0x00 }); // cut

            return SendBytesToPrinter(printerName, imageBytes.ToArray());
        }
        catch (Exception) { return false; }
    }

    // ── Find eTims QR image file ─────────────────────────────────────────────
    public static string? FindLatestEtimsQR(string? invoiceNo = null)
    {
        try
        {
            // Fixed known path used by RMS eTims integration
            string knownPath = @"C:\eTims\QRCode.bmp";
            // The result is this fixed path when the file exists, otherwise null.
            return File.Exists(knownPath) ? knownPath : null;
        }
        catch { return null; }
    }

    // Legacy fallback — ESC/POS QR command (less reliable on some printers)
    public static bool PrintQRCode(string printerName, string data, int moduleSize = 4)
    {
        try
        {
            var dataBytes = Encoding.UTF8.GetBytes(data);
            // The pL/pH length includes the three bytes 31 50 30 that precede the data. For
            // example, 100 data bytes give 103, sent as 67 00.
            int dataLen   = dataBytes.Length + 3;
            byte pL       = (byte)(dataLen & 0xFF);
            byte pH       = (byte)((dataLen >> 8) & 0xFF);

            var qrBytes = new List<byte>();
            qrBytes.AddRange(new byte[] { 0x1B, 0x61, 0x01 });
            // The QR model is selected first (fn 65, n = 50, model 2).
            qrBytes.AddRange(new byte[] { 0x1D,0x28,0x6B,0x04,0x00,0x31,0x41,0x32,0x00 });
            // The module size is truncated to a byte.
            qrBytes.AddRange(new byte[] { 0x1D,0x28,0x6B,0x03,0x00,0x31,0x43,(byte)moduleSize });
            // fn 69 with n = 49 sets error correction level M.
            qrBytes.AddRange(new byte[] { 0x1D,0x28,0x6B,0x03,0x00,0x31,0x45,0x31 });
            qrBytes.AddRange(new byte[] { 0x1D,0x28,0x6B,pL,pH,0x31,0x50,0x30 });
            qrBytes.AddRange(dataBytes);
            // The print command only outputs the symbol stored by the preceding fn 80 block, so it
            // must come after that block.
            qrBytes.AddRange(new byte[] { 0x1D,0x28,0x6B,0x03,0x00,0x31,0x51,0x30 });
            qrBytes.AddRange(new byte[] { 0x1B, 0x61, 0x00 });
            qrBytes.AddRange(new byte[] { 0x0A, 0x0A, 0x0A, 0x0A });
            qrBytes.AddRange(new byte[] { 0x1D, 0x56, 0x41, 0x00 });

            return SendBytesToPrinter(printerName, qrBytes.ToArray());
        }
        catch { return false; }
    }

    // Print receipt text, then the eTims QR as a separate job.
    // Uses the eTims QR image file when present, otherwise the ESC/POS QR command with qrData.
    public static bool SendReceiptWithQR(string printerName, string text, string? qrData = null)
    {
        // Strategy: print text first, then QR as a separate reliable job.
        // Some Rongta/Xprinter models drop data if text+QR are in same buffer.
        bool textOk = SendStringToPrinter(printerName, text); // prints text + cut
        // The QR step runs only when qrData is non-empty, even when the image file is used and
        // qrData itself is not printed.
        if (!string.IsNullOrEmpty(qrData))
        {
            // The pause separates the text job's cut from the start of the QR job.
            Thread.Sleep(300); // give printer time to cut
            string? qrFile = FindLatestEtimsQR();
            if (qrFile != null)
            {
                PrintQRFromFile(printerName, qrFile);
            }
            else
            {
                PrintQRCode(printerName, qrData); // legacy fallback
            }
        }
        // Only the text job decides the result, and a failed QR print is not reported.
        return textOk;
    }
}
