/*
 * Exercises start-up steps against the real user environment. It covers the autostart value under
 * the current user's Run registry key, the one-time move of the old folder, log flushing, and a
 * full first start of the built agent as a separate process. Real folders and registry values are
 * used and cleaned up in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace DorbeMex.Tests;

public class ArranqueTests
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [Fact]
    public void Autostart_is_registered_and_counts_as_gone_when_its_exe_is_gone()
    {
        // Creates the Run key if it is missing, so the OpenSubKey calls below do not return null.
        Registry.CurrentUser.CreateSubKey(RunKey)!.Dispose();
        // The exe only has to exist; once it is deleted, IsEnabled must report false.
        string exe = Path.Combine(Path.GetTempPath(), Ayuda.Nuevo() + ".exe");
        File.WriteAllText(exe, "");

        Startup.SetEnabled(true, exe);
        Assert.True(Startup.IsEnabled());
        // The registered command is the quoted path followed by --tray.
        using (var key = Registry.CurrentUser.OpenSubKey(RunKey)!)
            Assert.Equal($"\"{exe}\" --tray", key.GetValue("ControlGesPrintAgent"));

        File.Delete(exe);
        Assert.False(Startup.IsEnabled());

        Startup.SetEnabled(false);
        using (var key = Registry.CurrentUser.OpenSubKey(RunKey)!)
            Assert.Null(key.GetValue("ControlGesPrintAgent"));
    }

    [Fact]
    public void Data_in_the_old_folder_moves_once_to_the_data_folder()
    {
        string antigua = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ControlGes", "PrintAgent");
        string config = Path.Combine(AppConfig.DataDir, "config.json");
        // Deleting config.json in the data folder is the condition that lets Mudanza run.
        File.Delete(config);
        Directory.CreateDirectory(Path.Combine(antigua, "pending"));
        File.WriteAllText(Path.Combine(antigua, "config.json"), "{\"Port\":9199}");
        File.WriteAllText(Path.Combine(antigua, "pending", "viejo.json"), "{}");
        try
        {
            Mudanza.Ejecutar();

            Assert.False(Directory.Exists(antigua));
            // Reading port 9199 back shows that the old config.json arrived.
            Assert.Equal(9199, AppConfig.Load().Port);
            Assert.True(File.Exists(Path.Combine(PrintQueue.PendingDir, "viejo.json")));
        }
        finally
        {
            File.Delete(config);
            File.Delete(Path.Combine(PrintQueue.PendingDir, "viejo.json"));
        }
    }

    [Fact]
    public void Log_lines_reach_the_log_file_on_flush()
    {
        string linea = "prueba de registro " + Ayuda.Nuevo();
        Logger.Log(linea);
        // Calls Flush directly instead of waiting for the two-second timer.
        Logger.Flush();
        Assert.Contains(linea, File.ReadAllText(Logger.LogPath));
    }

    /// <summary>
    /// The built agent, started as a user starts it (mono, a display, a home of its own): it
    /// installs itself into its data folder, relaunches from there, moves the old folder's
    /// config.json over and answers on the port that config names.
    /// </summary>
    [Fact]
    public void First_start_installs_the_agent_and_the_relaunched_copy_answers()
    {
        // A fresh HOME, with the XDG variables removed below, is expected to put the old folder
        // under HOME/.config and the data folder under HOME/.local/share.
        string casa = Path.Combine(Path.GetTempPath(), "agente-" + Ayuda.Nuevo());
        string antigua = Path.Combine(casa, ".config", "ControlGes", "PrintAgent");
        Directory.CreateDirectory(antigua);
        int puerto = Ayuda.PuertoLibre();
        // PortsToTry 1 keeps the agent on the chosen port, and autostart is switched off.
        File.WriteAllText(Path.Combine(antigua, "config.json"), $"{{\"Port\":{puerto},\"PortsToTry\":1,\"AutoStartWithWindows\":false}}");
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintAgent.exe");
        var inicio = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false };
        inicio.EnvironmentVariables["HOME"] = casa;
        inicio.EnvironmentVariables.Remove("XDG_DATA_HOME");
        inicio.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        string instalado = Path.Combine(casa, ".local", "share", "ControlGes", "PrintAgent", "PrintAgent.exe");
        try
        {
            // Waits at most 60 s for the launched process; the installed copy must exist by then.
            Process.Start(inicio)!.WaitForExit(60000);
            Assert.True(File.Exists(instalado));

            string? status = null;
            // Polls /status up to 60 times, 500 ms apart; a refused request surfaces from .Result
            // as AggregateException.
            for (int i = 0; i < 60 && status == null; i++)
            {
                try { status = Ayuda.Http.GetStringAsync($"http://127.0.0.1:{puerto}/status").Result; }
                catch (AggregateException) { Thread.Sleep(500); }
            }
            Assert.Contains($"\"port\":{puerto}", status);
            Assert.False(Directory.Exists(antigua));
        }
        finally
        {
            // The relaunched copy is a separate process, so it is killed by matching its installed
            // path.
            Process.Start("pkill", $"-f \"{instalado}\"")!.WaitForExit();
        }
    }
}
