using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DorbeMex;

/// <summary>
/// La primera vez el Agente se copia (con sus .dll y su .exe.config) a su carpeta de datos y se
/// relanza desde ahí, para que el arranque automático no dependa de dónde se descargó.
/// </summary>
public static class Instalador
{
    public static bool YaEstaEnSuSitio()
        => string.Equals(Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath)),
                         Path.GetFullPath(AppConfig.DataDir), StringComparison.OrdinalIgnoreCase);

    public static bool InstalarYRelanzar()
    {
        try
        {
            string exe = Path.GetFullPath(Application.ExecutablePath);
            string nombre = Path.GetFileName(exe);
            Directory.CreateDirectory(AppConfig.DataDir);

            foreach (var archivo in Directory.GetFiles(Path.GetDirectoryName(exe)!))
            {
                string n = Path.GetFileName(archivo);
                if (n == nombre || n == nombre + ".config" || n.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    File.Copy(archivo, Path.Combine(AppConfig.DataDir, n), overwrite: true);
            }

            string destino = Path.Combine(AppConfig.DataDir, nombre);
            string argumentos = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\""));
            Process.Start(new ProcessStartInfo(destino, argumentos) { UseShellExecute = false });
            Logger.Log($"Agente instalado en {AppConfig.DataDir}; se relanza desde ahí.");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Log("No se pudo instalar el Agente en su carpeta; sigue desde donde está: " + ex.Message);
            return false;
        }
    }
}
