/*
 * Test helpers for reading what a named printer received, sending HTTP requests to the agent,
 * encoding payloads and picking free ports. Each printer's output is the file <name>.bin in
 * IMPRESORAS_DIR or a fixed temp folder. Tests record its length before acting and read only what
 * comes after it. Parallel test runs are disabled for the assembly, so tests never overlap on
 * these files, the data folder or the shared HttpClient.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorbeMex.Tests;

/// <summary>Printers of stubs/impresoras.sh and a plain HTTP client for the agent.</summary>
static class Ayuda
{
    static readonly string Carpeta = Environment.GetEnvironmentVariable("IMPRESORAS_DIR") ?? "/tmp/printagent-impresoras";
    public static readonly HttpClient Http = new();

    public static long Tamano(string impresora) => new FileInfo(Path.Combine(Carpeta, impresora + ".bin")).Length;

    /// <summary>The bytes the printer received after <paramref name="desde"/>, once they have all arrived.</summary>
    public static byte[] Recibido(string impresora, long desde, int cuantos)
    {
        var archivo = Path.Combine(Carpeta, impresora + ".bin");
        // Waits up to 100 × 100 ms for the file to reach desde + cuantos bytes, then returns
        // everything after desde, even if fewer bytes arrived.
        for (int i = 0; i < 100 && new FileInfo(archivo).Length < desde + cuantos; i++)
            Thread.Sleep(100);
        return File.ReadAllBytes(archivo).Skip((int)desde).ToArray();
    }

    public static (int Codigo, string Cuerpo, HttpResponseMessage Respuesta) Pedir(
        HttpMethod metodo, int puerto, string ruta, string? cuerpo = null, string? origen = null)
    {
        var peticion = new HttpRequestMessage(metodo, $"http://127.0.0.1:{puerto}{ruta}");
        if (cuerpo != null) peticion.Content = new StringContent(cuerpo, Encoding.UTF8, "application/json");
        if (origen != null) peticion.Headers.Add("Origin", origen);
        // Blocks on .Result; a non-success status is returned as a code, not thrown.
        var respuesta = Http.SendAsync(peticion).Result;
        return ((int)respuesta.StatusCode, respuesta.Content.ReadAsStringAsync().Result, respuesta);
    }

    public static string Base64(string texto) => Convert.ToBase64String(Encoding.ASCII.GetBytes(texto));

    /// <summary>A port nothing uses now (fixed ports can still be in TIME_WAIT from a run before).</summary>
    public static int PuertoLibre()
    {
        // Port 0 makes the system choose a free port, which is released again before returning.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int puerto = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return puerto;
    }

    public static string Nuevo() => Guid.NewGuid().ToString("N");
}
