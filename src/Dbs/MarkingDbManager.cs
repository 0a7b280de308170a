/*
 * Keeps a local SQLite table of mark strings, each stored once with the local time it was added,
 * so later checks can tell whether a mark was already recorded. CreateDbIfNotExists creates the
 * file at the configured path and then the table, and it must run before Insert, Remove or
 * HasInDb. Each of those opens its own connection from the same settings-driven connection string.
 * Insert and Remove each handle a whole batch of marks in one transaction. HasInDb answers a
 * single lookup and skips the query when the mxik value starts with one of the IgnoreTags
 * prefixes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using NorbeRex.Helpers;
using NorbeRex.Properties;

namespace NorbeRex.Dbs
{
    class MarkingDbManager
    {
        /// <summary>
        /// Prefixes of mxik values for which HasInDb returns false without querying and
        /// ShouldBeIgnored returns true. They are matched with StartsWith, so any value that begins
        /// with one of them matches, whatever follows.
        /// </summary>
        private static readonly string[] IgnoreTags = {
            "03004",
            "03002",
        };

        /// <summary>
        /// Rebuilt from the settings on every access, so a changed MarkingDbPath applies to the
        /// next connection opened. Version=3 selects the SQLite 3 format.
        /// </summary>
        private static string connectionString => "Data Source=" + AppSettings.Default.MarkingDbPath + ";Version=3;";

        // 1. База данных создастся, если она не существует
        public static void CreateDbIfNotExists()
        {
            // CreateFile runs only when the file is absent, so an existing database is left as it
            // is.
            if (!File.Exists(AppSettings.Default.MarkingDbPath))
            {
                SQLiteConnection.CreateFile(AppSettings.Default.MarkingDbPath);
            }

            // Runs even when the file already existed, because that file may still lack the table.
            // IF NOT EXISTS makes repeated calls a no-op.
            CreateTableIfNotExists();
        }

        // 2. Таблица создастся, если её не существует
        public static void CreateTableIfNotExists()
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                using (var command = new SQLiteCommand(connection))
                {
                    // Mark is the primary key, so each mark can be stored only once. InsertAt
                    // holds the text timestamp written by Insert.
                    command.CommandText = @"CREATE TABLE IF NOT EXISTS Marking (Mark TEXT PRIMARY KEY, InsertAt TEXT NOT NULL)";
                    command.ExecuteNonQuery();
                }
            }
        }

        // 3. Добавление записи
        public static void Insert(IEnumerable<string> marks)
        {
            // Taken once before the loop, so every mark in one call gets the same timestamp.
            var insertAt = DateTime.Now;

            // Dropping duplicates within the call avoids a primary-key violation on the second
            // copy. A mark already stored by an earlier call still violates the key. The exception
            // then leaves the transaction uncommitted, so none of the batch is saved.
            marks = marks.Distinct();

            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                // Disposing this transaction without Commit rolls back every insert made so far,
                // so the batch is all or nothing.
                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = connection.CreateCommand())
                    {
                        // The command and its parameters are built once and reused for every mark;
                        // only the values change per row.
                        command.CommandText = @"INSERT INTO Marking (Mark,InsertAt) VALUES (@Mark,@InsertAt)";
                        command.Parameters.Add("@Mark", DbType.String);
                        command.Parameters.Add("@InsertAt", DbType.DateTime2);

                        foreach (var mark in marks)
                        {
                            command.Parameters["@Mark"].Value = mark;
                            // Fixed-width 24-hour text with milliseconds, so sorting InsertAt as
                            // text gives the same order as sorting by time.
                            command.Parameters["@InsertAt"].Value = insertAt.ToString("yyyy-MM-dd HH:mm:ss.fff");
                            command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        // 4. Удаление записи
        public static void Remove(IEnumerable<string> marks)
        {
            // Each mark is deleted once. A mark that is not in the table deletes no rows and
            // raises no error.
            marks = marks.Distinct();

            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                // All deletions take effect together at Commit.
                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = connection.CreateCommand())
                    {   
                        command.CommandText = @"DELETE FROM Marking WHERE Mark=@Mark";
                        command.Parameters.Add("@Mark", DbType.String);

                        foreach (var mark in marks)
                        {
                            command.Parameters["@Mark"].Value = mark;
                            command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        // 4. Проверка записи
        public static bool HasInDb(string mark, string mxik = null)
        {
            try
            {
                Logger.Info($"MarkingDbManager -> HasInDb start mark:{mark}");

                // The skip needs a non-empty mxik. With null or empty mxik the lookup still runs,
                // whereas ShouldBeIgnored treats a blank mxik as ignored.
                if (!string.IsNullOrEmpty(mxik) && IgnoreTags.Any(x => mxik.StartsWith(x)))
                {
                    Logger.Info($"MarkingDbManager -> HasInDb ignore mark:{mark} mxik:{mxik}");
                    return false;
                }

                using (var connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    using (var command = new SQLiteCommand(connection))
                    {
                        command.CommandText = @"SELECT Mark FROM Marking WHERE Mark=@Mark";
                        command.Parameters.AddWithValue("@Mark", mark);
                        using (var reader = command.ExecuteReader())
                        {
                            // Any returned row means the mark exists; the primary key allows at
                            // most one.
                            if (reader.Read())
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            finally
            {
                // Runs on every exit path: the ignore return, a found or not-found result, and an
                // exception.
                Logger.Info($"MarkingDbManager -> HasInDb end mark:{mark}");
            }
        }

        /// <summary>
        /// True for a null, empty or whitespace-only mxik, or for one that starts with any
        /// IgnoreTags prefix. For example, "  " returns true here, yet HasInDb given the same value
        /// still queries.
        /// </summary>
        public static bool ShouldBeIgnored(string mxik)
        {
            return string.IsNullOrWhiteSpace(mxik) || IgnoreTags.Any(mxik.StartsWith);
        }
    }
}
