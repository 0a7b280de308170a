/*
 * Stores cashbox login records in a SQLite table named Cashboxes. Each row holds credentials, two
 * tokens, a blocked flag, the time of the last success status and a JSON text field.
 * CreateDbIfNotExists creates the file and then the table and is meant to run first; every other
 * method opens its own connection from the settings path. Insert writes or overwrites a whole row,
 * GetCashbox and GetFirstCashbox read one row back into a CashboxModel, and the two Update methods
 * change chosen columns of the rows matched by server type, username and password. Every public
 * method catches any exception, writes it to the console and the log, and returns normally; the
 * two readers then return null.
 */
using System;
using System.Data.SQLite;
using System.IO;
using NorbeRex.Helpers;
using NorbeRex.Models;
using NorbeRex.Properties;

namespace NorbeRex.Dbs;

internal class MultibankDbManager
{
    /// <summary>
    /// Rebuilt from MultibankDbPath on every access, so a changed setting applies to the next
    /// connection opened.
    /// </summary>
    private static string connectionString => "Data Source=" + AppSettings.Default.MultibankDbPath + ";Version=3;";

    // 1. База данных создастся, если она не существует
    public static void CreateDbIfNotExists()
    {
        try
        {
            // The file is created only when it is absent, so existing data is kept.
            if (!File.Exists(AppSettings.Default.MultibankDbPath))
            {
                SQLiteConnection.CreateFile(AppSettings.Default.MultibankDbPath);
            }

            // Failures in table creation are caught inside CreateTableIfNotExists, so they never
            // reach the catch below.
            CreateTableIfNotExists();
        }
        catch (Exception ex)
        {
            // The error is only logged, so the caller carries on as if the database were ready.
            Console.WriteLine($"MultibankDbManager -> CreateDbIfNotExists -> Error: {ex}");
            Logger.Error($"MultibankDbManager -> CreateDbIfNotExists -> Error: {ex}");
        }
    }

