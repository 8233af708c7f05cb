using System;
using System.Configuration;

namespace IMS.Core
{
    /// <summary>
    /// Settings of the component: App.config's appSettings, replaced by the rows of the database's Settings table (IMSService.LoadDatabaseMetaData)
    /// </summary>
    public static class GlobalVariables
    {
        public static string DATE
        {
            get { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " : "; }
        }

        public static string VERSION = typeof(GlobalVariables).Assembly.GetName().Version.ToString();
        public static string LOCAL_URL = ConfigurationManager.AppSettings["LOCAL_URL"];
        public static string LIVE_URL = ConfigurationManager.AppSettings["LIVE_URL"];
        public static string POS_ID = ConfigurationManager.AppSettings["POS_ID"];
        public static string DB_PATH = ConfigurationManager.AppSettings["DB_PATH"] ?? "IMS.db";
        public static string BACKUP_PATH = ConfigurationManager.AppSettings["BACKUP_PATH"] ?? "Backup";
        public static int TIME_RECORD = Minutes(ConfigurationManager.AppSettings["TIME_RECORD"], 5);
        public static int TIME_LOG = Minutes(ConfigurationManager.AppSettings["TIME_LOG"], 10);
        public static int TIME_HEARTBEAT = Minutes(ConfigurationManager.AppSettings["TIME_HEARTBEAT"], 15);

        /// <summary>
        /// Timer minutes are never 0: a value that is not a positive number keeps the current one
        /// </summary>
        public static int Minutes(string value, int current)
        {
            int minutes;
            return int.TryParse(value, out minutes) && minutes > 0 ? minutes : current;
        }
    }
}
