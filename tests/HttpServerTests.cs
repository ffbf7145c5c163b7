/*
 * Runs a real HttpServer and PrintQueue on a free loopback port and talks to it over HTTP. The
 * tests cover /print routing and duplicate suppression, /status content, CORS, error responses and
 * moving to the next port. Each test builds its own AppConfig in memory and stops the server in
 * finally. Printed bytes are read back from the per-printer files through Ayuda.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;
using static DorbeMex.Tests.Ayuda;

namespace DorbeMex.Tests;

public class HttpServerTests
{
    /// <summary>
    /// The assertion fails with LastStartError as its message if the server did not start.
    /// </summary>
    static (HttpServer Server, PrintQueue Queue) Arrancar(AppConfig config)
    {
        var queue = new PrintQueue(config);
        var server = new HttpServer(config, queue);
        server.Start();
        Assert.True(server.IsRunning, server.LastStartError);
        return (server, queue);
    }

    [Fact]
    public void Print_goes_to_the_doctype_printer_and_the_same_jobId_prints_once()
    {
        var config = new AppConfig { Port = PuertoLibre(), PortsToTry = 1, PrintersByDocType = { ["cocina"] = "Cocina" } };
        var (server, _) = Arrancar(config);
        try
        {
            long antes = Tamano("Cocina");
            // The same body is posted twice below, so the second request carries the same jobId.
            string peticion = $"{{\"doctype\":\"cocina\",\"data\":\"{Base64("1x Paella\n")}\",\"jobId\":\"{Nuevo()}\"}}";

            var (codigo, cuerpo, _) = Pedir(HttpMethod.Post, config.Port, "/print", peticion);
            Assert.Equal(200, codigo);
            Assert.Contains("\"status\":\"printed\"", cuerpo);
            // The ten bytes are the ASCII payload, read after the length recorded before printing.
            Assert.Equal("1x Paella\n", Encoding.ASCII.GetString(Recibido("Cocina", antes, 10)));

            (codigo, cuerpo, _) = Pedir(HttpMethod.Post, config.Port, "/print", peticion);
            Assert.Equal(200, codigo);
            Assert.Contains("\"status\":\"duplicate\"", cuerpo);
            // Waits a second so that a late second print would show in the file length.
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(antes + 10, Tamano("Cocina"));
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void Status_reports_printers_settings_and_port()
    {
        var config = new AppConfig { Port = PuertoLibre(), PortsToTry = 1, DefaultPrinter = "Ticket", CodePage = EscPosCodePage.Cp858 };
        var (server, _) = Arrancar(config);
        try
        {
            // Refreshes the printer cache synchronously so /status has printers to list.
            PrinterCache.RefreshNow();
            var (codigo, cuerpo, _) = Pedir(HttpMethod.Get, config.Port, "/status");
            Assert.Equal(200, codigo);
            var status = JsonDocument.Parse(cuerpo).RootElement;
            Assert.Equal(AppVersion.Current, status.GetProperty("version").GetString());
            Assert.Contains("Cocina", status.GetProperty("printers").EnumerateArray().Select(p => p.GetString()));
            Assert.Equal("Ticket", status.GetProperty("defaultPrinter").GetString());
            Assert.Equal(config.Port, status.GetProperty("port").GetInt32());
            // codePage is reported as the enum name.
            Assert.Equal("Cp858", status.GetProperty("codePage").GetString());
            Assert.Equal("Ticket", PrinterCache.GetDefaultPrinter());
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void Cors_answers_allowed_origins_only_and_unknown_routes_are_404()
    {
        var config = new AppConfig { Port = PuertoLibre(), PortsToTry = 1, AllowedOrigins = new List<string> { "tienda.example" } };
        var (server, _) = Arrancar(config);
        try
        {
            var (codigo, _, respuesta) = Pedir(HttpMethod.Options, config.Port, "/print", origen: "https://tienda.example");
            // An allowed preflight gets 204, with the origin echoed and the private-network header
            // set to true.
            Assert.Equal(204, codigo);
            Assert.Equal("https://tienda.example", respuesta.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("true", respuesta.Headers.GetValues("Access-Control-Allow-Private-Network").Single());

            (codigo, _, respuesta) = Pedir(HttpMethod.Options, config.Port, "/print", origen: "https://otra.example");
            // A preflight from another origin still gets 204, but without
            // Access-Control-Allow-Origin.
            Assert.Equal(204, codigo);
            Assert.False(respuesta.Headers.Contains("Access-Control-Allow-Origin"));

            (codigo, var cuerpo, _) = Pedir(HttpMethod.Post, config.Port, "/print", "{\"doctype\":\"cajon\"}", "https://otra.example");
            // A POST from an origin that is not allowed gets 403 with a message in the body.
            Assert.Equal(403, codigo);
            Assert.Contains("origen no permitido", cuerpo);

            // GET is not accepted on /print, so the answer is 404.
            Assert.Equal(404, Pedir(HttpMethod.Get, config.Port, "/print").Codigo);
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void Print_errors_come_back_as_json_500_and_the_drawer_opens_without_data()
    {
        // With RetryQueueEnabled false, a failed print answers failed instead of queued; DrawerPin
        // 5 and the cajon mapping to Ticket are checked at the end.
        var config = new AppConfig { Port = PuertoLibre(), PortsToTry = 1, RetryQueueEnabled = false, DrawerPin = 5, PrintersByDocType = { ["cajon"] = "Ticket" } };
        var (server, _) = Arrancar(config);
        try
        {
            // The error text for an unknown printer must contain 1801.
            var (codigo, cuerpo, _) = Pedir(HttpMethod.Post, config.Port, "/print", $"{{\"printer\":\"NoExiste\",\"data\":\"{Base64("x")}\"}}");
            Assert.Equal(500, codigo);
            Assert.Contains("\"status\":\"failed\"", cuerpo);
            Assert.Contains("1801", JsonDocument.Parse(cuerpo).RootElement.GetProperty("error").GetString());

            (codigo, cuerpo, _) = Pedir(HttpMethod.Post, config.Port, "/print", "{\"doctype\":\"ticket\"}");
            // A request with no data and a doctype other than cajon is answered with a 500 error.
            Assert.Equal(500, codigo);
            Assert.Contains("No se han recibido datos", JsonDocument.Parse(cuerpo).RootElement.GetProperty("error").GetString());

            (codigo, cuerpo, _) = Pedir(HttpMethod.Post, config.Port, "/print", "{\"data\":\"no es base64!\"}");
            Assert.Equal(500, codigo);
            Assert.Contains("Base64", cuerpo);

            long antes = Tamano("Ticket");
            // The cajon doctype with no data still prints: the pin-5 pulse reaches Ticket.
            Assert.Equal(200, Pedir(HttpMethod.Post, config.Port, "/print", "{\"doctype\":\"cajon\"}").Codigo);
            Assert.Equal(new byte[] { 0x1B, (byte)'p', 1, 25, 250 }, Recibido("Ticket", antes, 5));
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void A_busy_port_moves_the_agent_to_the_next_one()
    {
        // Holding this loopback port makes the agent's preferred port busy.
        var ocupado = new TcpListener(IPAddress.Loopback, 0);
        ocupado.Start();
        int puerto = ((IPEndPoint)ocupado.LocalEndpoint).Port;
        var config = new AppConfig { Port = puerto, PortsToTry = 2 };
        var server = new HttpServer(config, new PrintQueue(config));
        (int, int)? aviso = null;
        // The handler receives the preferred port and the port actually used.
        server.OnPortFallback += (preferido, real) => aviso = (preferido, real);
        try
        {
            server.Start();
            Assert.Equal(puerto + 1, server.ActualPort);
            Assert.Equal((puerto, puerto + 1), aviso);
            Assert.Equal(200, Pedir(HttpMethod.Get, puerto + 1, "/status").Codigo);

            server.Stop();
            // With one port to try and that port busy, Start does not throw; IsRunning is false
            // and the error names the range puerto-puerto.
            var lleno = new HttpServer(new AppConfig { Port = puerto, PortsToTry = 1 }, new PrintQueue(config));
            lleno.Start();
            Assert.False(lleno.IsRunning);
            Assert.Contains($"{puerto}-{puerto}", lleno.LastStartError);
        }
        finally
        {
            server.Stop();
            ocupado.Stop();
        }
    }
}
