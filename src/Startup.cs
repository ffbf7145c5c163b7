/*
 * Turns launch at Windows sign-in on or off by writing or removing a value under the current
 * user's Run key. It also reports whether that value points at an executable that still exists.
 * IsEnabled parses the stored command line with ExtractExecutablePath, so TrayContext can register
 * again when the target has moved.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows.Forms;

namespace DorbeMex;

/// <summary>
/// Arranque automático del Agente al entrar en Windows, mediante la clave Run del
/// usuario actual (HKCU). Si se desmarca la casilla, se borra.
/// </summary>
public static class Startup
{
    private const string RunKey    = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ControlGesPrintAgent";

    public static void SetEnabled(bool enabled, string? exePathOverride = null)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // A missing Run key makes this a silent no-op. Registry errors are only logged and
            // never reach the caller.
            if (key is null)
                return;

            if (enabled)
            {
                // The path is quoted so a folder with spaces survives, and --tray is appended. An
                // explicit override wins over the running process path.
                string exe = exePathOverride ?? Environment.ProcessPath ?? Application.ExecutablePath;
                key.SetValue(ValueName, $"\"{exe}\" --tray");
            }
            else if (key.GetValue(ValueName) is not null)
            {
                // DeleteValue throws when the value is absent, hence the check before it.
                key.DeleteValue(ValueName);
            }
        }
        catch (Exception ex)
        {
            Logger.Log("No se pudo actualizar el arranque automático: " + ex.Message);
        }
    }

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
            string? value = key?.GetValue(ValueName) as string;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string? path = ExtractExecutablePath(value);
            if (string.IsNullOrWhiteSpace(path))
                return false;

            // A stale path counts as disabled, so the caller writes the current location again.
            if (!File.Exists(path))
            {
                Logger.Log($"El arranque automático apuntaba a \"{path}\", que ya no existe. Se volverá a registrar.");
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// La línea también puede traer argumentos tras la ruta; aquí solo se quiere la ruta.
    /// </summary>
    private static string? ExtractExecutablePath(string value)
    {
        // Example: "C:\Apps\agent.exe" --tray yields C:\Apps\agent.exe from between the quotes. An
        // unquoted value is cut at its first space.
        value = value.Trim();

        if (value.StartsWith('"'))
        {
            int close = value.IndexOf('"', 1);
            if (close > 1)
            {
                return value.Substring(1, close - 1);
            }
        }

        int space = value.IndexOf(' ');

        return space > 0 ? value.Substring(0, space) : value;
    }
}
