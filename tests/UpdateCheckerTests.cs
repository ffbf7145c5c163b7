/*
 * Tests UpdateChecker against a one-shot HttpListener on loopback, and tests AppVersion's version
 * comparison directly. Comprobar serves a given JSON body once and runs CheckAsync against it. It
 * returns both the check's result and whatever the OnUpdateAvailable event carried, so each test
 * can check that the two agree.
 */
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DorbeMex.Tests;

public class UpdateCheckerTests
{
    /// <summary>Serves one answer on loopback to the update check and returns what it found.</summary>
    static UpdateInfo? Comprobar(string json, out UpdateInfo? avisada)
    {
        string url = $"http://127.0.0.1:{Ayuda.PuertoLibre()}/";
        var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        try
        {
            // Answers exactly one request in the background with the given body. The listener is
            // closed in the finally block once the check returns.
            _ = Task.Run(() =>
            {
                var ctx = http.GetContext();
                var bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            });
            var checker = new UpdateChecker(new AppConfig { UpdateCheckUrl = url + "version.json" });
            UpdateInfo? evento = null;
            checker.OnUpdateAvailable += info => evento = info;
            var info = checker.CheckAsync().Result;
            // The event's value is handed back through the out parameter after the check
            // completes.
            avisada = evento;
            return info;
        }
        finally { http.Close(); }
    }

    [Fact]
    public void A_newer_version_with_an_https_link_is_announced()
    {
        var info = Comprobar("{\"version\":\"9.1.0\",\"url\":\"https://descargas.example/agente\",\"notas\":\"Mejoras\"}", out var avisada);
        Assert.Equal("9.1.0", info?.Version);
        // Same checks that the event carried the very object CheckAsync returned, not just an
        // equal one.
        Assert.Same(info, avisada);
    }

    [Fact]
    public void Same_version_or_a_plain_http_link_is_not_announced()
    {
        // Two rejections: the current version is not newer, and a newer version with an http link
        // is refused. In both cases there is neither a result nor an event.
        Assert.Null(Comprobar($"{{\"version\":\"{AppVersion.Current}\",\"url\":\"https://descargas.example\"}}", out var avisada));
        Assert.Null(avisada);
        Assert.Null(Comprobar("{\"version\":\"9.1.0\",\"url\":\"http://descargas.example\"}", out avisada));
        Assert.Null(avisada);
    }

    [Fact]
    public void Only_a_parsable_higher_version_is_newer()
    {
        // These cases place the current version at 1.0.0 or just above it, below both 1.0.1 and
        // 1.1. A non-numeric string gives false rather than an exception.
        Assert.True(AppVersion.IsNewerThanCurrent("1.0.1"));
        Assert.True(AppVersion.IsNewerThanCurrent("1.1"));
        Assert.False(AppVersion.IsNewerThanCurrent("1.0.0"));
        Assert.False(AppVersion.IsNewerThanCurrent("0.9.9"));
        Assert.False(AppVersion.IsNewerThanCurrent("nueva"));
    }
}
