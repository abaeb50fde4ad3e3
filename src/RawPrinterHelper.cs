/*
 * Sends a byte buffer unchanged to a Windows spooler printer as one RAW document with a single
 * page. SendBytesToPrinter opens the printer, starts a document and a page, and writes the buffer.
 * It then ends the page, ends the document and closes the handle in reverse order through nested
 * finally blocks, so each step that succeeded is undone even when a later step throws. Any failed
 * step becomes an InvalidOperationException that carries the Win32 error code.
 */
using System;
using System.Runtime.InteropServices;

namespace WelmeVik.PrintQueue.Agent
{
    /// <summary>
    /// Manda bytes tal cual (ESC/POS) a una impresora del spooler de Windows,
    /// como un documento RAW, sin pasar por el driver de dibujo.
    /// </summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Sequential Unicode layout matches the native DOC_INFO_1W structure that the W entry
        /// points expect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOC_INFO_1
        {
            public string pDocName;
            public string pOutputFile;
            public string pDatatype;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinterW(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinterW(IntPtr hPrinter, int level, [In] DOC_INFO_1 pDocInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBuf, int cbBuf, out int pcWritten);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>Lanza una excepción, con el mensaje en castellano, si algún paso del spooler falla.</summary>
        public static void SendBytesToPrinter(string printerName, byte[] bytes, string docName)
        {
            IntPtr hPrinter;
            if (!OpenPrinterW(printerName, out hPrinter, IntPtr.Zero))
                throw Failure("No se pudo abrir la impresora", printerName);
            try
            {
                // pOutputFile stays null so output goes to the printer, and the RAW datatype makes
                // the spooler pass the bytes through without rendering.
                var docInfo = new DOC_INFO_1 { pDocName = docName, pDatatype = "RAW" };
                // StartDocPrinterW returns a job id, with zero meaning failure, unlike the other
                // calls, which return bool.
                if (StartDocPrinterW(hPrinter, 1, docInfo) == 0)
                    throw Failure("No se pudo iniciar el documento en la impresora", printerName);
                try
                {
                    if (!StartPagePrinter(hPrinter))
                        throw Failure("No se pudo iniciar la página en la impresora", printerName);
                    try
                    {
                        int written;
                        // A short write counts as failure: for a 100-byte buffer, a written count
                        // of 60 throws even though the call returned true.
                        if (!WritePrinter(hPrinter, bytes, bytes.Length, out written) || written != bytes.Length)
                            throw Failure("No se pudieron escribir los datos en la impresora", printerName);
                    }
                    finally
                    {
                        // Runs only after StartPagePrinter succeeded, because this try block is
                        // entered only after that call.
                        EndPagePrinter(hPrinter);
                    }
                }
                finally
                {
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
        }

        private static Exception Failure(string what, string printerName)
        {
            // Reads the last error while building the exception, which happens before any finally
            // cleanup call can overwrite it.
            return new InvalidOperationException($"{what} '{printerName}' (error {Marshal.GetLastWin32Error()}).");
        }
    }
}
