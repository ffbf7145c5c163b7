using System;

namespace DorbeMex;

/// <summary>Versión del Agente (la del ensamblado) y comparación con la publicada.</summary>
public static class AppVersion
{
    public static string Current { get; } = typeof(AppVersion).Assembly.GetName().Version!.ToString(3);

    /// <summary>Solo es más nueva una versión que se puede leer y que es mayor que la instalada.</summary>
    public static bool IsNewerThanCurrent(string version)
        => Version.TryParse(version, out var publicada) && publicada > Version.Parse(Current);
}
