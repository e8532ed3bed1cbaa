/*
 * Starts the updater: an optional first argument replaces the InstallationFolder setting, then
 * MainForm runs with the saved FirstRun flag.
 */
using System;
using System.Windows.Forms;

namespace CyteRa
{
    static class Program
    {
        /// <summary>
        /// Punto de entrada principal para la aplicación.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Only args[0] is read. It is assigned before MainForm is built, so the form sees the
            // new folder.
            if (args.Length > 0)
                Properties.Settings.Default.InstallationFolder = args[0];

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(Properties.Settings.Default.FirstRun));
        }
    }
}
