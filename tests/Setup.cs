/*
 * Test support that redirects the application's database, backup and live-URL settings into a
 * fresh temp folder, starts a server at that URL, and offers helpers to build invoice JSON, post
 * it and read query results. The static constructor runs once, before any member of Setup is first
 * used, and parallel tests are disabled so all tests share one database and server.
 */
using IMS.Core;
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IMS.Tests
{
    /// <summary>
    /// One database and one live server stand-in for the whole run, in a folder of its own
    /// </summary>
    public static class Setup
    {
        /// <summary>
        /// The GUID in "N" form gives each run its own folder.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "IMS.Tests." + Guid.NewGuid().ToString("N"));
        public static readonly string Live = Path.Combine(Folder, "Live");
        public static readonly HttpClient Client = new HttpClient();

        static Setup()
        {
            GlobalVariables.DB_PATH = Path.Combine(Folder, "IMS.db");
            GlobalVariables.BACKUP_PATH = Path.Combine(Folder, "Backup");
            GlobalVariables.LIVE_URL = "http://127.0.0.1:18086/";
            LiveServer.Program.Start(GlobalVariables.LIVE_URL, Live);
        }

        public static string Invoice(string usin)
        {
            // usin is spliced in unescaped, so it must hold no quote or backslash.
            return "{\"USIN\":\"" + usin + "\",\"DateTime\":\"2026-12-13T10:00:00\",\"InvoiceType\":1,\"PaymentMode\":1,\"Items\":[{\"ItemCode\":\"I1\",\"ItemName\":\"Tea\",\"PCTCode\":\"12345678\",\"InvoiceType\":1}]}";
        }

        public static string Post(string url, string json)
        {
            // Blocks on the request and returns the body whatever the status code.
            return Client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
        }

        public static List<string> Query(string sql)
        {
            var rows = new List<string>();
            using (var connection = new SqliteConnection("Data Source=" + GlobalVariables.DB_PATH))
            {
                connection.Open();
                using (var reader = new SqliteCommand(sql, connection).ExecuteReader())
                    while (reader.Read())
                        rows.Add(Convert.ToString(reader.GetValue(0)));
            }
            return rows;
        }
    }
}
