using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;

namespace DorbeMex;

/// <summary>
/// Registro de actividad. Las líneas se acumulan en memoria y se escriben al fichero con
/// <see cref="Flush"/> o cada pocos segundos; nunca lanza, se llame desde el hilo que se llame.
/// </summary>
public static class Logger
{
    public static string LogDir => Path.Combine(AppConfig.DataDir, "logs");
    public static string LogPath => Path.Combine(LogDir, "actividad.log");

    private static readonly ConcurrentQueue<string> _lineas = new();
    private static readonly object _escritura = new();
    private static readonly Timer _timer = new(_ => Flush(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));

    public static void Log(string mensaje)
        => _lineas.Enqueue($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {mensaje}");

    public static void Flush()
    {
        lock (_escritura)
        {
            try
            {
                if (_lineas.IsEmpty)
                    return;
                var texto = new StringBuilder();
                while (_lineas.TryDequeue(out var linea))
                    texto.AppendLine(linea);
                Directory.CreateDirectory(LogDir);
                File.AppendAllText(LogPath, texto.ToString());
            }
            catch
            {
                // Sin registro no se puede avisar de nada: se pierde esa tanda.
            }
        }
    }
}
