/*
 * The methods that use the database each open their own connection through Open, which creates any
 * missing table, so they need no set-up call first. Invoices and Logs rows start with IsSynced 0
 * and get 1 only for the numbers or Ids the server sends back. Failures inside Try and
 * GenerateFiscalNumber become Exception rows in Logs, which PostLog later sends on.
 */
using IMS.Core;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Text;

namespace IMSProcessor
{
    /// <summary>
    /// Keeps the invoices, logs and settings of this POS in a SQLite file and sends them to the live server
    /// </summary>
    public class IMSService : IIMSService
    {
        /// <summary>
        /// One client serves every request. It has no BaseAddress, so each call prefixes
        /// GlobalVariables.LIVE_URL as it runs, and a URL loaded by LoadDatabaseMetaData applies
        /// from the next request.
        /// </summary>
        private static readonly HttpClient LiveClient = new HttpClient();

        public void Log(Logs log)
        {
            try
            {
                using (var connection = Open())
                    Execute(connection, "INSERT INTO Logs (Message, TypeId, IsSynced) VALUES (@p0, @p1, @p2)", log.Message, log.TypeId, log.IsSynced);
            }
            catch (Exception ex)
            {
                // Reporting this through Log again would fail the same way and recurse, since Try
                // and GenerateFiscalNumber report their own failures through Log.
                Console.Error.WriteLine(log.Message + " (not logged: " + ex.Message + ")");
            }
        }

        /// <summary>
        /// Stores the invoice and names it after its row in one transaction, so a failure before
        /// Commit leaves no row once the transaction is disposed. With POS_ID P1 and row Id 42, the
        /// number is P1, a dash, twelve yyMMddHHmmss digits of local time, a dash and 42. The Id
        /// keeps two invoices from the same second apart.
        /// </summary>
        public string GenerateFiscalNumber(Invoice invoice)
        {
            try
            {
                using (var connection = Open())
                using (var transaction = connection.BeginTransaction())
                {
                    Execute(connection, "INSERT INTO Invoices (USIN, Data, IsSynced) VALUES (@p0, @p1, 0)", invoice.USIN, JsonConvert.SerializeObject(invoice));
                    // last_insert_rowid belongs to this connection, which is private to the call,
                    // so it gives the row just inserted.
                    long id = Read(connection, "SELECT last_insert_rowid()", r => r.GetInt64(0))[0];
                    string invoiceNumber = string.Format("{0}-{1:yyMMddHHmmss}-{2}", GlobalVariables.POS_ID, DateTime.Now, id);
                    Execute(connection, "UPDATE Invoices SET InvoiceNumber = @p0 WHERE Id = @p1", invoiceNumber, id);
                    transaction.Commit();
                    return invoiceNumber;
                }
            }
            catch (Exception ex)
            {
                Log(new Logs() { Message = GlobalVariables.DATE + "GenerateFiscalNumber(Invoice invoice): " + ex.Message, TypeId = (int)GlobalEnums.EventLogType.Exception, IsSynced = false });
                // The caller's only sign of failure is an empty string; the reason goes to Log.
                return string.Empty;
            }
        }

        /// <summary>
        /// Settings rows override the App.config values for five names; other names are ignored.
        /// Timer values pass through Minutes, so ('TIME_LOG', '3') sets 3, while ('TIME_RECORD',
        /// '0') keeps the current value.
        /// </summary>
        public void LoadDatabaseMetaData()
        {
            Try("LoadDatabaseMetaData()", () =>
            {
                using (var connection = Open())
                    foreach (var setting in Read(connection, "SELECT Name, Value FROM Settings", r => new KeyValuePair<string, string>(r.GetString(0), r.GetString(1))))
                    {
                        switch (setting.Key)
                        {
                            case "POS_ID": GlobalVariables.POS_ID = setting.Value; break;
                            case "LIVE_URL": GlobalVariables.LIVE_URL = setting.Value; break;
                            case "TIME_RECORD": GlobalVariables.TIME_RECORD = GlobalVariables.Minutes(setting.Value, GlobalVariables.TIME_RECORD); break;
                            case "TIME_LOG": GlobalVariables.TIME_LOG = GlobalVariables.Minutes(setting.Value, GlobalVariables.TIME_LOG); break;
                            case "TIME_HEARTBEAT": GlobalVariables.TIME_HEARTBEAT = GlobalVariables.Minutes(setting.Value, GlobalVariables.TIME_HEARTBEAT); break;
                        }
                    }
            });
        }

        /// <summary>
        /// Copies the database file with a timestamp to the second before its extension, so IMS.db
        /// becomes IMS_yyyyMMddHHmmss.db. A second backup within the same second finds the name
        /// taken, so File.Copy throws and Try logs it.
        /// </summary>
        public void BackupFile()
        {
            Try("BackupFile()", () =>
            {
                string database = FullPath(GlobalVariables.DB_PATH), folder = FullPath(GlobalVariables.BACKUP_PATH);
                Directory.CreateDirectory(folder);
                File.Copy(database, Path.Combine(folder, Path.GetFileNameWithoutExtension(database) + DateTime.Now.ToString("_yyyyMMddHHmmss") + Path.GetExtension(database)));
            });
        }

