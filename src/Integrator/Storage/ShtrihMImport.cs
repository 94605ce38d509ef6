/*
 * Table row for one transaction, keyed by the server's Id rather than an autoincrement, with
 * DeviceNumber indexed.
 */
using System;
using SQLite;

namespace Integrator.Storage
{
    /// <summary>
    /// One register transaction as the server gives it; Id is the server's.
    /// </summary>
    public class ShtrihMImport
    {
        /// <summary>
        /// Without AutoIncrement, the Id must be set before inserting, and a plain insert of an Id
        /// already stored violates the key.
        /// </summary>
        [PrimaryKey]
        public long Id { get; set; }

        [Indexed]
        public string DeviceNumber { get; set; }

        public long TransactionId { get; set; }

        public DateTime DateTime { get; set; }

        public int Type { get; set; }

        public int PosNumber { get; set; }

        public long ShiftNumber { get; set; }

        public long DocumentNumber { get; set; }

        public int CashierCode { get; set; }

        public string Field8 { get; set; }

        public int Field9 { get; set; }

        public decimal Field10 { get; set; }

        public decimal Field11 { get; set; }

        public decimal Field12 { get; set; }
    }
}
