/*
 * Wraps a sqlite-net connection shared by every operator opened on the same full path. Each query
 * runs inside a lock on the shared entry and opens the connection if needed. An operator counts as
 * one user while connected, and the file closes when users and open transactions both reach zero.
 * BeginTransaction keeps the lock held until EndTransaction, so other threads wait, and the two
 * must be called in pairs on the same thread.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace Utility
{
    /// <summary>
    /// Access to one SQLite file. All operators of a file share one connection; calls are
    /// serialised on it, and a transaction holds it (re-entrantly, for its thread) from
    /// BeginTransaction to EndTransaction. An operator connects again when used after
    /// CloseConnection; the file closes when no operator holds it.
    /// </summary>
    public class DatabaseOperator
    {
        private class SharedConnection
        {
            public SQLiteConnection Connection;
            /// <summary>
            /// Operators currently connected; each counts once however often it calls ConnectDB.
            /// </summary>
            public int Users;
            /// <summary>
            /// Nesting depth of BeginTransaction calls; only the outermost starts and ends the
            /// SQLite transaction.
            /// </summary>
            public int TransactionDepth;
        }

        private static readonly Dictionary<string, SharedConnection> connections = new Dictionary<string, SharedConnection>();

        private readonly string dbPath;
        private readonly SharedConnection shared;
        private bool connected;

        public string DbPath { get { return dbPath; } }

        /// <param name="dbPath">database file</param>
        /// <param name="flag">not used</param>
        public DatabaseOperator(string dbPath, bool flag)
        {
            // The full path is the key, so a relative and an absolute path to one file share a
            // connection.
            this.dbPath = Path.GetFullPath(dbPath);
            lock (connections)
            {
                if (!connections.TryGetValue(this.dbPath, out shared))
                {
                    shared = new SharedConnection();
                    connections[this.dbPath] = shared;
                }
            }
        }

        public void ConnectDB()
        {
            lock (shared)
            {
                if (connected)
                    return;
                // The sqlite-net constructor opens the file.
                if (shared.Connection == null)
                    shared.Connection = new SQLiteConnection(dbPath);
                shared.Users++;
                connected = true;
            }
        }

        public void CloseConnection()
        {
            lock (shared)
            {
                if (!connected)
                    return;
                connected = false;
                shared.Users--;
                // Example: two connected operators give Users 2, and one closing leaves 1 with the
                // file open. An open transaction also keeps it open.
                if (shared.Users == 0 && shared.TransactionDepth == 0)
                {
                    shared.Connection.Close();
                    shared.Connection = null;
                }
            }
        }

        public void BeginTransaction()
        {
            // Entered here and left in EndTransaction: while it is held, other threads block in
            // Use, and the same thread re-enters freely.
            Monitor.Enter(shared);
            try
            {
                ConnectDB();
                // Begin then Begin gives depth 2 with one SQLite transaction; the first End makes
                // it 1 and does nothing, and the second End commits.
                if (shared.TransactionDepth++ == 0)
                    shared.Connection.BeginTransaction();
            }
            catch
            {
                // On failure the monitor is released here, since no EndTransaction will follow.
                Monitor.Exit(shared);
                throw;
            }
        }

        public void EndTransaction(bool commit = true)
        {
            try
            {
                // Only the outermost End reads commit: an inner End(false) followed by an outer
                // End(true) commits everything.
                if (--shared.TransactionDepth == 0)
                {
                    if (commit)
                        shared.Connection.Commit();
                    else
                        shared.Connection.Rollback();
                }
            }
            finally
            {
                Monitor.Exit(shared);
            }
        }

        public int Execute(string sql, params object[] args)
        {
            return Use(c => c.Execute(sql, args));
        }

        public void CreateTable<T>()
        {
            Use(c => c.CreateTable(typeof(T)));
        }

        public static string GetTableName<T>()
        {
            var attr = typeof(T).GetCustomAttribute<TableAttribute>(true);
            // Uses the Table attribute's name when it has one, otherwise the class name.
            return attr != null && !string.IsNullOrEmpty(attr.Name) ? attr.Name : typeof(T).Name;
        }

        public int GetTableRowCount<T>() where T : new()
        {
            return Use(c => c.Table<T>().Count());
        }

        public List<T> QueryAll<T>(Expression<Func<T, bool>> predicate) where T : new()
        {
            return Use(c => c.Table<T>().Where(predicate).ToList());
        }

        public T QueryFirst<T>(Expression<Func<T, bool>> predicate) where T : new()
        {
            return Use(c => c.Table<T>().Where(predicate).FirstOrDefault());
        }

        public int Update<T>(T item)
        {
            return Use(c => c.Update(item, typeof(T)));
        }

        internal int Insert<T>(T item)
        {
            return Use(c => c.Insert(item, typeof(T)));
        }

        internal int InsertOrReplace<T>(T item)
        {
            return Use(c => c.InsertOrReplace(item, typeof(T)));
        }

        internal int Delete<T>(object primaryKey)
        {
            return Use(c => c.Delete(primaryKey, c.GetMapping(typeof(T))));
        }

        internal T Find<T>(object primaryKey) where T : new()
        {
            return Use(c => c.Find<T>(primaryKey));
        }

        private TResult Use<TResult>(Func<SQLiteConnection, TResult> action)
        {
            lock (shared)
            {
                // Connecting here lets any call work after CloseConnection, and it adds this
                // operator back as a user.
                ConnectDB();
                return action(shared.Connection);
            }
        }
    }
}
