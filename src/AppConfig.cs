using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorbeMex;

/// <summary>
/// Configuración del Agente, guardada en config.json dentro de su carpeta de datos
/// (%LOCALAPPDATA%\ControlGes\PrintAgent), junto a los trabajos pendientes y el registro.
/// </summary>
public class AppConfig
{
    /// <summary>Carpeta de datos del Agente; el instalador también deja aquí el ejecutable.</summary>
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Marca.Nombre, "PrintAgent");

    private static string ConfigPath => Path.Combine(DataDir, "config.json");

    public int Port { get; set; } = 9100;
    public int PortsToTry { get; set; } = 4;
    public string? DefaultPrinter { get; set; }
    public Dictionary<string, string> PrintersByDocType { get; set; } = new();
    public EscPosCodePage CodePage { get; set; } = EscPosCodePage.Cp850;
    public int DrawerPin { get; set; } = 2;
    public int ColumnWidth { get; set; } = 42;
    public bool RetryQueueEnabled { get; set; } = true;
    public int MaxRetries { get; set; } = 10;
    public bool AutoStartWithWindows { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;
    public string UpdateCheckUrl { get; set; } = "";

    /// <summary>El único origen que guardaban las versiones antiguas.</summary>
    [JsonPropertyName("AllowedOrigin")]
    public string? LegacyAllowedOrigin { get; set; }

    private List<string>? _allowedOrigins;

    /// <summary>Si el fichero no trae la lista, vale el origen antiguo, o "*" si tampoco lo hay.</summary>
    public List<string> AllowedOrigins
    {
        get => _allowedOrigins ??= new List<string> { string.IsNullOrWhiteSpace(LegacyAllowedOrigin) ? "*" : LegacyAllowedOrigin! };
        set => _allowedOrigins = value;
    }

    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
            Logger.Log("No hay config.json todavía: se usan los valores por defecto.");
        }
        catch (Exception ex)
        {
            Logger.Log("No se pudo leer config.json, se usan los valores por defecto: " + ex.Message);
        }
        return new AppConfig();
    }

    public void Save()
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        Logger.Log("Configuración guardada.");
    }

    /// <summary>La impresora asignada a ese tipo de documento, si no la por defecto, si no null.</summary>
    public string? PrinterFor(string doctype)
        => PrintersByDocType.TryGetValue(doctype, out var asignada) && !string.IsNullOrWhiteSpace(asignada)
            ? asignada
            : string.IsNullOrWhiteSpace(DefaultPrinter) ? null : DefaultPrinter;

    /// <summary>Valor de Access-Control-Allow-Origin para ese origen, o null si no está permitido.</summary>
    public string? ResolveCorsOrigin(string? origin)
    {
        if (AllowedOrigins.Contains("*"))
            return "*";
        if (string.IsNullOrWhiteSpace(origin))
            return null;

        var pedido = NormalizeOrigin(origin!);
        return AllowedOrigins.Any(o => string.Equals(NormalizeOrigin(o), pedido, StringComparison.OrdinalIgnoreCase))
            ? origin
            : null;
    }

    /// <summary>Sin espacios ni "/" final, y con https:// delante si no trae esquema.</summary>
    public static string NormalizeOrigin(string text)
    {
        var origen = text.Trim();
        if (origen == "*" || origen.Length == 0)
            return origen;
        origen = origen.TrimEnd('/');
        return origen.Contains("://") ? origen : "https://" + origen;
    }
}
