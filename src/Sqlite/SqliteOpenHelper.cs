using System.Data.SQLite;

namespace Seer.MobileBridge.Sqlite
{
    /// <summary>
    /// Opens a SQLite file and creates its schema on first use. The schema version is kept in
    /// PRAGMA user_version; a file whose version is 0 is new.
    /// </summary>
    public abstract class SqliteOpenHelper
    {
        private readonly string _dbPath;
        private readonly int _version;

        protected SqliteOpenHelper(string dbPath, int version)
        {
            _dbPath = dbPath;
            _version = version;
        }

        protected abstract void OnCreate(SQLiteConnection db);

        /// <summary>
        /// Creates the file, and for a new schema runs OnCreate and records the version, in one
        /// transaction.
        /// </summary>
        public void SetupDb()
        {
            using (SQLiteConnection conn = OpenAndReturnConnection())
            using (SQLiteTransaction tx = conn.BeginTransaction())
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "PRAGMA user_version";
                if (System.Convert.ToInt32(cmd.ExecuteScalar()) != 0)
                    return;

                OnCreate(conn);
                // PRAGMA takes no parameters; the version is this program's own constant.
                cmd.CommandText = $"PRAGMA user_version = {_version}";
                cmd.ExecuteNonQuery();
                tx.Commit();
            }
        }

        /// <summary>
        /// Returns an open connection with foreign keys enforced, so ON DELETE CASCADE applies.
        /// </summary>
        public SQLiteConnection OpenAndReturnConnection()
        {
            var conn = new SQLiteConnection($"Data Source={_dbPath};Foreign Keys=True");
            conn.Open();
            return conn;
        }
    }
}
