/*
 * Fetches a JSON document from the configured URL, compares its version with the running one, and
 * raises OnUpdateAvailable for a newer release whose download link is absolute HTTPS. A
 * System.Threading.Timer calls CheckAsync on a thread-pool thread one minute after Start and every
 * 24 hours after that, so subscribers must marshal to their own thread. Each failure is logged and
 * returns null.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace DorbeMex;

/// <summary>Datos de la versión publicada que devuelve la URL de actualizaciones.</summary>
public class UpdateInfo
{
    public string Version { get; set; } = "";

    public string Url { get; set; } = "";

    public string? Notas { get; set; }
}

/// <summary>
/// Comprueba cada 24 h (la primera vez, al minuto de arrancar) si hay una versión nueva
/// leyendo un JSON de la URL configurada. No descarga nada: solo avisa.
/// Se puede desactivar en <see cref="AppConfig.CheckForUpdates"/>.
/// </summary>
public class UpdateChecker : IDisposable
{
    private readonly AppConfig _config;
    private readonly HttpClient _http;
    private Timer? _timer;

    public event Action<UpdateInfo>? OnUpdateAvailable;

    public UpdateChecker(AppConfig config, HttpClient? http = null)
    {
        _config = config;
        // An injected client is used as given but still gets a user-agent token carrying the
        // current version.
        _http   = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ControlGesPrintAgent/" + AppVersion.Current);
    }

    public void Start()
    {
        if (!IsConfigured)
            return;

        // The static lambda receives this as the timer state. The returned task is discarded
        // because CheckAsync catches its own exceptions.
        _timer = new Timer(static s => _ = ((UpdateChecker)s!).CheckAsync(),
                           this, TimeSpan.FromMinutes(1), TimeSpan.FromHours(24));
    }

    public bool IsConfigured => _config.CheckForUpdates && !string.IsNullOrWhiteSpace(_config.UpdateCheckUrl);

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public async Task<UpdateInfo?> CheckAsync(CancellationToken token = default)
    {
        // IsConfigured is checked again here, so turning updates off later makes each call return
        // null without sending a request.
        if (!IsConfigured)
            return null;

        try
        {
            string json = await _http.GetStringAsync(_config.UpdateCheckUrl, token);
            // Case-insensitive matching lets JSON keys such as version, url or notas fill Version,
            // Url and Notas.
            var info = JsonSerializer.Deserialize<UpdateInfo>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (info == null || string.IsNullOrWhiteSpace(info.Version))
            {
                Logger.Log("La URL de actualizaciones no devolvió un JSON con el campo \"version\".");
                return null;
            }

            if (!AppVersion.IsNewerThanCurrent(info.Version))
            {
                Logger.Log($"Comprobación de actualizaciones: al día (instalada {AppVersion.Current}, publicada {info.Version}).");
                return null;
            }

            // Example: a newer version whose link uses the http scheme, or is a relative path, is
            // logged and dropped. Only an absolute https link reaches subscribers.
            if (!Uri.TryCreate(info.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                Logger.Log($"Hay versión nueva ({info.Version}) pero su enlace de descarga no es HTTPS; se ignora por seguridad.");
                return null;
            }

            Logger.Log($"Hay una versión nueva del Agente disponible: {info.Version} (instalada: {AppVersion.Current}).");

            OnUpdateAvailable?.Invoke(info);
            return info;
        }
        catch (Exception ex)
        {
            Logger.Log("No se pudo comprobar si hay actualizaciones: " + ex.Message);
            return null;
        }
    }
}
