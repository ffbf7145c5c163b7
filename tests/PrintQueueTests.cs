/*
 * Exercises PrintQueue's on-disk persistence and retry behaviour. A job that cannot print is
 * stored as a file under PendingDir. A later queue instance reloads that file when it starts and
 * retries the job. ProcessPending drops a job once MaxRetries attempts are used up, and while the
 * job is pending its id still counts as a duplicate. The first two tests clear pending jobs before
 * they begin, so files left in the shared PendingDir by another test don't alter their counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;
using static DorbeMex.Tests.Ayuda;

namespace DorbeMex.Tests;

public class PrintQueueTests
{
    static PrintJob Trabajo(string impresora, string texto) => new()
    {
        Id = Nuevo(), DocType = "ticket", PrinterName = impresora, DataBase64 = Base64(texto),
    };

    /// <summary>
    /// Runs the named command with the argument Ticket and blocks until it exits, so the printer's
    /// state has changed before the next step. With cupsreject the destination refuses jobs, and
    /// cupsaccept restores it.
    /// </summary>
    static void Cups(string orden) => Process.Start(orden, "Ticket")!.WaitForExit();

    [Fact]
    public void A_refused_job_waits_on_disk_survives_a_restart_and_prints_by_itself()
    {
        var config = new AppConfig();
        new PrintQueue(config).ClearPending();
        long antes = Tamano("Ticket");

        Cups("cupsreject");
        PrintResult result;
        try
        {
            // The job is submitted while the printer refuses jobs. The finally block re-enables
            // the printer even if Submit throws, so no later test is left with a rejecting
            // printer.
            result = new PrintQueue(config).Submit(Trabajo("Ticket", "pendiente\n"));
        }
        finally { Cups("cupsaccept"); }
        Assert.Equal(PrintOutcome.Queued, result.Outcome);
        Assert.NotNull(result.Error);
        // Exactly one file in PendingDir shows the refused job was written to disk, which is what
        // lets the next queue instance find it.
        Assert.Single(Directory.GetFiles(PrintQueue.PendingDir));

        // Otro arranque del Agente: lo lee del disco y lo imprime solo cuando le toca.
        using var queue = new PrintQueue(config);
        var pendientes = new List<int>();
        queue.OnPendingChanged += pendientes.Add;
        queue.Start();
        // The handler is attached before Start so it catches the count reported when jobs are
        // reloaded from disk: here the single file left by the first instance.
        Assert.Equal(1, pendientes[0]);
        // Polls every 100 ms, up to 150 times (about 15 seconds), and stops as soon as the queue
        // is empty.
        for (int i = 0; i < 150 && queue.CountPending() > 0; i++)
            Thread.Sleep(100);

        Assert.Equal(0, queue.CountPending());
        Assert.Equal("pendiente\n", Encoding.ASCII.GetString(Recibido("Ticket", antes, 10)));
        Assert.Empty(Directory.GetFiles(PrintQueue.PendingDir));
    }

    [Fact]
    public void A_job_is_given_up_after_MaxRetries_and_its_id_is_still_a_duplicate_while_pending()
    {
        var queue = new PrintQueue(new AppConfig { MaxRetries = 2 });
        queue.ClearPending();
        var avisos = new List<(string Mensaje, bool EsError)>();
        queue.OnJobResult += (mensaje, esError) => avisos.Add((mensaje, esError));

        var job = Trabajo("NoExiste", "x");
        Assert.Equal(PrintOutcome.Queued, queue.Submit(job).Outcome);
        // The same object is submitted again with the same Id, so while the first copy is pending
        // the queue answers Duplicate instead of queuing it twice.
        Assert.Equal(PrintOutcome.Duplicate, queue.Submit(job).Outcome);

        // With MaxRetries = 2, the first pass fails on the nonexistent printer but keeps the job.
        // The second pass gives up, removes the job and its file, and reports an error that
        // mentions the two retries.
        queue.ProcessPending();
        Assert.Equal(1, queue.CountPending());
        queue.ProcessPending();

        Assert.Equal(0, queue.CountPending());
        Assert.Empty(Directory.GetFiles(PrintQueue.PendingDir));
        Assert.Contains("tras 2 reintentos", avisos[avisos.Count - 1].Mensaje);
        Assert.True(avisos[avisos.Count - 1].EsError);
    }

    [Fact]
    public void ClearPending_drops_every_job_and_its_file()
    {
        var queue = new PrintQueue(new AppConfig());
        queue.Submit(Trabajo("NoExiste", "a"));
        queue.Submit(Trabajo("NoExiste", "b"));
        int? avisado = null;
        queue.OnPendingChanged += n => avisado = n;

        queue.ClearPending();

        // The handler is attached after both submits, so the only value captured is the one raised
        // by ClearPending.
        Assert.Equal(0, avisado);
        Assert.Equal(0, queue.CountPending());
        Assert.Empty(Directory.GetFiles(PrintQueue.PendingDir));
        // Start finding nothing to reload shows the files were deleted from disk, not just dropped
        // from memory.
        queue.Start();
        Assert.Equal(0, queue.CountPending());
        queue.Dispose();
    }
}