    // 2. Таблица создастся, если её не существует
    public static void CreateTableIfNotExists()
    {
        try
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                using (var command = new SQLiteCommand(connection))
                {
                    // Every column is TEXT, including IsBlocked, which holds "true" or "false".
                    // The key spans Id, ServerType, Username and Password, so two rows clash only
                    // when all four values match.
                    command.CommandText = @"CREATE TABLE IF NOT EXISTS Cashboxes (
                                                Id                         TEXT NOT NULL,
                                                ServerType                 TEXT NOT NULL,
                                                Username                   TEXT NOT NULL,
                                                Password                   TEXT NOT NULL,
                                                AccessToken                TEXT,
                                                RefreshToken               TEXT,  
                                                LastSuccessStatusDateTime  TEXT,
                                                ContragentsInfoJson        TEXT,
                                                IsBlocked                  TEXT,
                                                PRIMARY KEY (Id, ServerType, Username, Password)
                                            );";

                    command.ExecuteNonQuery();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"MultibankDbManager -> CreateTableIfNotExists -> Error: {ex}");
            Logger.Error($"MultibankDbManager -> CreateTableIfNotExists -> Error: {ex}");
        }
    }

    // 3. Добавление записи
    public static void Insert(CashboxModel cashbox)
    {
        try
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                // INSERT OR REPLACE removes any row with the same four key values and writes the
                // new one. All nine columns of that row then come from the given model.
                using (var command = new SQLiteCommand(
                           @"
INSERT OR REPLACE INTO Cashboxes (
    Id, ServerType, Username, Password, AccessToken, RefreshToken, LastSuccessStatusDateTime, ContragentsInfoJson, IsBlocked
) VALUES (
    @Id, @ServerType, @Username, @Password, @AccessToken, @RefreshToken, @LastSuccessStatusDateTime, @ContragentsInfoJson, @IsBlocked
);", connection)
                      )
                {
                    command.Parameters.AddWithValue("@Id", cashbox.Id);
                    command.Parameters.AddWithValue("@ServerType", cashbox.ServerType);
                    command.Parameters.AddWithValue("@Username", cashbox.Username);
                    command.Parameters.AddWithValue("@Password", cashbox.Password);
                    command.Parameters.AddWithValue("@AccessToken", cashbox.AccessToken);
                    command.Parameters.AddWithValue("@RefreshToken", cashbox.RefreshToken);
                    command.Parameters.AddWithValue("@LastSuccessStatusDateTime", cashbox.LastSuccessStatusDateTime);
                    command.Parameters.AddWithValue("@ContragentsInfoJson", cashbox.ContragentsInfoJson);
                    // The bool is stored as text. Readers compare against exactly "true", so any
                    // other stored text reads back as false.
                    command.Parameters.AddWithValue("@IsBlocked", cashbox.IsBlocked ? "true" : "false");
                    command.ExecuteNonQuery();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"MultibankDbManager -> Insert -> Error: {ex}");
            Logger.Error($"MultibankDbManager -> Insert -> Error: {ex}");
        }
    }

    // 4. Удаление всех записей
    public static void DeleteAll()
    {
        try
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                using (var command = new SQLiteCommand(connection))
                {
                    // Removes every row but keeps the table, so Insert can run again without
                    // recreating it.
                    command.CommandText = "DELETE FROM Cashboxes";
                    command.ExecuteNonQuery();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"MultibankDbManager -> DeleteAll -> Error: {ex}");
            Logger.Error($"MultibankDbManager -> DeleteAll -> Error: {ex}");
        }
    }

    // 5. Получение кассы по типу сервера, имени пользователя и паролю
    public static CashboxModel GetCashbox(string serverType, string username, string password)
    {
        try
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                // Matches on three of the four key columns and ignores Id, so several rows can
                // match; only the first row the reader yields is used.
                using (var command = new SQLiteCommand(
                           @"
SELECT *
FROM Cashboxes
WHERE ServerType = @ServerType AND Username = @Username AND Password = @Password;", connection)
                      )
                {
                    command.Parameters.AddWithValue("@ServerType", serverType);
                    command.Parameters.AddWithValue("@Username", username);
                    command.Parameters.AddWithValue("@Password", password);

                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Columns are read with as string, so a NULL column becomes null.
                            // IsBlocked is true only for the exact text "true".
                            return new CashboxModel
                            {
                                Id = reader["Id"] as string,
                                ServerType = reader["ServerType"] as string,
                                Username = reader["Username"] as string,
                                Password = reader["Password"] as string,
                                AccessToken = reader["AccessToken"] as string,
                                RefreshToken = reader["RefreshToken"] as string,
                                LastSuccessStatusDateTime = reader["LastSuccessStatusDateTime"] as string,
                                ContragentsInfoJson = reader["ContragentsInfoJson"] as string,
                                IsBlocked = (reader["IsBlocked"] as string) == "true"
                            };
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"MultibankDbManager -> GetCashbox -> Error: {ex}");
            Logger.Error($"MultibankDbManager -> GetCashbox -> Error: {ex}");
        }

        // Reached when no row matched and also after a caught error, so the caller gets null in
        // both cases.
        return null;
    }

    // 5. Получение первой кассы
    public static CashboxModel GetFirstCashbox()
    {
        try
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                // LIMIT 1 has no ORDER BY, so when the table holds several rows SQLite decides
                // which one is returned.
                using (var command = new SQLiteCommand("SELECT * FROM Cashboxes LIMIT 1;", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Uses the same column mapping as GetCashbox; a new column must be
                            // added to both.
                            return new CashboxModel
                            {
                                Id = reader["Id"] as string,
                                ServerType = reader["ServerType"] as string,
                                Username = reader["Username"] as string,
                                Password = reader["Password"] as string,
                                AccessToken = reader["AccessToken"] as string,
                                RefreshToken = reader["RefreshToken"] as string,
                                LastSuccessStatusDateTime = reader["LastSuccessStatusDateTime"] as string,
                                ContragentsInfoJson = reader["ContragentsInfoJson"] as string,
                                IsBlocked = (reader["IsBlocked"] as string) == "true"
                            };
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"MultibankDbManager -> GetFirstCashbox -> Error: {ex}");
            Logger.Error($"MultibankDbManager -> GetFirstCashbox -> Error: {ex}");
        }

        // Null when the table is empty or when an error was caught and logged.
        return null;
    }

    // 6. Обновление статуса кассы
    public static void UpdateCashboxStatus(
        string serverType,
        string username,
        string password,
        bool isBlocked,
        string lastSuccessStatusDateTime)
    {
        try
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                // Updates every row that matches the three credential columns, whatever its Id,
                // and leaves the tokens and the JSON untouched. When no row matches, nothing is
                // written and no error is raised, because the affected-row count is not checked.
                using (var command = new SQLiteCommand(
                           @"
UPDATE Cashboxes SET IsBlocked = @IsBlocked, LastSuccessStatusDateTime = @LastSuccessStatusDateTime
WHERE ServerType = @ServerType AND Username = @Username AND Password = @Password;", connection)
                      )
                {
                    // Uses the same "true"/"false" text as Insert, so GetCashbox reads the flag
                    // back correctly.
                    command.Parameters.AddWithValue("@IsBlocked", isBlocked ? "true" : "false");
                    // Stored exactly as the caller's string; no date format is applied here.
                    command.Parameters.AddWithValue("@LastSuccessStatusDateTime", lastSuccessStatusDateTime);
                    command.Parameters.AddWithValue("@ServerType", serverType);
                    command.Parameters.AddWithValue("@Username", username);
                    command.Parameters.AddWithValue("@Password", password);

                    command.ExecuteNonQuery();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"MultibankDbManager -> UpdateCashboxStatus -> Error: {ex}");
            Logger.Error($"MultibankDbManager -> UpdateCashboxStatus -> Error: {ex}");
        }
    }

    // 7. Обновление токенов кассы
    public static void UpdateCashboxToken(string serverType, string username, string password, string accessToken, string refreshToken)
    {
        try
        {
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();

                // Changes only the two token columns, using the same three-column match as
                // UpdateCashboxStatus, so status, time and JSON keep their values.
                using (var command = new SQLiteCommand(
                           @"UPDATE Cashboxes SET AccessToken = @AccessToken, RefreshToken = @RefreshToken WHERE ServerType = @ServerType AND Username = @Username AND Password = @Password;",
                           connection)
                      )
                {
                    command.Parameters.AddWithValue("@AccessToken", accessToken);
                    command.Parameters.AddWithValue("@RefreshToken", refreshToken);
                    command.Parameters.AddWithValue("@ServerType", serverType);
                    command.Parameters.AddWithValue("@Username", username);
                    command.Parameters.AddWithValue("@Password", password);

                    command.ExecuteNonQuery();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"MultibankDbManager -> UpdateCashboxToken -> Error: {ex}");
            Logger.Error($"MultibankDbManager -> UpdateCashboxToken -> Error: {ex}");
        }
    }
}
