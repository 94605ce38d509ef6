/*
 * Serializes each export payload to JSON and stores it as a new row with a fresh GUID and the
 * current time, inside a transaction on the shared storage connection.
 */
using Integrator.Services.Exchange.OneC.Models.Export;
using Integrator.Utils;
using System;

namespace Integrator.Services.Exchange.OneC.OneCToDb
{
    public class ImportManager : IImportManager
    {
        private readonly Storage.Storage _storage;

        public ImportManager(Storage.Storage storage)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));

        }

        public void Import(ExportData data)
        {
            // Locking the shared storage object keeps concurrent imports from interleaving their
            // transactions on one connection.
            lock (_storage)
            {
                _storage.Db.BeginTransaction();

                try
                {
                    _storage.Db.Insert(new Storage.OneCExport
                    {
                        Guid = Guid.NewGuid(),
                        CreatedAt = SystemTime.Now(),
                        Data = JsonSerializer.JsonSerialize(data)
                    });

                    _storage.Db.Commit();
                }
                finally
                {
                    // If an exception leaves the transaction open, it is rolled back and the
                    // exception still propagates.
                    if (_storage.Db.IsInTransaction)
                    {
                        _storage.Db.Rollback();
                    }
                }
            }
        }
    }
}
