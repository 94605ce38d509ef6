using SQLite;

namespace Integrator.Storage
{
    /// <summary>
    /// How far the reports of one device have been written.
    /// </summary>
    public class ShtrihMCursor
    {
        [PrimaryKey]
        public string DeviceNumber { get; set; }

        public long LastTransactionId { get; set; }

        public int LastReportId { get; set; }
    }
}
