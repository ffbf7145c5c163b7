/*
 * Serves the local HTTP interface the web till uses. Start binds a loopback TcpListener on the
 * first free port in a configured range, and AcceptLoop hands each connection to HandleClient on
 * its own task. HandleClient reads one request with ReadRequestAsync and routes it by method and
 * path prefix to HandleStatus, HandlePrint or a 404. Every reply goes out through
 * WriteResponseAsync, and the connection is then closed. The token source created by Start is
 * shared by the accept loop and every request, so Stop ends all of them. Each request also gets
 * its own 15-second limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DorbeMex;

/// <summary>
/// Servidor HTTP mínimo sobre TcpListener. Atiende dos endpoints:
///   GET  /status  -> comprueba que el agente vive y lista impresoras
///   POST /print   -> recibe un trabajo de impresión (ESC/POS en Base64)
/// CORS: solo para los orígenes que permite la configuración.
/// </summary>
public class HttpServer
{
    private readonly AppConfig _config;
    /// <summary>
    /// Receives every print job through Submit and supplies the pending count reported by /status.
    /// </summary>
    private readonly PrintQueue _queue;
    /// <summary>
    /// Set only when a port binds. AcceptLoop accepts from it, and Stop stops it.
    /// </summary>
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    public bool IsRunning { get; private set; }
    /// <summary>
    /// May differ from the configured Port after a fallback. /status reports this value.
    /// </summary>
    public int ActualPort { get; private set; }

    /// <summary>
    /// Último error al arrancar (puerto ocupado, etc.). La UI lo muestra para que el cajero
    /// sepa POR QUÉ no responde el Agente, en vez de limitarse a decir "está caído".
    /// </summary>
    public string? LastStartError { get; private set; }

    /// <summary>El Agente se movió a otro puerto porque el preferido estaba cogido.</summary>
    public event Action<int, int>? OnPortFallback;   // (puertoPreferido, puertoReal)

    public HttpServer(AppConfig config, PrintQueue queue)
    {
        _config = config;
        _queue = queue;
    }

    public void Start()
    {
        // A new token source is created on each Start, so a Restart after Stop gets a token that
        // has not been canceled.
        _cts = new CancellationTokenSource();
        LastStartError = null;

        var primero = _config.Port;
        // At least one port is always tried, even if PortsToTry is zero or negative. With Port
        // 9100 and PortsToTry 3, the loop tries 9100, 9101 and 9102 and stops at the first one
        // that binds.
        int intentos = Math.Max(1, _config.PortsToTry);

        Exception? ultimoError = null;
        for (int i = 0; i < intentos; i++)
        {
            int puerto = primero + i;
            // Numbers above 65535 are not valid ports, so the range is cut short there. The error
            // message still shows the full requested range.
            if (puerto > 65535) break;
            try
            {
                // El agente sólo habla con programas de ESTE ordenador (el POS corre en el mismo PC),
                // así que se escucha en loopback: nadie de la red puede mandar imprimir ni leer documentos.
                var listener = new TcpListener(IPAddress.Loopback, puerto);
                // ExclusiveAddressUse: ningún otro proceso puede escuchar en el mismo puerto a la vez.
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, true);
                listener.Start();
                _listener = listener;
                ActualPort = puerto;
                IsRunning = true;

                // OnPortFallback is raised only when a later port is used, and it receives the
                // preferred port and the actual one.
                if (puerto != primero)
                {
                    Logger.Log($"El puerto {primero} estaba ocupado; el Agente escucha en el {puerto}.");
                    OnPortFallback?.Invoke(primero, puerto);
                }
                break;
            }
            catch (SocketException ex)
            {
                // Only socket errors move the loop on to the next port. The last one's message is
                // kept for LastStartError.
                ultimoError = ex;
                Logger.Log($"No se pudo abrir el puerto {puerto}: {ex.SocketErrorCode}.");
            }
        }

        // If no port bound, the listener stays unset, no accept loop runs and IsRunning stays
        // false.
        if (!IsRunning)
        {
            LastStartError =
                $"No se pudo abrir ninguno de los puertos {primero}-{primero + intentos - 1}. " +
                $"Puede que haya otro programa usándolos o que el antivirus lo esté bloqueando. " +
                $"{ultimoError?.Message}";
            Logger.Log("ERROR al arrancar: " + LastStartError);
            return;
        }

        Logger.Log($"Agente {AppVersion.Current} escuchando en http://127.0.0.1:{ActualPort}/");
        // The printer list is warmed only after a successful bind.
        PrinterCache.WarmUpInBackground();
        // The accept loop runs in the background, and Start returns without waiting for it.
        _ = AcceptLoop(_cts.Token);
    }

    public void Stop()
    {
        try
        {
            // Canceling first makes a pending AcceptTcpClientAsync end with
            // OperationCanceledException, and stopping the listener closes its socket.
            _cts?.Cancel();
            _listener?.Stop();
        }
        catch { /* ignorar */ }
        // Set to false whatever happened above, so IsRunning reports stopped even if stopping
        // threw.
        IsRunning = false;
    }

    /// <summary>
    /// Reinicio: para el listener y lo vuelve a abrir.
    /// </summary>
    public void Restart()
    {
        // Stop runs before Start so the listener's port is released first. ActualPort may come out
        // different after the restart.
        Stop();
        Start();
    }

    private async Task AcceptLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // _listener is set here, because AcceptLoop is started only after a successful
                // bind.
                client = await _listener!.AcceptTcpClientAsync(token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                // Thrown when Stop closes the listener while an accept is pending. In that case,
                // as with cancellation, the loop ends.
                break;
            }
            catch (Exception ex)
            {
                Logger.Log("Error aceptando conexión: " + ex.Message);
                // Any other accept error is logged, and the loop keeps accepting.
                continue;
            }

            // Fire-and-forget: cada cliente en su propio task
            _ = HandleClient(client, token);
        }
    }

    private async Task HandleClient(TcpClient client, CancellationToken token)
    {
        // Disposing the client closes the connection after its single response, which is why every
        // response says Connection: close.
        using (client)
        {
            // Desactiva el algoritmo de Nagle: el cliente puede leer la respuesta en cuanto
            // llega, sin esperar a que acumulemos bytes.
            client.NoDelay = true;

            // Timeout por petición: si un cliente se cuelga a mitad de cabecera o de body, el
            // CancellationToken aborta los reads y liberamos el hilo + el TcpClient.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The token is linked to the server token, so either the 15-second limit or Stop
            // cancels reads and writes for this request.
            timeout.CancelAfter(RequestTimeout);
            try
            {
                using var stream = client.GetStream();
                var req = await ReadRequestAsync(stream, timeout.Token);
                // Null means the peer closed early, the header grew too large, or Content-Length
                // was out of range. In each case the connection is dropped with no response.
                if (req == null) return;

                Logger.Log(req.Method + " " + req.Path);

                // CORS solo para los orígenes que permite la configuración.
                string? corsOrigin = _config.ResolveCorsOrigin(req.GetHeader("Origin"));

                // Preflight is checked before routing by path, so an OPTIONS request to any path
                // gets the CORS headers.
                if (string.Equals(req.Method, "OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    // Preflight CORS: responder con cabeceras y sin cuerpo.
                    await WriteResponseAsync(stream, 204, "No Content", "", "text/plain", corsOrigin,
                        preflight: true, token: timeout.Token);
                    return;
                }

                // Paths are matched by prefix, so /status?x=1 also matches. The method comparison
                // ignores case.
                if (string.Equals(req.Method, "GET", StringComparison.OrdinalIgnoreCase) &&
                    req.Path.StartsWith("/status"))
                {
                    await HandleStatus(stream, corsOrigin, timeout.Token);
                    return;
                }

                if (string.Equals(req.Method, "POST", StringComparison.OrdinalIgnoreCase) &&
                    req.Path.StartsWith("/print"))
                {
                    // Una página web de un origen no permitido no puede mandar imprimir ni abrir el cajón:
                    // el navegador siempre envía Origin en estas peticiones; los programas locales sin Origin siguen funcionando.
                    if (req.GetHeader("Origin") != null && corsOrigin == null)
                    {
                        Logger.Log("Petición de impresión rechazada: origen no permitido (" + req.GetHeader("Origin") + ").");
                        await WriteResponseAsync(stream, 403, "Forbidden",
                            "{\"ok\":false,\"error\":\"origen no permitido\"}",
                            "application/json", null, token: timeout.Token);
                        return;
                    }
                    await HandlePrint(stream, req.Body, corsOrigin, timeout.Token);
                    return;
                }

                // Anything else, including GET /print or POST /status, gets a JSON 404.
                await WriteResponseAsync(stream, 404, "Not Found",
                    "{\"ok\":false,\"error\":\"ruta no encontrada\"}",
                    "application/json", corsOrigin, token: timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // Timeout o cancelación del server: salida silenciosa.
            }
            catch (Exception ex)
            {
                // Other errors are only logged. Nothing is written back, and the connection
                // closes.
                Logger.Log("Error atendiendo petición: " + ex.Message);
            }
        }
    }

    private async Task HandleStatus(NetworkStream stream, string? corsOrigin, CancellationToken token)
    {
        PrinterCache.RefreshInBackgroundIfStale();
        // Reports the version, the printers, the routing settings, the bound port, the pending
        // queue count and the code page. features lists capabilities a client can check before
        // relying on them.
        var json = JsonSerializer.Serialize(new
        {
            ok = true,
            version = AppVersion.Current,
            printers = PrinterCache.GetPrinters(),
            defaultPrinter = _config.DefaultPrinter,
            printersByDocType = _config.PrintersByDocType,
            port = ActualPort,
            pending = _queue.CountPending(),
            codePage = _config.CodePage.ToString(),
            features = new[] { "jobId", "retryQueue", "codePage", "drawerPin" },
        });
        await WriteResponseAsync(stream, 200, "OK", json, "application/json", corsOrigin, token: token);
    }

    private async Task HandlePrint(NetworkStream stream, string body, string? corsOrigin, CancellationToken token)
    {
        // Declared outside the try so the catch can name the document type in its log.
        string doctype = "ticket";
        try
        {
            // Malformed JSON throws here and ends up in the catch below as a 500 carrying the
            // parser's message.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Missing or null fields fall back to defaults: doctype to "ticket", data to empty,
            // and printer and jobId to null.
            doctype = root.TryGetProperty("doctype", out var dt) ? dt.GetString() ?? "ticket" : "ticket";
            string? printer = root.TryGetProperty("printer", out var pr) ? pr.GetString() : null;
            string data = root.TryGetProperty("data", out var d) ? d.GetString() ?? "" : "";
            string? jobId = root.TryGetProperty("jobId", out var id) ? id.GetString() : null;

            byte[] bytes;
            // Empty or whitespace data is accepted only for doctype "cajon", compared exactly and
            // case-sensitively. That case sends the drawer-kick command with the configured pin.
            if (string.IsNullOrWhiteSpace(data))
            {
                // Sin datos solo se admite la apertura de cajón.
                if (doctype == "cajon")
                    bytes = EscPosBuilder.BuildDrawerKick(_config.DrawerPin);
                else
                    throw new ArgumentException("No se han recibido datos para imprimir.");
            }
            else
            {
                try
                {
                    bytes = Convert.FromBase64String(data);
                }
                catch (FormatException)
                {
                    // Rewrapped as an ArgumentException so the client receives a readable message
                    // instead of the decoder's.
                    throw new ArgumentException("Los datos recibidos no son Base64 válido.");
                }
            }

            // The target printer is chosen in this order: the request's printer, then the one
            // configured for this doctype, then the cached default, then the system default. The
            // first non-null value wins.
            string? target = string.IsNullOrWhiteSpace(printer)
                ? _config.PrinterFor(doctype) ?? PrinterCache.GetDefaultPrinter() ?? RawPrinterHelper.GetDefaultPrinterName()
                : printer;
            // An empty result from any of these sources stops the job with a message that points
            // to the settings screen.
            if (string.IsNullOrWhiteSpace(target))
            {
                throw new InvalidOperationException(
                    "No hay ninguna impresora configurada para \"" + doctype +
                    "\". Ábrelo desde el icono de la bandeja > Configuración.");
            }

            // A client jobId is kept as given. Otherwise a new GUID in "N" form (32 hex digits, no
            // dashes) is used, and the id is echoed back in the reply.
            var job = new PrintJob
            {
                Id = string.IsNullOrWhiteSpace(jobId) ? Guid.NewGuid().ToString("N") : jobId,
                DocType = doctype,
                PrinterName = target,
                DataBase64 = Convert.ToBase64String(bytes),
            };
            // Submit's result decides the response: any outcome other than Failed counts as ok and
            // returns 200, while Failed returns 500. status carries the outcome name in lowercase.
            var result = _queue.Submit(job);
            bool ok = result.Outcome != PrintOutcome.Failed;

            var json = JsonSerializer.Serialize(new
            {
                ok,
                printer = result.PrinterName,
                status = result.Outcome.ToString().ToLowerInvariant(),
                jobId = job.Id,
                error = result.Error,
            });
            await WriteResponseAsync(stream, ok ? 200 : 500, ok ? "OK" : "Internal Server Error",
                json, "application/json", corsOrigin, token: token);
        }
        catch (Exception ex)
        {
            Logger.Log("Error al imprimir (" + doctype + "): " + ex.Message);
            var json = JsonSerializer.Serialize(new { ok = false, error = ex.Message });
            // Every failure in parsing, decoding or printer lookup ends here as a 500 with ok set
            // to false and the exception message.
            await WriteResponseAsync(stream, 500, "Internal Server Error", json, "application/json",
                corsOrigin, token: token);
        }
    }

    /// <summary>Tope de tiempo desde que se CONECTA hasta que se cierra, leyendo cabecera y cuerpo.
    /// Si un cliente se queda colgado a medias, el worker vuelve al pool al cumplirse este tiempo.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Límite de seguridad para el cuerpo de la petición (bytes).
    /// 8 MiB es muy por encima de cualquier ticket realista (en Base64). Pasado el límite cerramos
    /// la conexión en vez de tragar RAM.</summary>
    private const int MaxBodyBytes = 8 * 1024 * 1024;

    /// <summary>Límite para la cabecera HTTP. Cualquier cliente real cabe holgado en 64 KB.</summary>
    private const int MaxHeaderBytes = 64 * 1024;

    /// <summary>
    /// Lee la petición HTTP completa (cabecera + cuerpo) tolerando lecturas parciales.
    /// Devuelve null si la conexión se cierra antes de leer la cabecera.
    /// </summary>
    public static async Task<ParsedRequest?> ReadRequestAsync(Stream stream, CancellationToken token)
    {
        // Accumulates everything read so far, and the header search runs over this growing buffer.
        var buffer = new MemoryStream(8 * 1024);
        var tmp = new byte[8 * 1024];

        // Leer hasta encontrar el fin de la cabecera (\r\n\r\n). IndexOfHeaderEnd empieza a
        // buscar 3 bytes antes del último lote, para que un \r\n\r\n partido entre dos lecturas
        // TCP se detecte en la siguiente vuelta.
        int headerEnd = -1;
        // Holds the buffer length before the latest read. For example, if a first read of 10 bytes
        // ends with "\r\n\r" and the next read starts with "\n", the search restarts at 7 and
        // finds the terminator at index 7.
        int searchFrom = 0;
        while (headerEnd < 0)
        {
            int read = await stream.ReadAsync(tmp.AsMemory(0, tmp.Length), token);
            // Zero bytes means the peer closed before a full header arrived.
            if (read <= 0) return null;
            buffer.Write(tmp, 0, read);

            // Buscar "\r\n\r\n"
            var bytes = buffer.GetBuffer();
            // Length, not the array size, bounds the search, because GetBuffer can return an array
            // with unused capacity beyond Length.
            int length = (int)buffer.Length;
            headerEnd = IndexOfHeaderEnd(bytes, Math.Max(0, searchFrom - 3), length);
            searchFrom = length;

            // The limit applies only while no terminator has been found, and it is checked after
            // the append. So the buffer can reach up to 8 KB past 64 KB before it is refused.
            if (headerEnd < 0 && length > MaxHeaderBytes)
            {
                // Cabecera demasiado grande: cerrar.
                return null;
            }
        }

        var all = buffer.GetBuffer();
        int total = (int)buffer.Length;

        // Parsear cabecera
        var headerStr = Encoding.ASCII.GetString(all, 0, headerEnd);
        // headerEnd points at the first \r of the terminator, so the header text excludes the
        // blank line. Empty lines are dropped.
        var lines = headerStr.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return null;

        // For example, "POST /print HTTP/1.1" gives method POST and path /print. The path keeps
        // any query string.
        var requestLine = lines[0].Split(' ');
        string method = requestLine.Length >= 1 ? requestLine[0] : "";
        string path = requestLine.Length >= 2 ? requestLine[1] : "/";

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < lines.Length; i++)
        {
            // Header lines with no colon, or starting with one, are skipped. A repeated header
            // keeps its last value.
            int idx = lines[i].IndexOf(':');
            if (idx > 0)
            {
                headers[lines[i][..idx].Trim()] = lines[i][(idx + 1)..].Trim();
            }
        }

        int contentLength = 0;
        // A missing or non-numeric Content-Length counts as 0.
        if (headers.TryGetValue("Content-Length", out var clStr) && int.TryParse(clStr, out var cl))
        {
            contentLength = cl;
        }

        // Rechazo precoz: cualquier petición con Content-Length fuera de rango cierra sin parsear.
        if (contentLength < 0 || contentLength > MaxBodyBytes)
        {
            // Reached only with a parsed value, such as -5 or anything over 8 MiB. The connection
            // is then dropped with no response.
            Logger.Log($"Petición rechazada: Content-Length fuera de rango ({clStr ?? "?"}).");
            return null;
        }

        // Ya leídos en buffer del arranque
        int bodyStart = headerEnd + 4;
        // Counts the body bytes that arrived together with the header. For example, if the header
        // ends at 100 and 150 bytes were read, bodyStart is 104 and 46 bytes are already read.
        int alreadyRead = Math.Max(0, total - bodyStart);

        // Pre-dimensionar el buffer del cuerpo al Content-Length declarado evita realojos sucesivos
        // (cada Write que supere la capacidad vuelve a doblar el array interno).
        var bodyBuffer = new MemoryStream(Math.Max(contentLength, alreadyRead));
        if (alreadyRead > 0)
        {
            // Copies at most Content-Length bytes. With no Content-Length, everything already
            // received is taken as the body and nothing more is read.
            bodyBuffer.Write(all, bodyStart, Math.Min(alreadyRead, contentLength > 0 ? contentLength : alreadyRead));
        }

        // Reads only the remaining count, so bytes past Content-Length stay unread. If the peer
        // closes early, the loop stops and the shorter body is returned as is.
        while (bodyBuffer.Length < contentLength)
        {
            int toRead = (int)Math.Min(tmp.Length, contentLength - bodyBuffer.Length);
            int read = await stream.ReadAsync(tmp.AsMemory(0, toRead), token);
            if (read <= 0) break;
            bodyBuffer.Write(tmp, 0, read);
        }

        // Decodifica el UTF-8 directamente del buffer interno del MemoryStream, sin copiar a un array extra.
        string body = bodyBuffer.Length > 0
            ? Encoding.UTF8.GetString(bodyBuffer.GetBuffer(), 0, (int)bodyBuffer.Length)
            : "";

        return new ParsedRequest
        {
            Method = method,
            Path = path,
            Headers = headers,
            Body = body
        };
    }

    private static int IndexOfHeaderEnd(byte[] buffer, int from, int length)
    {
        // Stops at length - 4 so i + 3 stays inside the filled part of the buffer. from is clamped
        // to 0.
        for (int i = Math.Max(0, from); i <= length - 4; i++)
        {
            if (buffer[i] == '\r' && buffer[i + 1] == '\n' &&
                buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
            {
                return i;
            }
        }
        return -1;
    }

    private async Task WriteResponseAsync(NetworkStream stream, int statusCode, string statusText,
        string body, string contentType, string? corsOrigin, bool preflight = false, CancellationToken token = default)
    {
        // Content-Length is the UTF-8 byte count, not the character count, so "é" counts as 2.
        byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
        var sb = new StringBuilder();
        sb.Append($"HTTP/1.1 {statusCode} {statusText}\r\n");
        sb.Append($"Content-Type: {contentType}; charset=utf-8\r\n");
        sb.Append($"Content-Length: {bodyBytes.Length}\r\n");
        // Tells the client not to reuse the socket, matching the one request handled per
        // connection.
        sb.Append("Connection: close\r\n");
        sb.Append("Cache-Control: no-store\r\n");
        // Sin CORS (origen no permitido) NO se envía nada: el navegador bloquea la lectura → la web no imprime.
        if (corsOrigin != null)
        {
            sb.Append($"Access-Control-Allow-Origin: {corsOrigin}\r\n");
            if (corsOrigin != "*") sb.Append("Vary: Origin\r\n"); // el origen en la respuesta depende de la petición
            sb.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
            sb.Append("Access-Control-Allow-Headers: Content-Type\r\n");
            // Chrome exige este header en preflight contra 127.0.0.1 (PNA = Private Network Access)
            // Sin él, el navegador rechaza el fetch con NetworkError antes de enviar el POST.
            sb.Append("Access-Control-Allow-Private-Network: true\r\n");
            // Lets the browser reuse this preflight answer for 600 seconds.
            if (preflight) sb.Append("Access-Control-Max-Age: 600\r\n");
        }
        // The blank line ends the header block.
        sb.Append("\r\n");

        byte[] headerBytes = Encoding.ASCII.GetBytes(sb.ToString());
        await stream.WriteAsync(headerBytes, token);
        // A 204 has an empty body, so only the header is written.
        if (bodyBytes.Length > 0) await stream.WriteAsync(bodyBytes, token);
        await stream.FlushAsync(token);
    }

    /// <summary>
    /// Holds one parsed request. Defaults give an empty method, the path "/" and an empty body for
    /// any field that is not set.
    /// </summary>
    public sealed class ParsedRequest
    {
        public string Method { get; init; } = "";
        public string Path { get; init; } = "/";
        /// <summary>
        /// Keys are case-insensitive, so GetHeader("origin") finds "Origin".
        /// </summary>
        public Dictionary<string, string> Headers { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public string Body { get; init; } = "";
        public string? GetHeader(string name)
            => Headers.TryGetValue(name, out var v) ? v : null;
    }
}

/// <summary>
/// .NET Framework no tiene AcceptTcpClientAsync con token: al cancelarlo se para el listener, y la
/// espera pendiente termina con la excepción que AcceptLoop ya trata como fin.
/// </summary>
internal static class TcpListenerCancelacion
{
    public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken token)
    {
        using (token.Register(listener.Stop))
            return await listener.AcceptTcpClientAsync();
    }
}
