using SQLite;

namespace App.Storage {
    public static class SQLiteConnectionsExtensions {
        /// <summary>
        /// Counts sqlite_master rows of type index with this name, which is bound as a parameter;
        /// no match gives 0, so the result is false.
        /// </summary>
        public static bool IndexExists(this SQLiteConnection connection, string indexName) {
            return connection.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type=\"index\" AND name=?", indexName) > 0;
        }

        public static void SetUserVersion(this SQLiteConnection connection, int version) {
            connection.Execute($"PRAGMA user_version = {version};");
        }

        public static int GetDbVersion(this SQLiteConnection connection) {
            return connection.ExecuteScalar<int>("PRAGMA user_version;");
        }

        public static bool TableExists(this SQLiteConnection connection, string tableName) {
            return connection.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=?", tableName) > 0;
        }
    }
}
