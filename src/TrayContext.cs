/*
 * Runs the agent: it loads the configuration, builds the print queue, local HTTP server and update
 * checker, wires their events, starts them, and shows their state in a notification-area icon and
 * its context menu. Events from those components arrive on other threads and are posted to the UI
 * thread through RunOnUi before they touch the icon or menu. The error state, the pending count
 * and any pending update feed UpdateTrayText, which rebuilds the hover text after each change.
 * ExitApp shuts the components down and ends the message loop.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DorbeMex;

/// <summary>
/// Icono de la bandeja del sistema: arranca la cola y el servidor local, muestra el
/// estado (puerto, trabajos pendientes, errores) y da acceso a la configuración.
/// </summary>
public class TrayContext : ApplicationContext
{
    private readonly NotifyIcon    _tray;
    private readonly AppConfig     _config;
    private readonly PrintQueue    _queue;
    private readonly HttpServer    _server;
    private readonly UpdateChecker _updates;

    /// <summary>
    /// Created on first use and created again after the user closes it, since a shown form that is
    /// closed gets disposed.
    /// </summary>
    private ConfigForm? _configForm;

    private readonly Icon _iconNormal;
    private readonly Icon _iconError;

    private readonly ToolStripMenuItem _pendingItem;
    private readonly ToolStripMenuItem _retryItem;
    private readonly ToolStripMenuItem _updateItem;

    // Contexto del hilo de la interfaz, donde se crea el icono.
    private readonly SynchronizationContext _ui = new WindowsFormsSynchronizationContext();

    /// <summary>
    /// _hasError and _lastErrorText change together in SetError and ClearError. _pending holds the
    /// count last reported by the queue.
    /// </summary>
    private bool _hasError;
    private int  _pending;
    private UpdateInfo? _pendingUpdate;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    public TrayContext()
    {
        _config  = AppConfig.Load();
        _queue   = new PrintQueue(_config);
        _server  = new HttpServer(_config, _queue);
        _updates = new UpdateChecker(_config);

        // Falls back to the generic application icon if the executable has no associated icon. The
        // error icon is derived from whichever icon was chosen.
        _iconNormal = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        _iconError  = BuildErrorIcon(_iconNormal);

        var menu = new ContextMenuStrip();
        menu.Items.Add($"{Marca.Agente} {AppVersion.Current}").Enabled = false;
        menu.Items.Add(new ToolStripSeparator());

        _pendingItem = new ToolStripMenuItem("Sin trabajos pendientes") { Enabled = false };
        menu.Items.Add(_pendingItem);

        _retryItem = new ToolStripMenuItem("Reintentar pendientes ahora", null, (_, _) => RetryNow())
        {
            Visible = false
        };
        menu.Items.Add(_retryItem);

        // Hidden until NotifyUpdate stores an UpdateInfo. The null check covers a click before
        // that happens.
        _updateItem = new ToolStripMenuItem("", null, (_, _) => { if (_pendingUpdate != null) OfferUpdate(_pendingUpdate); }) { Visible = false };
        menu.Items.Add(_updateItem);

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Configuración...",             null, (_, _) => OpenConfig());
        menu.Items.Add("Abrir registro de actividad",  null, (_, _) => OpenLog());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Reiniciar agente",             null, (_, _) => RestartAgent());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Salir",                        null, (_, _) => ExitApp());

        _tray = new NotifyIcon
        {
            Icon            = _iconNormal,
            Visible         = true,
            Text            = Marca.Agente,
            ContextMenuStrip = menu
        };
        _tray.DoubleClick += (_, _) => OpenConfig();

        // Handlers are attached before the components start, so no early event is missed, and each
        // one only posts work to the UI thread. A successful job clears any earlier error and
        // restores the normal icon.
        _queue.OnJobResult += (msg, isError) => RunOnUi(() =>
        {
            if (isError) SetError(msg);
            else ClearError();

            Avisar(isError ? 4000 : 1500, Marca.Agente, msg,
                   isError ? ToolTipIcon.Warning : ToolTipIcon.None);
        });

        _queue.OnPendingChanged += n => RunOnUi(() => SetPending(n));

        _server.OnPortFallback += (preferred, actual) => RunOnUi(() =>
        {
            SetError($"El puerto {preferred} estaba ocupado. El Agente escucha en el {actual}.");
            Avisar(6000, Marca.Agente,
                   $"El puerto {preferred} estaba ocupado, así que el Agente está escuchando en el {actual}. " +
                   "Si ControlGes no lo encuentra, revisa el puerto en Configuración.",
                   ToolTipIcon.Warning);
        });

        _updates.OnUpdateAvailable += info => RunOnUi(() => NotifyUpdate(info));

        // Registers autostart again when the configuration asks for it but the Run value is
        // missing or points to a file that no longer exists.
        if (_config.AutoStartWithWindows && !Startup.IsEnabled())
            Startup.SetEnabled(true);

        _queue.Start();
        _server.Start();
        _updates.Start();

        // When the server failed to start, its LastStartError becomes the tray error text and is
        // logged.
        if (_server.IsRunning)
            Avisar(2000, Marca.Agente,
                   $"Activo en http://127.0.0.1:{_server.ActualPort}. Haz doble clic en este icono para configurar las impresoras.",
                   ToolTipIcon.None);
        else
        {
            SetError(_server.LastStartError ?? "El agente no pudo arrancar.");
            Avisar(8000, Marca.Agente, _server.LastStartError ?? "El agente no pudo arrancar.", ToolTipIcon.Error);
        }

        UpdateTrayText();
    }

    /// <summary>
    /// No se muestran globos: los avisos de error o advertencia quedan en el registro
    /// de actividad.
    /// </summary>
    private void Avisar(int milisegundos, string titulo, string mensaje, ToolTipIcon icono)
    {
        // Error and Warning notices are written to the log with an "Aviso: " prefix. Info and None
        // notices produce nothing.
        if (icono is ToolTipIcon.Error or ToolTipIcon.Warning)
            Logger.Log("Aviso: " + mensaje);
    }

    private void SetError(string text)
    {
        _hasError = true;
        _lastErrorText = text;
        _tray.Icon = _iconError;
        UpdateTrayText();
    }

    private string _lastErrorText = "";

    private void ClearError()
    {
        // Does nothing when there is no error, so a run of successful jobs does not keep resetting
        // the icon and text.
        if (!_hasError) return;
        _hasError = false;
        _lastErrorText = "";
        _tray.Icon = _iconNormal;
        UpdateTrayText();
    }

    private void SetPending(int n)
    {
        _pending = n;
        // Example: n = 3 gives "3 trabajos pendientes de imprimir" and shows the retry item, while
        // n = 0 hides it.
        _pendingItem.Text = n switch
        {
            0 => "Sin trabajos pendientes",
            1 => "1 trabajo pendiente de imprimir",
            _ => $"{n} trabajos pendientes de imprimir"
        };
        _retryItem.Visible = n > 0;
        UpdateTrayText();
    }

    private void UpdateTrayText()
    {
        // El texto del icono se recorta a 63 caracteres.
        var sb = new StringBuilder(Marca.Agente);
        if (_server.IsRunning)
            sb.Append($" (puerto {_server.ActualPort})");
        else
            sb.Append(" — DETENIDO");

        if (_pending > 0)
            sb.Append($" — {_pending} en cola");
        if (_hasError && _lastErrorText.Length > 0)
            sb.Append($" — {_lastErrorText}");

        string text = sb.ToString();
        // Text over 63 characters is cut to 60 plus an ellipsis, exactly 63. The error text is
        // appended last, so it is the first part to be truncated.
        _tray.Text = text.Length <= 63 ? text : text[..60] + "...";
    }

    private static Icon BuildErrorIcon(Icon baseIcon)
    {
        try
        {
            using var bitmap = baseIcon.ToBitmap();
            using var g = Graphics.FromImage(bitmap);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // The red dot is half the icon width but at least 7 pixels, placed one pixel in from
            // the bottom-right corner. A 32-pixel icon gets a 16-pixel dot at (15, 15) with a
            // 2-pixel white outline.
            int size = Math.Max(7, bitmap.Width / 2);
            var rect = new Rectangle(bitmap.Width - size - 1, bitmap.Height - size - 1, size, size);
            using var pen = new Pen(Color.White, Math.Max(1f, size / 8f));
            g.FillEllipse(Brushes.Firebrick, rect);
            g.DrawEllipse(pen, rect);

            // GetHicon creates an unmanaged handle, and the clone gets its own copy, so that
            // handle can be destroyed straight away. Any drawing failure falls back to the system
            // warning icon.
            IntPtr hicon = bitmap.GetHicon();
            try
            {
                return (Icon)Icon.FromHandle(hicon).Clone();
            }
            finally
            {
                DestroyIcon(hicon);
            }
        }
        catch
        {
            return SystemIcons.Warning;
        }
    }

    /// <summary>Los eventos de la cola y del servidor llegan desde otros hilos: hay que volver al de la interfaz.</summary>
    private void RunOnUi(Action action)
    {
        try
        {
            // Post queues the action without waiting. Exceptions from Post are swallowed, so they
            // never reach the component that raised the event.
            _ui.Post(_ => action(), null);
        }
        catch { }
    }

    private void RetryNow()
    {
        // ProcessPending runs on the thread pool, so the UI thread is not blocked while jobs are
        // retried.
        System.Threading.Tasks.Task.Run(() => _queue.ProcessPending());
        Avisar(1500, Marca.Agente, "Reintentando los trabajos pendientes...", ToolTipIcon.None);
    }

    private void RestartAgent()
    {
        _server.Restart();
        // The error is cleared first and set again only if the restarted server is not running. A
        // successful restart therefore removes a stale port-fallback or start error.
        ClearError();

        if (_server.IsRunning)
            Avisar(1500, Marca.Agente, $"Agente reiniciado en el puerto {_server.ActualPort}.", ToolTipIcon.None);
        else
        {
            SetError(_server.LastStartError ?? "No se pudo reiniciar.");
            Avisar(6000, Marca.Agente, _server.LastStartError ?? "No se pudo reiniciar.", ToolTipIcon.Error);
        }

        UpdateTrayText();
    }

    private void NotifyUpdate(UpdateInfo info)
    {
        // The update is stored so the menu item can open the offer later. The Info notice passed
        // to Avisar is neither shown nor logged.
        _pendingUpdate = info;
        _updateItem.Text    = "Hay una versión nueva: " + info.Version;
        _updateItem.Visible = true;

        Avisar(6000, Marca.Agente,
               $"Hay una versión nueva del Agente ({info.Version}). Cuando puedas, pincha aquí o búscala en el menú del icono.",
               ToolTipIcon.Info);

        UpdateTrayText();
    }

    private void OfferUpdate(UpdateInfo info)
    {
        string notes = $"Hay una versión nueva del Agente: {info.Version} (tienes la {AppVersion.Current}).";
        if (!string.IsNullOrWhiteSpace(info.Notas))
            notes += "\n\n" + info.Notas;

        var answer = MessageBox.Show(
            notes + "\n\n¿Quieres abrir la página de descarga?",
            Marca.Agente,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information);

        if (answer != DialogResult.Yes)
            return;

        try
        {
            // UseShellExecute hands the URL to the shell's default handler. UpdateChecker raises
            // its event only for absolute HTTPS links.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(info.Url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo abrir el enlace: " + ex.Message);
        }
    }

    private void OpenConfig()
    {
        if (_configForm is null || _configForm.IsDisposed)
            _configForm = new ConfigForm(_config, _server, _queue, _updates);

        _configForm.Show();
        // Restores a minimized form before bringing it to the front.
        _configForm.WindowState = FormWindowState.Normal;
        _configForm.Activate();
    }

    private void OpenLog()
    {
        try
        {
            // Flushing first makes the opened file include the latest lines. An empty file is
            // created so the shell has something to open when nothing has been logged yet.
            Logger.Flush();
            Directory.CreateDirectory(Logger.LogDir);
            if (!File.Exists(Logger.LogPath))
                File.WriteAllText(Logger.LogPath, "");

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Logger.LogPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo abrir el registro: " + ex.Message);
        }
    }

    private void ExitApp()
    {
        // Pending jobs bring up a confirmation. Answering No leaves the agent running with nothing
        // stopped.
        int pending = _queue.CountPending();
        if (pending > 0)
        {
            var answer = MessageBox.Show(
                $"Quedan {pending} trabajo(s) sin imprimir (la impresora no respondía).\n\n" +
                "Si cierras el Agente ahora, se quedarán guardados y se intentarán de nuevo la próxima vez que lo abras.\n\n" +
                "¿Cerrar de todas formas?",
                Marca.Agente,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (answer != DialogResult.Yes)
                return;
        }

        // Components stop before the icon goes away. Hiding the icon before disposing it removes
        // it from the notification area at once, and Application.Exit ends the Run loop in
        // Program.
        _server.Stop();
        _queue.Dispose();
        _updates.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
        Logger.Log("Agente cerrado por el usuario.");
        Logger.Flush();
        Application.Exit();
    }
}
