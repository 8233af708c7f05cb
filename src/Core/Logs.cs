/*
 * One row of the Logs table, as IMSService.Log inserts it.
 */
namespace IMS.Core
{
    public class Logs
    {
        public string Message { get; set; }
        public int TypeId { get; set; }
        public bool IsSynced { get; set; }
    }
}
