/*
 * Runs TrayContext on its own STA thread with a Windows Forms message loop and checks where its
 * menu updates run. The pending-count menu text must change on that interface thread both after an
 * HTTP print request and after the tray's retry command. The test reaches private fields and
 * ExitApp through reflection. It coordinates with the interface thread through three events:
 * started, retry and finish. A config saved with a free port and MaxRetries of 1 makes the retried
 * job be abandoned on its first retry, and the config file is deleted at the end.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static DorbeMex.Tests.Ayuda;

namespace DorbeMex.Tests;

public class TrayContextTests
{
    /// <summary>
    /// Reads a private instance field by name through reflection; a missing field throws, so
    /// renaming any field used here breaks the test.
    /// </summary>
    static T Campo<T>(object objeto, string nombre)
        => (T)objeto.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(objeto)!;

    [Fact]
    public void Retrying_from_the_tray_menu_updates_the_menu_on_the_interface_thread()
    {
        int puerto = PuertoLibre();
        // Written to disk before the tray is created, and deleted in the finally block at the end.
        new AppConfig { Port = puerto, PortsToTry = 1, MaxRetries = 1, AutoStartWithWindows = false, CheckForUpdates = false }.Save();
        new PrintQueue(new AppConfig()).ClearPending();
        var arrancado = new ManualResetEventSlim();
        var reintentar = new ManualResetEventSlim();
        var terminar = new ManualResetEventSlim();
        var cambios = new ConcurrentQueue<(int Hilo, string Texto)>();
        int hiloInterfaz = 0;

        // El hilo de la interfaz, como en Program.Main: el icono y su bucle de mensajes.
        var interfaz = new Thread(() =>
        {
            hiloInterfaz = Thread.CurrentThread.ManagedThreadId;
            var tray = new TrayContext();
            var item = Campo<ToolStripMenuItem>(tray, "_pendingItem");
            // Records the managed thread id with every text change, so the assertions can prove
            // each update ran on the interface thread.
            item.TextChanged += (_, _) => cambios.Enqueue((Thread.CurrentThread.ManagedThreadId, item.Text));
            // A Forms timer ticks on the message-loop thread, which lets the test thread ask for
            // clicks and shutdown without touching controls itself.
            var reloj = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
            reloj.Tick += (_, _) =>
            {
                if (reintentar.IsSet)
                {
                    reintentar.Reset();
                    // The click is raised on the interface thread, as a real menu click would be.
                    Campo<ToolStripMenuItem>(tray, "_retryItem").PerformClick();
                }
                if (!terminar.IsSet) return;
                reloj.Stop();
                // Pending jobs are cleared before exiting so none stay on disk for other tests.
                Campo<PrintQueue>(tray, "_queue").ClearPending();
                tray.GetType().GetMethod("ExitApp", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tray, null);
            };
            arrancado.Set();
            Application.Run(tray);
        });
        interfaz.SetApartmentState(ApartmentState.STA);
        interfaz.Start();
        try
        {
            // Waits up to 20 seconds for the interface thread to get just before Application.Run.
            Assert.True(arrancado.Wait(20000));
            var (_, cuerpo, _) = Pedir(HttpMethod.Post, puerto, "/print", $"{{\"printer\":\"NoExiste\",\"data\":\"{Base64("x")}\"}}");
            Assert.Contains("\"queued\"", cuerpo);
            // Polls about 5 seconds for a menu text starting with a count of one.
            for (int i = 0; i < 50 && !cambios.Any(c => c.Texto.StartsWith("1 ")); i++)
                Thread.Sleep(100);

            Assert.Contains((hiloInterfaz, "1 trabajo pendiente de imprimir"), cambios);

            // "Reintentar pendientes ahora" reintenta en otro hilo; con MaxRetries = 1 lo abandona.
            reintentar.Set();
            // Polls about 5 seconds until the latest menu text reports no pending jobs.
            for (int i = 0; i < 50 && cambios.Last().Texto != "Sin trabajos pendientes"; i++)
                Thread.Sleep(100);
            Assert.Equal((hiloInterfaz, "Sin trabajos pendientes"), cambios.Last());
        }
        finally
        {
            // Set in finally so the timer shuts the loop down even after a failed assertion,
            // letting Join return.
            terminar.Set();
            Assert.True(interfaz.Join(10000));
            File.Delete(Path.Combine(AppConfig.DataDir, "config.json"));
        }
    }
}
