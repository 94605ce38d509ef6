using System;
using App.Storage;
using SQLite;

namespace Integrator.Storage
{
    /// <summary>
    /// The local database the jobs share; callers lock on this object around each use of Db.
    /// </summary>
    public class Storage : IDisposable
    {
        public SQLiteConnection Db { get; }

        private Storage(SQLiteConnection db)
        {
            Db = db;
        }

        public static Storage OpenAt(string path)
        {
            var db = new SQLiteConnection(path);
            db.CreateTable<OneCExport>();
            db.CreateTable<OneCImport>();
            db.CreateTable<ShtrihMExport>();
            db.CreateTable<ShtrihMImport>();
            db.CreateTable<ShtrihMCursor>();

            if (db.GetDbVersion() == 0)
                db.SetUserVersion(1);

            return new Storage(db);
        }

        public void Dispose()
        {
            Db.Close();
        }
    }
}
