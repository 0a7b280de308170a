/*
 * Writes application logs through Serilog to the console and to one file per hour, kept in a
 * folder per day under the user's local application data. Every public method goes through
 * GetLogger, which builds the logger on first use. When the clock enters a new hour, GetLogger
 * builds a new logger and then disposes the old one. `_serilog` and `_currentPeriod` are static
 * state shared by all callers and change only together under `Lock`. Messages are always passed as
 * a single `{Text}` property, so text is written as it stands.
 */
using System;
using System.IO;
using Serilog;
using Serilog.Configuration;
using Log = Serilog.Log;

namespace NorbeRex.Helpers
{
    public sealed class Logger
    {
        /// <summary>
        /// Hour key ("dd-MM-yyyy_HH") of the logger held in `_serilog`. A different key on the next
        /// call means the current file belongs to a past hour.
        /// </summary>
        private static string _currentPeriod;
        private static Serilog.ILogger _serilog;

        /// <summary>
        /// Root of the log tree; GetLogger adds a dated subfolder per day, and RemoveAll deletes
        /// the whole tree.
        /// </summary>
        public static readonly string LogsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorbeRex", "Logs");
        
        private static readonly object Lock = new object();
        
        private static ILogger GetLogger()
        {
            var now = DateTime.Now;

            // Один файл в час: "17-12-2025_15"
            var currentHourPeriod = now.ToString("dd-MM-yyyy_HH");
            
            // Fast path without taking the lock: most calls fall within the same hour and reuse
            // the existing logger.
            if (_serilog != null && _currentPeriod == currentHourPeriod)
            {
                return _serilog;
            }

            lock (Lock)
            {
                // Checked again inside the lock, so that threads queued on the lock at an hour
                // change reuse the logger the first thread built instead of each building another.
                if (_serilog != null && _currentPeriod == currentHourPeriod)
                {
                    return _serilog;
                }
                
                var previous = _serilog as IDisposable;

                // Папка по дате, файл по часу: log-15.txt
                var date = now.ToString("dd-MM-yyyy");
                var hour = now.ToString("HH");

                // Verbose minimum lets every level through. A file rolls to a new file in the same
                // folder after 10 MB, and `shared: true` lets more than one process write to the
                // same file.
                _serilog = new LoggerConfiguration()
                    .MinimumLevel.Verbose()
                    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .WriteTo.File(
                        path: Path.Combine(LogsDirectory, date, $"log-{hour}.txt"),
                        outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u4}] {Message:lj}{NewLine}{Exception}",
                        rollOnFileSizeLimit: true,
                        fileSizeLimitBytes: 10 * 1024 * 1024,
                        retainedFileCountLimit: 31,
                        shared: true
                    )
                    .CreateLogger();

                // The new key is set only after the new logger, and the old logger is disposed last,
                // so the fast path is never left with the new key beside the disposed logger.
                _currentPeriod = currentHourPeriod;
                previous?.Dispose();

                return _serilog;
            }

            
        }
        
        /// <summary>
        /// Text goes in as the value of `{Text}` rather than as the template, so braces in a
        /// message are not read as placeholders.
        /// </summary>
        public static void Log(string text, LogLevel level = LogLevel.Information)
        {
            GetLogger().Write(ToSerilogLevel(level), "{Text}", text);
        }

        public static void Info(string text)
        {
            Log(text, LogLevel.Information);
        }
        
        public static void Warn(string text)
        {
            Log(text, LogLevel.Warning);
        }
        
        
        /// <summary>
        /// With the arguments ("", error) this resolves to the (string, Exception) overload, so the
        /// exception is logged with an empty message and no caller details.
        /// </summary>
        public static void Error(Exception error)
        {
            Error("", error);
        }
        
        public static void Error(string message, Exception error)
        {
            GetLogger().Error(error, "{Text}", message);
        }

        /// <summary>
        /// Caller details are filled in by the compiler unless passed explicitly. The class is
        /// reported as the caller's file name without extension; passing callerMember as null
        /// leaves the location out.
        /// </summary>
        public static void Error(Exception error, string message, 
            [System.Runtime.CompilerServices.CallerMemberName] string callerMember = null, 
            [System.Runtime.CompilerServices.CallerFilePath] string callerFile = null, 
            [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0)
        {
            var msg = string.IsNullOrEmpty(message) ? "" : $"{message}\n";

            if (callerMember != null)
            {
                msg += $"Class: {Path.GetFileNameWithoutExtension(callerFile)}, method: {callerMember}, line: {callerLine}.";
            }
            
            GetLogger().Error(error, "{Text}", msg);
        }
        
        public static void Error(string message)
        {
            Log(message, LogLevel.Error);
        }

        /// <summary>
        /// Any LogLevel value not listed falls back to Information rather than failing.
        /// </summary>
        private static Serilog.Events.LogEventLevel ToSerilogLevel(LogLevel level)
        {
            return level switch
            {
                LogLevel.Trace => Serilog.Events.LogEventLevel.Verbose,
                LogLevel.Debug => Serilog.Events.LogEventLevel.Debug,
                LogLevel.Information => Serilog.Events.LogEventLevel.Information,
                LogLevel.Warning => Serilog.Events.LogEventLevel.Warning,
                LogLevel.Error => Serilog.Events.LogEventLevel.Error,
                LogLevel.Critical => Serilog.Events.LogEventLevel.Fatal,
                _ => Serilog.Events.LogEventLevel.Information
            };
        }

        /// <summary>
        /// Deletes the whole log tree, including today's folder. Any failure is logged through
        /// Error instead of being thrown to the caller.
        /// </summary>
        public static void RemoveAll()
        {
            try
            {
                if (Directory.Exists(LogsDirectory))
                {
                    Directory.Delete(LogsDirectory, true);
                }
            }
            catch (Exception e)
            {
                Error(e, "Ошибка при удалении логов после переустановки");
            }
        }
    }
}
