/*
 * Starts the Windows Forms application, loading the configured settings before the SolviLix form
 * is created and then running that form on this STA thread until it closes.
 */
using System;
using System.Configuration;
using System.Windows.Forms;

namespace SolviLix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            ReadSettings();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SolviLix());
        }

        // Reads the appSettings of App.config into SyncSettings.
        internal static void ReadSettings()
        {
            // A missing key yields null, which string.Format in Lib.Connect turns into an empty
            // value.
            SyncSettings.gServerName = ConfigurationManager.AppSettings["ServerName"];
            SyncSettings.gDBaseName = ConfigurationManager.AppSettings["DBaseName"];
            SyncSettings.gServerUserID = ConfigurationManager.AppSettings["ServerUserID"];
            SyncSettings.gServerUserPWD = ConfigurationManager.AppSettings["ServerUserPWD"];
            SyncSettings.gSyncDBName = ConfigurationManager.AppSettings["SyncDBName"];
        }
    }
}
