/*
 * Sends a byte array to a Windows printer through the winspool spooler as one RAW document with
 * one page, and lists the installed and default printers through System.Drawing.Printing.
 * SendBytesToPrinter opens the printer, starts a document and then a page, copies the bytes into
 * unmanaged memory and writes them, then closes each level in reverse order. Failures become
 * InvalidOperationException, with text built by DescribeLastError from the Win32 error of the call
 * that failed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DorbeMex
{
    /// <summary>
    /// Envía bytes en crudo a una impresora instalada en Windows usando la API
    /// de spool (winspool.drv). A diferencia de PrintDocument, manda los datos
    /// tal cual, sin pasar por ningún driver gráfico.
    /// </summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Sequential layout with Unicode strings matches the level-1 document info that
        /// StartDocPrinterW reads, so the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOCINFOW
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
        }

        /// <summary>
        /// SetLastError lets DescribeLastError read the error code of whichever of these calls
        /// failed.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In] ref DOCINFOW di);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        /// <summary>Nombres de todas las impresoras instaladas en el equipo.</summary>
        public static List<string> GetInstalledPrinters()
        {
            var list = new List<string>();
            foreach (string name in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                list.Add(name);
            return list;
        }

        /// <summary>Nombre de la impresora predeterminada, o null si no hay ninguna.</summary>
        public static string? GetDefaultPrinterName()
        {
            try
            {
                // A parameterless PrinterSettings refers to the default printer. Any exception
                // while reading its name yields null.
                return new System.Drawing.Printing.PrinterSettings().PrinterName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Envía los bytes a la impresora. Lanza excepciones descriptivas si algo falla
        /// (impresora inexistente, cola parada, equipo apagado...).
        /// </summary>
        public static void SendBytesToPrinter(string printerName, byte[] bytes, string jobName = "ControlGes")
        {
            if (string.IsNullOrWhiteSpace(printerName))
                throw new ArgumentException("No hay ninguna impresora configurada.");
            // Empty input is rejected before OpenPrinter, so no empty job reaches the spool queue.
            if (bytes.Length == 0)
                throw new ArgumentException("No hay nada que imprimir (0 bytes).");

            // If opening fails there is no handle, so the exception is thrown before the try whose
            // finally closes it.
            if (!OpenPrinter(printerName, out IntPtr hPrinter, IntPtr.Zero))
                throw new InvalidOperationException(
                    $"No se pudo abrir la impresora \"{printerName}\": {DescribeLastError()}");

            IntPtr pUnmanagedBytes = IntPtr.Zero;

            try
            {
                // A null pOutputFile sends the job to the printer rather than to a file. The RAW
                // data type passes the command bytes through unchanged.
                var di = new DOCINFOW
                {
                    pDocName = jobName,
                    pOutputFile = null,
                    pDataType = "RAW"
                };

                if (!StartDocPrinter(hPrinter, 1, ref di))
                    throw new InvalidOperationException(
                        $"No se pudo iniciar el trabajo de impresión en \"{printerName}\": {DescribeLastError()}");

                // Each Start call is paired with its End call in a finally that is entered only
                // after that Start succeeded, so the spooler never gets an End without a matching
                // Start.
                try
                {
                    if (!StartPagePrinter(hPrinter))
                        throw new InvalidOperationException(
                            $"No se pudo iniciar la página de impresión: {DescribeLastError()}");

                    try
                    {
                        // WritePrinter takes a pointer, so the managed array is copied into an
                        // AllocHGlobal block. The outer finally frees that block even if the write
                        // throws.
                        pUnmanagedBytes = Marshal.AllocHGlobal(bytes.Length);
                        Marshal.Copy(bytes, 0, pUnmanagedBytes, bytes.Length);

                        if (!WritePrinter(hPrinter, pUnmanagedBytes, bytes.Length, out int dwWritten))
                            throw new InvalidOperationException(
                                $"No se pudieron enviar los datos a \"{printerName}\": {DescribeLastError()}");

                        // A short write counts as a failure. For example, 120 of 200 bytes
                        // accepted throws with both counts in the message.
                        if (dwWritten != bytes.Length)
                            throw new InvalidOperationException(
                                $"La impresora \"{printerName}\" solo aceptó {dwWritten} de {bytes.Length} bytes. " +
                                "Suele indicar que se ha quedado sin papel o que se desconectó a mitad.");
                    }
                    finally
                    {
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
                // pUnmanagedBytes stays Zero when the code failed before allocating, which is why
                // it is checked before FreeHGlobal.
                if (pUnmanagedBytes != IntPtr.Zero)
                    Marshal.FreeHGlobal(pUnmanagedBytes);
                ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Must run right after the failing winspool call, before any other call can overwrite the
        /// last error. The exception message is built before the finally blocks make their End and
        /// Close calls.
        /// </summary>
        private static string DescribeLastError()
        {
            int code = Marshal.GetLastWin32Error();
            string win32Message;
            try
            {
                win32Message = new System.ComponentModel.Win32Exception(code).Message;
            }
            catch
            {
                win32Message = "error desconocido";
            }

            // Los códigos que de verdad aparecen en campo, con el sitio a mirar.
            string pista = code switch
            {
                5    => " Windows ha denegado el acceso a esa impresora para este usuario.",
                1722 or 1723 => " No responde. Si es de red, comprueba que esté encendida y en la misma red.",
                1801 => " Comprueba que el nombre de la impresora en Configuración coincide " +
                        "EXACTAMENTE con el de Windows.",
                _    => "",
            };

            // Example: code 1801 gives the system message, then "(código 1801)." and the hint
            // about matching the printer name. Codes without a hint end right after the period.
            return $"{win32Message} (código {code}).{pista}";
        }
    }
}
