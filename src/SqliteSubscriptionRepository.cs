/*
 * Stores subscriptions in a SQLite file using two tables: one row per subscription and one row per
 * subscribed event, linked by the subscription id. Each public operation takes this instance's
 * reader-writer lock, opens a new connection through the nested helper, and hands off to a Core
 * method. Adding and updating run in a transaction, so a subscription and its events are written
 * together. An update deletes the stored row and inserts the new one in that same transaction.
 * Queries rebuild subscriptions from both tables, reading each row's events with a second command
 * on the same connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Seer.MobileBridge.Sqlite;

namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
    public class SqliteSubscriptionRepository : ISubscriptionRepository, IDisposable
    {
        public const string DefaultDbFilename = "firebase-cloud-messaging-subscriptions.db";

        private readonly string _dbPath;
        private readonly DbHelper _dbAdapter;
        /// <summary>
        /// The lock belongs to the instance, so two repositories opened on the same file do not
        /// wait on each other.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock;

        public SqliteSubscriptionRepository(string dbDirectory)
            : this(dbDirectory, DefaultDbFilename)
        {}

        public SqliteSubscriptionRepository(string dbDirectory, string dbFilename)
        {
            if (string.IsNullOrWhiteSpace(dbDirectory))
                throw new ArgumentException("dbDirectory");
            if (string.IsNullOrEmpty(dbFilename))
                throw new ArgumentException("dbFilename");
            // The directory must already exist; it is not created here.
            if (!Directory.Exists(dbDirectory))
                throw new DirectoryNotFoundException();

            _dbPath = Path.Combine(dbDirectory, dbFilename);
            _lock = new ReaderWriterLockSlim();
            _dbAdapter = new DbHelper(_dbPath);

            // Runs once, from the constructor, before any public operation touches the file.
            _dbAdapter.SetupDb();
        }

        public string DbFilePath => _dbPath;

        public int Count
        {
            get
            {
                _lock.EnterReadLock();
                try
                {
                    return CountCore();
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
        }

        private int CountCore()
        {
            using (SQLiteConnection conn = OpenAndReturnConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM subscriptions";
                // COUNT(*) comes back as a 64-bit integer, which is narrowed to int here.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        public void Add(FcmSubscription subscription)
        {
            _lock.EnterWriteLock();
            try
            {
                AddCore(subscription);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// If an insert throws, the transaction is disposed without Commit and rolls back, so
        /// neither the subscription nor its events remain.
        /// </summary>
        private void AddCore(FcmSubscription subscription)
        {
            using (SQLiteConnection conn = OpenAndReturnConnection())
            using (SQLiteTransaction tx = conn.BeginTransaction())
            {
                var cmd = conn.CreateCommand();
                cmd.Connection = conn;
                cmd.Transaction = tx;

                AddSubscriptionToDb(subscription, cmd);

                tx.Commit();
            }
        }

        private static void AddSubscriptionToDb(FcmSubscription subscription, SQLiteCommand cmd)
        {
            // The same command is reused for both steps; InsertEvents clears its parameters before
            // each row.
            Guid subscriptionId = InsertSubscription(cmd, subscription);
            InsertEvents(cmd, subscriptionId, subscription.Events);
        }

        private static Guid InsertSubscription(SQLiteCommand cmd, FcmSubscription subscription)
        {
            cmd.CommandText = "INSERT INTO subscriptions (id, device_token, username) VALUES (@id, @token, @username)";
            Guid subscriptionId = subscription.Id;
            cmd.Parameters.AddWithValue("@id", subscriptionId.ToString());
            cmd.Parameters.AddWithValue("@token", subscription.DeviceToken);
            cmd.Parameters.AddWithValue("@username", subscription.Username);
            // A second subscription with an existing id fails here on the primary key.
            cmd.ExecuteNonQuery();
            return subscriptionId;
        }

        private static void InsertEvents(SQLiteCommand cmd, Guid id, string[] events)
        {
            // An empty events array writes the subscription row alone.
            foreach (string evnt in events)
            {
                cmd.CommandText = "INSERT INTO subscribed_events (id, event) VALUES (@id, @event)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@id", id.ToString());
                cmd.Parameters.AddWithValue("@event", evnt);
                cmd.ExecuteNonQuery();
            }
        }

        private SQLiteConnection OpenAndReturnConnection()
        {
            return _dbAdapter.OpenAndReturnConnection();
        }

        public bool RemoveById(Guid id)
        {
            _lock.EnterWriteLock();
            try
            {
                return RemoveByIdCore(id);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Deletes only from the subscriptions table; the event rows are declared ON DELETE CASCADE
        /// against it.
        /// </summary>
        private bool RemoveByIdCore(Guid id)
        {
            using (SQLiteConnection conn = OpenAndReturnConnection())
            using (var cmd = conn.CreateCommand())
            {
                return RemoveSubscriptionFromDb(cmd, id);
            }
        }

        private bool RemoveSubscriptionFromDb(SQLiteCommand cmd, Guid id)
        {
            cmd.CommandText = "DELETE FROM subscriptions WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", id.ToString());
            // True when a row matched; an unknown id deletes 0 rows and returns false.
            return cmd.ExecuteNonQuery() > 0;
        }

        public bool Update(FcmSubscription subscription)
        {
            _lock.EnterWriteLock();
            try
            {
                return UpdateCore(subscription);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        private bool UpdateCore(FcmSubscription subscription)
        {
            using (SQLiteConnection conn = OpenAndReturnConnection())
            using (SQLiteTransaction tx = conn.BeginTransaction())
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;

                // When no row has this id, the method returns before Commit and nothing is
                // inserted.
                if (!RemoveSubscriptionFromDb(cmd, subscription.Id))
                    return false;

                AddSubscriptionToDb(subscription, cmd);

                tx.Commit();
            }
            return true;
        }

        public FcmSubscription FindById(Guid id)
        {
            // ElementAtOrDefault(0) yields null when no row matches.
            return FindWhere(
                "id = @id",
                dbParams => dbParams.AddWithValue("@id", id.ToString())
            ).ElementAtOrDefault(0);
        }

        public IEnumerable<FcmSubscription> FindAllWithEvent(string evnt)
        {
            return FindWhere(
                "id IN (SELECT id FROM subscribed_events WHERE event = @event)",
                dbParams => dbParams.AddWithValue("@event", evnt)
            );
        }
        
        public IEnumerable<FcmSubscription> FindAllWithToken(string deviceToken)
        {
            return FindWhere(
                "device_token = @token",
                dp => dp.AddWithValue("@token", deviceToken)
            );
        }

        /// <summary>
        /// The lock is held only while the complete list is built, so callers enumerate the result
        /// outside the lock.
        /// </summary>
        private IEnumerable<FcmSubscription>
            FindWhere(string whereClause, Action<SQLiteParameterCollection> addParameters)
        {
            _lock.EnterReadLock();
            try
            {
                return FindWhereCore(whereClause, addParameters);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Only the fixed clauses written in this class reach here; the values always travel as
        /// parameters.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification="All user-sourced data uses parameterized SQL")]
        private IEnumerable<FcmSubscription> FindWhereCore(string whereClause, Action<SQLiteParameterCollection> addParameters)
        {
            var results = new List<FcmSubscription>();
            using (SQLiteConnection conn = OpenAndReturnConnection())
            using (SQLiteTransaction tx = conn.BeginTransaction())
            {
                using SQLiteCommand cmd = conn.CreateCommand();
                cmd.Connection = conn;
                cmd.Transaction = tx;

                cmd.CommandText = "SELECT id, device_token, username FROM subscriptions";
                // An empty clause selects every subscription and adds no parameters.
                if (!string.IsNullOrEmpty(whereClause))
                {
                    cmd.CommandText += $" WHERE {whereClause}";
                    addParameters(cmd.Parameters);
                }

                Guid id = Guid.Empty;
                string token = null;
                string username = null;

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        id = reader.GetGuid(0);
                        token = reader.GetString(1);
                        username = reader.GetString(2);

                        using SQLiteCommand getEventsCmd = conn.CreateCommand();
                        getEventsCmd.CommandText = "SELECT event FROM subscribed_events WHERE id = @id";
                        getEventsCmd.Parameters.AddWithValue("@id", id.ToString());

                        var events = new List<string>();
                        using (SQLiteDataReader eventsReader = getEventsCmd.ExecuteReader())
                        {
                            while (eventsReader.Read())
                            {
                                string evnt = eventsReader.GetString(0);
                                events.Add(evnt);
                            }
                        }

                        // Events keep the order SQLite returned them in; equality ignores order
                        // anyway.
                        results.Add(new FcmSubscription(id, token, username, events.ToArray()));
                    }
                }

                tx.Commit();
            }

            return results;
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _lock.Dispose();
            }
        }

        #endregion
        
        
        /// <summary>
        /// Helper class to manage database opening, creation and upgrade operations.
        /// </summary>
        private class DbHelper : SqliteOpenHelper
        {
            /// <summary>
            /// The schema version given to the base open helper.
            /// </summary>
            private const int Version = 1;
            
            public DbHelper(string dbPath) : base(dbPath, Version)
            {
            }
            
            protected override void OnCreate(SQLiteConnection db)
            {
                CreateSubscriptionsTable(db);
                CreateSubscribedEventsTable(db);
            }
            
            private void CreateSubscriptionsTable(SQLiteConnection db)
            {
                ExecuteNonQuery(db, cmd =>
                    cmd.CommandText =
                        "CREATE TABLE subscriptions (" +
                        "id TEXT PRIMARY KEY NOT NULL UNIQUE," +
                        "device_token TEXT NOT NULL," +
                        "username TEXT NOT NULL" +
                        ")"
                );
            }
            
            private void CreateSubscribedEventsTable(SQLiteConnection db)
            {
                ExecuteNonQuery(db, cmd =>
                    cmd.CommandText =
                        "CREATE TABLE subscribed_events (" +
                        "id TEXT NOT NULL REFERENCES subscriptions(id) ON DELETE CASCADE," +
                        "event TEXT NOT NULL" +
                        ")"
                );
            }
            
            private int ExecuteNonQuery(SQLiteConnection db, Action<SQLiteCommand> setupAction)
            {
                using (SQLiteCommand cmd = db.CreateCommand())
                {
                    setupAction(cmd);
                    return cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
