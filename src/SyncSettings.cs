/*
 * Process-wide mutable settings in public static fields: database server details, one connection,
 * a log folder and last response values.
 */
using System;

namespace SolviLix
{
    public static class SyncSettings
    {
        public static int gInterval = 1;
        public static string mConnString = "";
        /// <summary>
        /// Resolves to an ErrLog subfolder of the application base directory, joined with a
        /// backslash.
        /// </summary>
        public static string mDir = System.AppDomain.CurrentDomain.BaseDirectory.Trim() + "\\ErrLog";
        public static string mStrResponse = "";
        public static int mStatusCode = 400;
        public static string gServerName = "";
        public static string gDBaseName = "";
        public static string gServerUserID = "";
        public static string gServerUserPWD = "";
        /// <summary>
        /// One shared connection, created with no connection string.
        /// </summary>
        public static System.Data.SqlClient.SqlConnection Connection = new System.Data.SqlClient.SqlConnection();
        public static string gSyncDBName = "";
    }
}
