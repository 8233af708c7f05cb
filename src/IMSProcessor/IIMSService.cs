/*
 * The operations IMSService offers: logging, numbering invoices, loading settings, backups and
 * sending stored data to the live server.
 */
using IMS.Core;

namespace IMSProcessor
{
    public interface IIMSService
    {
        void Log(Logs log);
        string GenerateFiscalNumber(Invoice invoice);
        void CheckForUpdate();
        void BackupFile();
        void PostBulkInvoices();
        void LoadDatabaseMetaData();
        void PostLog();
        void UploadBackupDbDataToServer();
        void PostHeartbeat();
    }
}
