/*
 * Prints jobs and keeps the ones whose printing fails. Each failed job is kept in memory and as a
 * JSON file under PendingDir, so it survives a restart, and it is retried on a one-second timer
 * with waits that double. Start reloads the pending files and only then starts the timer; without
 * it nothing is retried. Repeated jobIds are rejected using the pending map plus a bounded set of
 * recently printed ids. Events are raised outside the lock: a message with an error flag, or the
 * new pending count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace DorbeMex;

/// <summary>Un trabajo de impresión recibido de ControlGes.</summary>
public class PrintJob
{
    public string Id { get; set; } = "";
    public string DocType { get; set; } = "ticket";
    public string PrinterName { get; set; } = "";
    public string DataBase64 { get; set; } = "";

    /// <summary>Reintentos fallidos hasta ahora.</summary>
    public int Attempts { get; set; }

    /// <summary>
    /// The timer skips the job until this UTC time has passed; ProcessPending ignores it.
    /// </summary>
    public DateTime NextAttemptUtc { get; set; }

    /// <summary>Fichero del trabajo en la carpeta de pendientes (el jobId viene de fuera: no sirve de nombre).</summary>
    [JsonIgnore]
    public string? Archivo { get; set; }
}

/// <summary>Resultado de <see cref="PrintQueue.Submit"/>; Error es null si se imprimió.</summary>
public sealed record PrintResult(PrintOutcome Outcome, string PrinterName, string? Error = null);

/// <summary>
/// Imprime los trabajos y guarda en disco los que la impresora rechaza, para reintentarlos solos
/// espaciando cada vez más (sobreviven a cerrar el Agente). Un jobId ya impreso no se repite.
/// </summary>
public class PrintQueue : IDisposable
{
    /// <summary>
    /// Only the most recent 500 printed ids are kept for duplicate checks, so an id older than that
    /// would print again.
    /// </summary>
    private const int IdsRecordados = 500;
    /// <summary>
    /// The first retry waits 5 s, each further failure doubles the wait, and no wait exceeds 5 min.
    /// </summary>
    private static readonly TimeSpan PrimeraEspera = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan EsperaMaxima = TimeSpan.FromMinutes(5);

    public static string PendingDir => Path.Combine(AppConfig.DataDir, "pending");

    private readonly AppConfig _config;
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by job Id; every entry also has a file at its Archivo path.
    /// </summary>
    private readonly Dictionary<string, PrintJob> _pending = new();
    private readonly HashSet<string> _impresos = new();
    /// <summary>
    /// Keeps ids in print order so Recordar can evict the oldest from _impresos.
    /// </summary>
    private readonly Queue<string> _ordenImpresos = new();
    private Timer? _timer;

    /// <summary>(mensaje para la bandeja, esError)</summary>
    public event Action<string, bool>? OnJobResult;

    public event Action<int>? OnPendingChanged;

    public PrintQueue(AppConfig config) => _config = config;

    public void Start()
    {
        int n;
        lock (_lock)
        {
            if (Directory.Exists(PendingDir))
            {
                foreach (var archivo in Directory.GetFiles(PendingDir, "*.json"))
                {
                    try
                    {
                        // Jobs are keyed by the Id stored inside the file, not by the file name,
                        // and they keep their path so later retries overwrite or delete that same
                        // file.
                        var job = JsonSerializer.Deserialize<PrintJob>(File.ReadAllText(archivo))!;
                        job.Archivo = archivo;
                        _pending[job.Id] = job;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"No se pudo leer el trabajo pendiente {archivo}: {ex.Message}");
                    }
                }
            }
            n = _pending.Count;
        }

        if (n > 0)
            Logger.Log($"{n} trabajo(s) pendiente(s) de la última vez.");
        // Raised even when n is 0, so subscribers receive a starting count.
        OnPendingChanged?.Invoke(n);
        // First tick after one second, then one every second; each tick retries only jobs whose
        // NextAttemptUtc has passed.
        _timer = new Timer(_ => Reintentar(todos: false), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public PrintResult Submit(PrintJob job)
    {
        PrintResult result;
        string mensaje;
        int? pendientes = null;
        lock (_lock)
        {
            // Checks both the remembered printed ids and the queued jobs; it returns before any
            // event is raised.
            if (_impresos.Contains(job.Id) || _pending.ContainsKey(job.Id))
            {
                Logger.Log($"Trabajo {job.Id} repetido: ya se imprimió o está en cola, no se vuelve a mandar.");
                return new PrintResult(PrintOutcome.Duplicate, job.PrinterName);
            }

            try
            {
                // Sending happens while the lock is held, so a submit and a retry never send at
                // the same time.
                Enviar(job);
                Recordar(job.Id);
                result = new PrintResult(PrintOutcome.Printed, job.PrinterName);
                mensaje = $"Impreso en {job.PrinterName}.";
            }
            catch (Exception ex) when (_config.RetryQueueEnabled)
            {
                // The job is saved to disk before it enters the map; if Guardar throws, the
                // exception leaves Submit and the job is not queued.
                job.NextAttemptUtc = DateTime.UtcNow + PrimeraEspera;
                job.Archivo = Path.Combine(PendingDir, Guid.NewGuid().ToString("N") + ".json");
                Guardar(job);
                _pending[job.Id] = job;
                pendientes = _pending.Count;
                result = new PrintResult(PrintOutcome.Queued, job.PrinterName, ex.Message);
                mensaje = $"\"{job.PrinterName}\" no imprime; el trabajo queda en cola y se reintentará solo. {ex.Message}";
            }
            catch (Exception ex)
            {
                // Reached only when the retry queue is disabled; the job is neither kept nor
                // remembered, so the same jobId can be sent again.
                result = new PrintResult(PrintOutcome.Failed, job.PrinterName, ex.Message);
                mensaje = $"No se pudo imprimir en \"{job.PrinterName}\": {ex.Message}";
            }
        }

        Logger.Log(mensaje);
        // The error flag is true for both Queued and Failed.
        OnJobResult?.Invoke(mensaje, result.Outcome != PrintOutcome.Printed);
        // The count is announced only when this call queued a job.
        if (pendientes is int total)
            OnPendingChanged?.Invoke(total);
        return result;
    }

    /// <summary>Reintenta ya todos los pendientes, les toque o no.</summary>
    public void ProcessPending() => Reintentar(todos: true);

    /// <summary>Descarta todos los pendientes y sus ficheros.</summary>
    public void ClearPending()
    {
        lock (_lock)
        {
            foreach (var job in _pending.Values)
                Borrar(job);
            // The count is logged before Clear empties the map.
            Logger.Log($"Descartados {_pending.Count} trabajo(s) pendiente(s).");
            _pending.Clear();
        }
        OnPendingChanged?.Invoke(0);
    }

    public int CountPending()
    {
        lock (_lock) return _pending.Count;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Called from the timer thread and from ProcessPending. Sends and file writes happen under the
    /// lock, while messages are collected and raised only after the lock is released.
    /// </summary>
    private void Reintentar(bool todos)
    {
        var avisos = new List<(string Mensaje, bool EsError)>();
        int antes, despues;
        lock (_lock)
        {
            antes = _pending.Count;
            // ToList takes a snapshot because Quitar removes entries while the loop runs.
            foreach (var job in _pending.Values.ToList())
            {
                if (!todos && job.NextAttemptUtc > DateTime.UtcNow)
                    continue;
                try
                {
                    Enviar(job);
                    Quitar(job);
                    Recordar(job.Id);
                    avisos.Add(($"Impreso un trabajo pendiente en {job.PrinterName}.", false));
                }
                catch (Exception ex)
                {
                    // Attempts counts failed retries only, not the first failure in Submit; with
                    // MaxRetries 10 the job is dropped and its file deleted at the tenth failed
                    // retry.
                    job.Attempts++;
                    if (job.Attempts >= _config.MaxRetries)
                    {
                        Quitar(job);
                        avisos.Add(($"Se abandona un trabajo para \"{job.PrinterName}\" tras {job.Attempts} reintentos: {ex.Message}", true));
                        continue;
                    }
                    // The wait is 5 s shifted left by Attempts: 1 gives 10 s, 2 gives 20 s, 5
                    // gives 160 s, and 6 gives 320 s, which is capped to 300 s; limiting the shift
                    // to 16 keeps the tick count from overflowing.
                    var espera = TimeSpan.FromTicks(Math.Min(EsperaMaxima.Ticks, PrimeraEspera.Ticks << Math.Min(job.Attempts, 16)));
                    job.NextAttemptUtc = DateTime.UtcNow + espera;
                    // Rewriting the file keeps Attempts and NextAttemptUtc across a restart.
                    Guardar(job);
                    Logger.Log($"Reintento {job.Attempts} de {_config.MaxRetries} fallido en \"{job.PrinterName}\"; el siguiente en {espera.TotalSeconds:0} s. {ex.Message}");
                }
            }
            despues = _pending.Count;
        }

        foreach (var (mensaje, esError) in avisos)
        {
            Logger.Log(mensaje);
            OnJobResult?.Invoke(mensaje, esError);
        }
        // The count changes only when a job printed or was dropped; a failed retry leaves it as it
        // was.
        if (despues != antes)
            OnPendingChanged?.Invoke(despues);
    }

    /// <summary>
    /// An invalid Base64 payload throws FormatException here, and Submit handles it like any other
    /// print failure.
    /// </summary>
    private static void Enviar(PrintJob job)
        => RawPrinterHelper.SendBytesToPrinter(job.PrinterName, Convert.FromBase64String(job.DataBase64),
                                               Marca.Nombre + " - " + job.DocType);

    private void Recordar(string id)
    {
        _impresos.Add(id);
        _ordenImpresos.Enqueue(id);
        if (_ordenImpresos.Count > IdsRecordados)
            _impresos.Remove(_ordenImpresos.Dequeue());
    }

    /// <summary>
    /// Archivo must already be set; the whole file is rewritten on each call.
    /// </summary>
    private static void Guardar(PrintJob job)
    {
        Directory.CreateDirectory(PendingDir);
        File.WriteAllText(job.Archivo!, JsonSerializer.Serialize(job));
    }

    private void Quitar(PrintJob job)
    {
        _pending.Remove(job.Id);
        Borrar(job);
    }

    /// <summary>
    /// A failed delete is only logged, so the job still leaves the map while its file stays on
    /// disk.
    /// </summary>
    private static void Borrar(PrintJob job)
    {
        try
        {
            if (job.Archivo != null)
                File.Delete(job.Archivo);
        }
        catch (Exception ex)
        {
            Logger.Log($"No se pudo borrar {job.Archivo}: {ex.Message}");
        }
    }
}
