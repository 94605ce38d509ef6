using System;
using SQLite;

namespace Integrator.Storage
{
    /// <summary>
    /// The columns of every table that queues exchange data: OneCExport, OneCImport, ShtrihMExport.
    /// </summary>
    public abstract class ExchangeRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public Guid Guid { get; set; }

        public DateTime CreatedAt { get; set; }

        public string Data { get; set; }

        public bool IsSent { get; set; }

        public DateTime? SentAt { get; set; }
    }
}