        /// <summary>
        /// Sends all unsent numbered invoices in one array and marks as synced only the numbers the
        /// server returns. Any it leaves out, or all of them after a failed request, go again next
        /// time. Data read without a type becomes a JSON object, so Invoice is sent as nested JSON,
        /// not as a string.
        /// </summary>
        public void PostBulkInvoices()
        {
            Try("PostBulkInvoices()", () =>
            {
                using (var connection = Open())
                {
                    var invoices = Read(connection, "SELECT InvoiceNumber, Data FROM Invoices WHERE IsSynced = 0 AND InvoiceNumber IS NOT NULL", r => new { PosId = GlobalVariables.POS_ID, InvoiceNumber = r.GetString(0), Invoice = JsonConvert.DeserializeObject(r.GetString(1)) });
                    if (invoices.Count > 0)
                        foreach (var invoiceNumber in Post<List<string>>("api/Invoices", Json(invoices)))
                            Execute(connection, "UPDATE Invoices SET IsSynced = 1 WHERE InvoiceNumber = @p0", invoiceNumber);
                }
            });
        }

        /// <summary>
        /// Works like PostBulkInvoices, with rows keyed by Id: only the Ids the server returns are
        /// marked synced.
        /// </summary>
        public void PostLog()
        {
            Try("PostLog()", () =>
            {
                using (var connection = Open())
                {
                    var logs = Read(connection, "SELECT Id, Message, TypeId FROM Logs WHERE IsSynced = 0", r => new { PosId = GlobalVariables.POS_ID, Id = r.GetInt64(0), Message = r.GetString(1), TypeId = r.GetInt32(2) });
                    if (logs.Count > 0)
                        foreach (var id in Post<List<long>>("api/Logs", Json(logs)))
                            Execute(connection, "UPDATE Logs SET IsSynced = 1 WHERE Id = @p0", id);
                }
            });
        }

        /// <summary>
        /// The answer is read and dropped. Only a failed request matters: EnsureSuccessStatusCode
        /// throws and Try logs it.
        /// </summary>
        public void PostHeartbeat()
        {
            Try("PostHeartbeat()", () => Post<string>("api/Heartbeat", Json(new { PosId = GlobalVariables.POS_ID, Time = DateTime.Now, Version = GlobalVariables.VERSION })));
        }

        public void CheckForUpdate()
        {
            Try("CheckForUpdate()", () =>
            {
                string newest = JsonConvert.DeserializeObject<string>(LiveClient.GetStringAsync(GlobalVariables.LIVE_URL + "api/Version").Result);
                if (new Version(newest) > new Version(GlobalVariables.VERSION))
                    Log(new Logs() { Message = GlobalVariables.DATE + "A newer version is available: " + newest, TypeId = (int)GlobalEnums.EventLogType.Info, IsSynced = false });
            });
        }

        /// <summary>
        /// Sends each backup once: a sent one moves to the Uploaded folder beside it
        /// </summary>
        public void UploadBackupDbDataToServer()
        {
            Try("UploadBackupDbDataToServer()", () =>
            {
                string folder = FullPath(GlobalVariables.BACKUP_PATH);
                if (!Directory.Exists(folder))
                    return;
                Directory.CreateDirectory(Path.Combine(folder, "Uploaded"));
                // GetFiles lists only files directly in the folder, so nothing inside Uploaded is
                // sent again. A failed Post ends the loop, leaving that file and the rest for the
                // next call. A name already in Uploaded makes File.Move throw, so the file is sent
                // again.
                foreach (var file in Directory.GetFiles(folder))
                {
                    string name = Path.GetFileName(file);
                    Post<string>("api/Backup?posId=" + Uri.EscapeDataString(GlobalVariables.POS_ID) + "&name=" + Uri.EscapeDataString(name), new ByteArrayContent(File.ReadAllBytes(file)));
                    File.Move(file, Path.Combine(folder, "Uploaded", name));
                }
            });
        }

        private void Try(string method, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Prefers the inner message because the .Result calls wrap failures in an
                // AggregateException, whose own message says little.
                Log(new Logs() { Message = GlobalVariables.DATE + method + ": " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message), TypeId = (int)GlobalEnums.EventLogType.Exception, IsSynced = false });
            }
        }

        /// <summary>
        /// Resolves against the application's base directory, not the current one; Path.Combine
        /// returns an absolute path unchanged.
        /// </summary>
        private static string FullPath(string path)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }

        /// <summary>
        /// The caller owns the returned connection and disposes it. IF NOT EXISTS makes creating
        /// the tables on every open harmless.
        /// </summary>
        private static SqliteConnection Open()
        {
            var connection = new SqliteConnection("Data Source=" + FullPath(GlobalVariables.DB_PATH));
            connection.Open();
            Execute(connection, "CREATE TABLE IF NOT EXISTS Invoices (Id INTEGER PRIMARY KEY, USIN TEXT, InvoiceNumber TEXT, Data TEXT, IsSynced INTEGER);" +
                "CREATE TABLE IF NOT EXISTS Logs (Id INTEGER PRIMARY KEY, Message TEXT, TypeId INTEGER, IsSynced INTEGER);" +
                "CREATE TABLE IF NOT EXISTS Settings (Name TEXT PRIMARY KEY, Value TEXT)");
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, object[] values)
        {
            var command = new SqliteCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }

        private static void Execute(SqliteConnection connection, string sql, params object[] values)
        {
            using (var command = Command(connection, sql, values))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// map must copy values out, since the record moves on to the next row. Collecting the rows
        /// into a list closes the reader before the caller runs other commands on the connection.
        /// </summary>
        private static List<T> Read<T>(SqliteConnection connection, string sql, Func<IDataRecord, T> map)
        {
            var rows = new List<T>();
            using (var command = Command(connection, sql, new object[0]))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    rows.Add(map(reader));
            return rows;
        }

        private static HttpContent Json(object value)
        {
            return new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Blocks until the reply arrives. A status outside 2xx throws HttpRequestException;
        /// otherwise the body is parsed as JSON into T.
        /// </summary>
        private static T Post<T>(string path, HttpContent content)
        {
            var response = LiveClient.PostAsync(GlobalVariables.LIVE_URL + path, content).Result;
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().Result);
        }
    }
}
