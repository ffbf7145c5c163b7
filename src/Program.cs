/*
 * Starts the tray agent: an install-and-relaunch step may end this process first, then a named
 * mutex keeps a single running instance, Mudanza.Ejecutar runs, global exception handlers log and
 * flush, and the TrayContext message loop runs until exit. Every exit path flushes the Logger so
 * buffered lines reach disk.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace DorbeMex
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // La primera vez el Agente se copia a su carpeta y se relanza desde ahí.
            if (!Instalador.YaEstaEnSuSitio() && !args.Contains("--sin-instalar") && Instalador.InstalarYRelanzar())
            {
                // Reached only when InstalarYRelanzar reported true. With --sin-instalar in args,
                // the install step is skipped and this instance keeps running.
                Logger.Flush();
                return;
            }

            // Una sola instancia (el acceso directo puede lanzarse varias veces).
            using var mutex = new System.Threading.Mutex(true, @"Global\DorbeMex_SingleInstance", out bool primera);

            // The using declaration holds the mutex until Main returns, so any later launch gets
            // primera false and stops here.
            if (!primera)
            {
                MessageBox.Show(Marca.Agente + " ya se está ejecutando.\n" +
                               "Búscalo junto al reloj, en los iconos ocultos de la bandeja " +
                               "del sistema.",
                               Marca.Agente, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Mudanza.Ejecutar();

            Application.ThreadException += (_, e) =>
            {
                Logger.Log("Error no controlado en la interfaz: " + e.Exception);
                Logger.Flush();
            };
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                Logger.Log("Error no controlado: " + e.ExceptionObject);
                Logger.Flush();
            };

            Logger.Log("--- Arrancando Agente " + AppVersion.Current + " ---");

            try
            {
                // TrayContext is constructed inside the try, so a failure in its constructor lands
                // in the catch below. UI-thread exceptions raised during Run go to the
                // ThreadException handler instead.
                Application.Run(new TrayContext());
            }
            catch (Exception ex)
            {
                Logger.Log("Error fatal: " + ex);
                MessageBox.Show("Error inesperado en el agente de impresión:\n" + ex.Message,
                               Marca.Agente, MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            finally
            {
                Logger.Flush();
            }
        }
    }
}
