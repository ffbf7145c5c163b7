/*
 * Keeps the installed printers and the default printer in memory, refreshed by a background task
 * so readers never wait on the printer query. Readers get a copy of the list under the lock.
 * RefreshInBackgroundIfStale starts a refresh only when the last successful read is at least a
 * minute old, and the MinValue start makes the first call stale. A failed refresh keeps the
 * previous values.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorbeMex;

/// <summary>
/// Lista de impresoras en memoria: preguntarle a Windows tarda, y /status se consulta a menudo.
/// </summary>
public static class PrinterCache
{
    private static readonly TimeSpan Caducidad = TimeSpan.FromMinutes(1);
    private static readonly object _lock = new();
    private static List<string> _printers = new();
    private static string? _default;
    private static DateTime _leidaUtc = DateTime.MinValue;

    public static void RefreshNow()
    {
        try
        {
            var printers = RawPrinterHelper.GetInstalledPrinters();
            var predeterminada = RawPrinterHelper.GetDefaultPrinterName();
            lock (_lock)
            {
                _printers = printers;
                // A blank default name is stored as null.
                _default = string.IsNullOrWhiteSpace(predeterminada) ? null : predeterminada;
                _leidaUtc = DateTime.UtcNow;
            }
        }
        catch (Exception ex)
        {
            Logger.Log("No se pudo leer la lista de impresoras: " + ex.Message);
        }
    }

    public static void WarmUpInBackground() => Task.Run(RefreshNow);

    public static void RefreshInBackgroundIfStale()
    {
        lock (_lock)
        {
            if (DateTime.UtcNow - _leidaUtc < Caducidad)
                return;
        }
        WarmUpInBackground();
    }

    public static List<string> GetPrinters()
    {
        lock (_lock) return new List<string>(_printers);
    }

    public static string? GetDefaultPrinter()
    {
        lock (_lock) return _default;
    }
}
