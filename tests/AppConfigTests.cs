/*
 * Checks AppConfig: saving and loading config.json in the real data folder, choosing
 * AllowedOrigins from the file's keys, printer choice by document type, and CORS origin matching.
 * Every test that writes config.json deletes it afterwards.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DorbeMex.Tests;

public class AppConfigTests
{
    static readonly string Archivo = Path.Combine(AppConfig.DataDir, "config.json");

    /// <summary>
    /// Writes the JSON as config.json, loads it, and deletes the file even if Load throws.
    /// </summary>
    static AppConfig Cargar(string json)
    {
        Directory.CreateDirectory(AppConfig.DataDir);
        File.WriteAllText(Archivo, json);
        try { return AppConfig.Load(); }
        finally { File.Delete(Archivo); }
    }

    [Fact]
    public void Saved_settings_are_read_back()
    {
        var config = new AppConfig { Port = 9200, CodePage = EscPosCodePage.Cp437, MaxRetries = 3, PrintersByDocType = { ["barra"] = "Cocina" } };
        config.AllowedOrigins = new List<string> { "https://tienda.example" };
        config.Save();
        try
        {
            var leida = AppConfig.Load();
            Assert.Equal(9200, leida.Port);
            Assert.Equal(EscPosCodePage.Cp437, leida.CodePage);
            Assert.Equal(3, leida.MaxRetries);
            Assert.Equal("Cocina", leida.PrintersByDocType["barra"]);
            Assert.Equal(new[] { "https://tienda.example" }, leida.AllowedOrigins);
        }
        finally { File.Delete(Archivo); }
    }

    [Fact]
    public void Origins_come_from_the_list_else_the_legacy_origin_else_star()
    {
        // Only the legacy key gives a list holding it, the list wins when both keys are present,
        // and neither key gives "*".
        Assert.Equal(new[] { "https://vieja.example" }, Cargar("{\"AllowedOrigin\":\"https://vieja.example\"}").AllowedOrigins);
        Assert.Equal(new[] { "https://nueva.example" },
            Cargar("{\"AllowedOrigin\":\"https://vieja.example\",\"AllowedOrigins\":[\"https://nueva.example\"]}").AllowedOrigins);
        Assert.Equal(new[] { "*" }, Cargar("{\"Port\":9100}").AllowedOrigins);
        // Invalid JSON makes Load return the defaults instead of throwing.
        var rota = Cargar("{ esto no es json");
        Assert.Equal(9100, rota.Port);
        Assert.Equal(new[] { "*" }, rota.AllowedOrigins);
    }

    [Fact]
    public void PrinterFor_prefers_the_doctype_printer_then_the_default()
    {
        var config = new AppConfig { PrintersByDocType = { ["cocina"] = "Cocina" } };
        // With no default printer, a doctype that has no entry gives null.
        Assert.Null(config.PrinterFor("cocina2"));
        config.DefaultPrinter = "Ticket";
        Assert.Equal("Cocina", config.PrinterFor("cocina"));
        Assert.Equal("Ticket", config.PrinterFor("factura"));
    }

    [Fact]
    public void Cors_origins_are_compared_normalized_and_star_allows_all()
    {
        var config = new AppConfig { AllowedOrigins = new List<string> { " Tienda.example/ ", "http://local.example" } };
        Assert.Equal("https://tienda.EXAMPLE", config.ResolveCorsOrigin("https://tienda.EXAMPLE"));
        Assert.Equal("http://local.example", config.ResolveCorsOrigin("http://local.example"));
        // Fails because the entry without a scheme was given https, not http.
        Assert.Null(config.ResolveCorsOrigin("http://tienda.example"));
        Assert.Null(config.ResolveCorsOrigin("https://otra.example"));
        Assert.Null(config.ResolveCorsOrigin(null));

        config.AllowedOrigins = new List<string> { "*" };
        Assert.Equal("*", config.ResolveCorsOrigin("https://otra.example"));
        Assert.Equal("*", AppConfig.NormalizeOrigin(" * "));
    }
}
