/*
 * Keeps a persistent SQLite queue of receipt JSON payloads, each tagged with a method name and
 * timestamps and a retry counter. Insert adds an item and returns its new row id. GetPendingItems
 * reads every item oldest first, UpdateAttempt records one more attempt with its error text, and
 * Delete removes an item by id. Only CreateDbIfNotExists catches errors; the other methods let
 * SQLite and parsing exceptions reach the caller. Each call opens its own connection from the
 * settings path.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using NorbeRex.Helpers;
using NorbeRex.Models;

namespace NorbeRex.Dbs;

static class MultibankQueueDbManager
{
    private static string connectionString => "Data Source=" + Properties.AppSettings.Default.MultibankQueueDbPath + ";Version=3;";

    public static void CreateDbIfNotExists()
    {
        try
        {
            // The file is created only when absent, so queued items survive a restart.
            if (!File.Exists(Properties.AppSettings.Default.MultibankQueueDbPath))
            {
                SQLiteConnection.CreateFile(Properties.AppSettings.Default.MultibankQueueDbPath);
            }
            CreateTableIfNotExists();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"MultibankQueueDbManager -> CreateDbIfNotExists -> Error: {ex}");
            Logger.Error($"MultibankQueueDbManager -> CreateDbIfNotExists -> Error: {ex}");
        }
    }

    /// <summary>
    /// Errors here propagate to a direct caller; when reached through CreateDbIfNotExists they are
    /// caught and logged there.
    /// </summary>
    public static void CreateTableIfNotExists()
    {
        using (var conn = new SQLiteConnection(connectionString))
        {
            conn.Open();
            using (var cmd = new SQLiteCommand(conn))
            {
                // AUTOINCREMENT keeps ids growing and never reuses one freed by Delete. CreatedAt
                // and LastAttempt hold the ISO 8601 text written by this class.
                cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS MultibankQueue (
                            Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                            ReceiptJson     TEXT NOT NULL,
                            Method          TEXT NOT NULL,
                            CreatedAt       TEXT NOT NULL,
                            LastAttempt     TEXT,
                            RetryCount      INTEGER DEFAULT 0,
                            ErrorMessage    TEXT
                        );";
                cmd.ExecuteNonQuery();
            }
        }
    }

    public static long Insert(string receiptJson, string method, string? errorMessage = null)
    {
        using (var conn = new SQLiteConnection(connectionString))
        {
            conn.Open();
            // The INSERT and the SELECT run as one command on the same connection, so
            // last_insert_rowid gives the id of this new row, and ExecuteScalar returns that
            // value.
            using (var cmd = new SQLiteCommand(@"
                    INSERT INTO MultibankQueue (ReceiptJson, Method, CreatedAt, RetryCount, ErrorMessage)
                    VALUES (@ReceiptJson, @Method, @CreatedAt, 0, @ErrorMessage);
                    SELECT last_insert_rowid();", conn))
            {
                cmd.Parameters.AddWithValue("@ReceiptJson", receiptJson);
                cmd.Parameters.AddWithValue("@Method", method);
                cmd.Parameters.AddWithValue("@CreatedAt", DateTime.Now.ToString("o")); // ISO 8601
                // A null message is bound as DBNull so the column holds SQL NULL, which
                // GetPendingItems reads back as null.
                cmd.Parameters.AddWithValue("@ErrorMessage", errorMessage ?? (object)DBNull.Value);
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }
    }

    public static List<MultibankQueueItem> GetPendingItems()
    {
        var items = new List<MultibankQueueItem>();
        using (var conn = new SQLiteConnection(connectionString))
        {
            conn.Open();
            // CreatedAt is sorted as text. The fixed-width "o" format makes text order follow time
            // order while all rows carry the same UTC offset. No RetryCount filter is applied, so
            // every row is returned.
            using (var cmd = new SQLiteCommand("SELECT * FROM MultibankQueue ORDER BY CreatedAt ASC", conn))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // LastAttempt stays NULL until the first UpdateAttempt and maps to a null
                        // DateTime?. A CreatedAt value that DateTime.Parse cannot read throws and
                        // ends the whole read.
                        items.Add(new MultibankQueueItem
                        {
                            Id = Convert.ToInt64(reader["Id"]),
                            ReceiptJson = reader["ReceiptJson"] as string,
                            Method = reader["Method"] as string,
                            CreatedAt = DateTime.Parse(reader["CreatedAt"].ToString()),
                            LastAttempt = reader["LastAttempt"] == DBNull.Value ? null : (DateTime?)DateTime.Parse(reader["LastAttempt"].ToString()),
                            RetryCount = Convert.ToInt32(reader["RetryCount"]),
                            ErrorMessage = reader["ErrorMessage"] as string
                        });
                    }
                }
            }
        }
        return items;
    }

    /// <summary>
    /// Deleting an id that is not present changes nothing and raises no error.
    /// </summary>
    public static void Delete(long id)
    {
        using (var conn = new SQLiteConnection(connectionString))
        {
            conn.Open();
            using (var cmd = new SQLiteCommand("DELETE FROM MultibankQueue WHERE Id = @Id", conn))
            {
                cmd.Parameters.AddWithValue("@Id", id);
                cmd.ExecuteNonQuery();
            }
        }
    }

    public static void UpdateAttempt(long id, string? errorMessage)
    {
        using (var conn = new SQLiteConnection(connectionString))
        {
            conn.Open();
            // RetryCount is increased in SQL from its stored value, so for example a row at 2
            // becomes 3. ErrorMessage is overwritten, and a null argument clears it to NULL.
            using (var cmd = new SQLiteCommand(@"
                    UPDATE MultibankQueue 
                    SET LastAttempt = @LastAttempt, 
                        RetryCount = RetryCount + 1,
                        ErrorMessage = @ErrorMessage
                    WHERE Id = @Id", conn))
            {
                cmd.Parameters.AddWithValue("@Id", id);
                cmd.Parameters.AddWithValue("@LastAttempt", DateTime.Now.ToString("o"));
                cmd.Parameters.AddWithValue("@ErrorMessage", errorMessage ?? (object)DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Counts every row, whatever its retry count or error state.
    /// </summary>
    public static int GetCount()
    {
        using (var conn = new SQLiteConnection(connectionString))
        {
            conn.Open();
            using (var cmd = new SQLiteCommand("SELECT COUNT(*) FROM MultibankQueue", conn))
            {
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }
    }
}
