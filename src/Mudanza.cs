/*
 * Moves the agent's data from the old per-user roaming folder into AppConfig.DataDir. It acts only
 * while the old folder exists and the data folder has no config.json yet. Files keep their
 * relative paths, and files already at the destination are left as they are. The old folder is
 * then deleted with everything still in it, and any exception is logged and ends the move where it
 * stopped.
 */
using System;
using System.IO;

namespace DorbeMex;

/// <summary>
/// Las versiones anteriores guardaban sus datos en %APPDATA%\ControlGes\PrintAgent. Se mueven una
/// sola vez a la carpeta actual, mientras esta aún no tenga config.json.
/// </summary>
public static class Mudanza
{
    public static void Ejecutar()
    {
        try
        {
            string antigua = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Marca.Nombre, "PrintAgent");
            if (!Directory.Exists(antigua) || File.Exists(Path.Combine(AppConfig.DataDir, "config.json")))
                return;

            foreach (var origen in Directory.GetFiles(antigua, "*", SearchOption.AllDirectories))
            {
                // Substring drops the old folder path and its separator, so a file at
                // <old>\pending\a.json lands at DataDir\pending\a.json.
                string destino = Path.Combine(AppConfig.DataDir, origen.Substring(antigua.Length + 1));
                if (File.Exists(destino))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                File.Move(origen, destino);
                Logger.Log($"Movido de la carpeta antigua: {destino}");
            }

            Directory.Delete(antigua, recursive: true);
            Logger.Log("Datos de la carpeta antigua trasladados a " + AppConfig.DataDir);
        }
        catch (Exception ex)
        {
            Logger.Log("No se pudieron trasladar los datos de la carpeta antigua: " + ex.Message);
        }
    }
}
