/*
 * Runs IMSService's methods against the LiveServer program. Each test checks what arrived through
 * files under Setup.Live, and what the tables hold through Setup.Query. Two tests repeat a call to
 * show that rows or files already sent are not sent again. The last test serves IMS.Startup
 * through OwinHost.
 */
using IMS.Core;
using IMSProcessor;
using System.IO;
using System.Linq;
using Xunit;

namespace IMS.Tests
{
    /// <summary>
    /// What the timers and the start call, against the live server stand-in
    /// </summary>
    public class LiveServerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own IMSService, while
        /// GlobalVariables and the database file are shared.
        /// </summary>
        readonly IMSService _Service = new IMSService();

        public LiveServerTests()
        {
            Setup.Query("SELECT 1");
        }

        [Fact]
        public void PostBulkInvoicesSendsEachInvoiceOnce()
        {
            // GenerateFiscalNumber does not validate, so an invoice with no items is still stored
            // and numbered.
            string number = _Service.GenerateFiscalNumber(new Invoice() { USIN = "L1", Items = new System.Collections.Generic.List<InvoiceItems>() });
            _Service.PostBulkInvoices();
            string sent = Path.Combine(Setup.Live, "Invoices", number + ".json");
            Assert.Contains("\"L1\"", File.ReadAllText(sent));
            Assert.Empty(Setup.Query("SELECT Id FROM Invoices WHERE IsSynced = 0"));

            // With the server's copy gone, a second send must not bring it back, because the row
            // is now marked synced.
            File.Delete(sent);
            _Service.PostBulkInvoices();
            Assert.False(File.Exists(sent));
        }

        [Fact]
        public void LogTickLoadsSettingsAndSendsLogsAndBackupsOnce()
        {
            // INSERT OR REPLACE survives reruns because Name is the key. The '0' checks that
            // Minutes keeps the earlier TIME_RECORD.
            Setup.Query("INSERT OR REPLACE INTO Settings VALUES ('TIME_LOG', '3'), ('TIME_RECORD', '0')");
            _Service.LoadDatabaseMetaData();
            Assert.Equal(3, GlobalVariables.TIME_LOG);
            Assert.NotEqual(0, GlobalVariables.TIME_RECORD);

            _Service.Log(new Logs() { Message = "log tick", TypeId = (int)GlobalEnums.EventLogType.Info, IsSynced = false });
            // The backup gives UploadBackupDbDataToServer at least one file to send.
            _Service.BackupFile();
            _Service.PostLog();
            _Service.UploadBackupDbDataToServer();
            Assert.Contains("log tick", File.ReadAllText(Path.Combine(Setup.Live, "Logs.txt")));
            Assert.Empty(Setup.Query("SELECT Id FROM Logs WHERE IsSynced = 0"));
            string[] backups = Directory.GetFiles(Path.Combine(Setup.Live, "Backups"));
            Assert.NotEmpty(backups);

            foreach (var backup in backups)
                File.Delete(backup);
            // Sent files now sit in Uploaded, which GetFiles does not search, so nothing arrives.
            _Service.UploadBackupDbDataToServer();
            Assert.Empty(Directory.GetFiles(Path.Combine(Setup.Live, "Backups")));
        }

        [Fact]
        public void HeartbeatTellsPosIdAndVersion()
        {
            _Service.PostHeartbeat();
            // Heartbeats.txt is appended to, so only its last line comes from this call.
            string heartbeat = File.ReadAllLines(Path.Combine(Setup.Live, "Heartbeats.txt")).Last();
            Assert.Contains("\"PosId\":\"" + GlobalVariables.POS_ID + "\"", heartbeat);
            Assert.Contains("\"Version\":\"" + GlobalVariables.VERSION + "\"", heartbeat);
        }

        [Fact]
        public void CheckForUpdateLogsOnlyANewerVersion()
        {
            File.WriteAllText(Path.Combine(Setup.Live, "Version.txt"), GlobalVariables.VERSION);
            _Service.CheckForUpdate();
            File.WriteAllText(Path.Combine(Setup.Live, "Version.txt"), "99.0");
            _Service.CheckForUpdate();
            // The last word of a matching message is the version, as in "A newer version is
            // available: 99.0".
            Assert.Equal(new[] { "99.0" }, Setup.Query("SELECT Message FROM Logs WHERE Message LIKE '%newer version%'").Select(x => x.Split(' ').Last()));
        }

        [Fact]
        public void OwinHostServesStartup()
        {
            OwinHost.Program.Start("http://127.0.0.1:18088/");
            Assert.Contains("\"Code\":\"100\"", Setup.Post("http://127.0.0.1:18088/api/IMSFiscal/GetInvoiceNumberByModel", Setup.Invoice("O1")));
        }
    }
}
