/*
 * Keeps a local SQLite log of shift-closing reports and reads it back. CreateDbIfNotExists creates
 * the table and adds any missing columns, and must run first. Insert then stamps each row with the
 * local time. GetShiftsByDate and GetShifts list rows newest first, both through ReadRecord.
 * Insert and the readers log and swallow errors, so on failure a caller sees nothing written or
 * gets an empty list.
 */
using NorbeRex.Helpers;
using NorbeRex.Models;
using NorbeRex.Properties;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace NorbeRex.Dbs
{
    class ShiftDbManager
    {
        /// <summary>
        /// Re-read on every call, so a changed ShiftsDbPath setting takes effect with the next
        /// connection opened.
        /// </summary>
        private static string connectionString => "Data Source=" + AppSettings.Default.ShiftsDbPath + ";Version=3;";

        public static void CreateDbIfNotExists()
        {
            if (!File.Exists(AppSettings.Default.ShiftsDbPath))
                SQLiteConnection.CreateFile(AppSettings.Default.ShiftsDbPath);

            using var conn = new SQLiteConnection(connectionString);
            conn.Open();
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Shifts (
                        ShiftId         TEXT,
                        Method          TEXT,
                        AppletVersion   TEXT,
                        TerminalId      TEXT,
                        DateTime        TEXT,
                        TotalSaleCash   TEXT,
                        TotalSaleCard   TEXT,
                        ZReportInfoJson TEXT
                    );";
                cmd.ExecuteNonQuery();
            }

            // A table made by an older schema may lack ZReportInfoJson or ShiftId, and CREATE
            // TABLE IF NOT EXISTS leaves it unchanged. The column names from table_info decide
            // which ALTER statements run, so nothing is added twice.
            var columns = new HashSet<string>();
            using (var pragmaCmd = new SQLiteCommand("PRAGMA table_info(Shifts);", conn))
            using (var reader = pragmaCmd.ExecuteReader())
            {
                while (reader.Read())
                    columns.Add(reader["name"] as string);
            }
            if (!columns.Contains("ZReportInfoJson"))
                new SQLiteCommand("ALTER TABLE Shifts ADD COLUMN ZReportInfoJson TEXT;", conn).ExecuteNonQuery();
            if (!columns.Contains("ShiftId"))
                new SQLiteCommand("ALTER TABLE Shifts ADD COLUMN ShiftId TEXT;", conn).ExecuteNonQuery();
        }

        /// <summary>
        /// Stores nulls as NULL. DateTime is the local time of insertion in "yyyy-MM-dd HH:mm:ss"
        /// form, which sorts in time order. Any exception is logged and not rethrown.
        /// </summary>
        public static void Insert(string method, string appletVersion, string terminalId,
            string totalSaleCash, string totalSaleCard, string zReportInfoJson, string shiftId)
        {
            try
            {
                using var conn = new SQLiteConnection(connectionString);
                conn.Open();
                var query = @"INSERT INTO Shifts
                        (ShiftId, Method, AppletVersion, TerminalId, DateTime, TotalSaleCash, TotalSaleCard, ZReportInfoJson)
                        VALUES
                        (@ShiftId, @Method, @AppletVersion, @TerminalId, @DateTime, @TotalSaleCash, @TotalSaleCard, @ZReportInfoJson);";
                using var command = new SQLiteCommand(query, conn);
                command.Parameters.AddWithValue("@ShiftId", shiftId ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@Method", method ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@AppletVersion", appletVersion ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@TerminalId", terminalId ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@DateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                command.Parameters.AddWithValue("@TotalSaleCash", totalSaleCash ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@TotalSaleCard", totalSaleCard ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@ZReportInfoJson", zReportInfoJson ?? (object)DBNull.Value);
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ShiftDbManager.Insert");
            }
        }

        public static List<ShiftRecord> GetShiftsByDate(DateTime date)
        {
            var result = new List<ShiftRecord>();
            // The ten-character date plus "%" makes LIKE match any time on that day, because
            // stored timestamps begin with the same date format.
            string dateStr = date.ToString("yyyy-MM-dd");
            try
            {
                using var connection = new SQLiteConnection(connectionString);
                connection.Open();
                using var command = new SQLiteCommand("SELECT * FROM Shifts WHERE DateTime LIKE @Prefix ORDER BY DateTime DESC;", connection);
                command.Parameters.AddWithValue("@Prefix", dateStr + "%");
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    result.Add(ReadRecord(reader));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ShiftDbManager.GetShiftsByDate");
            }
            return result;
        }

        /// <summary>
        /// Returns at most the 500 newest rows. Ordering by the text column gives time order
        /// because of the fixed timestamp format.
        /// </summary>
        public static List<ShiftRecord> GetShifts()
        {
            var result = new List<ShiftRecord>();
            try
            {
                using var connection = new SQLiteConnection(connectionString);
                connection.Open();
                using var command = new SQLiteCommand("SELECT * FROM Shifts ORDER BY DateTime DESC LIMIT 500;", connection);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    result.Add(ReadRecord(reader));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ShiftDbManager.GetShifts");
            }
            return result;
        }

        /// <summary>
        /// Columns are read by name, so their order in the table does not matter. A NULL or
        /// non-text value becomes null through the "as string" cast.
        /// </summary>
        private static ShiftRecord ReadRecord(SQLiteDataReader reader) => new ShiftRecord
        {
            ShiftId = reader["ShiftId"] as string,
            Method = reader["Method"] as string,
            AppletVersion = reader["AppletVersion"] as string,
            TerminalId = reader["TerminalId"] as string,
            DateTime = reader["DateTime"] as string,
            TotalSaleCash = reader["TotalSaleCash"] as string,
            TotalSaleCard = reader["TotalSaleCard"] as string,
            ZReportInfoJson = reader["ZReportInfoJson"] as string
        };
    }
}
