/*
 * Keeps tests apart from the user's data and from one another. The static constructor sets
 * XDG_DATA_HOME to a temporary root for the run before Reset first runs. Reset then gives each
 * test a fresh subfolder, default settings with the database paths moved into it, and created
 * databases, while FreePort hands out loopback ports. Parallel runs are off for the assembly
 * because tests share AppSettings.Default, the HTTP service and static replies.
 */
using System;
using System.IO;
using NorbeRex.Dbs;
using NorbeRex.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorbeRex.Tests
{
    /// <summary>
    /// Points the user's data folder (settings.json, logs) and every database of AppSettings at a
    /// temporary folder of its own, and makes the databases as the program does at its start.
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// There is one root per test run, named by a new Guid, under the system temp folder.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "NorbeRex.Tests", Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            Directory.CreateDirectory(Root);
        }

        /// <summary>Fresh settings and empty databases for one test.</summary>
        public static AppSettings Reset()
        {
            var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var settingsDir = Path.GetDirectoryName(AppSettings.SettingsFilePath);
            // Deleting the settings folder means Load does not pick up the previous test's
            // settings.json.
            if (Directory.Exists(settingsDir)) Directory.Delete(settingsDir, true);
            AppSettings.Load();

            var s = AppSettings.Default;
            s.LocalFiscalDbPath = Path.Combine(dir, "fiscal.db");
            s.MXIKDbPath = Path.Combine(dir, "mxik.db");
            s.MarkingMXIKDbPath = Path.Combine(dir, "marking_mxik.db");
            s.MarkingDbPath = Path.Combine(dir, "marking.db");
            s.MultibankDbPath = Path.Combine(dir, "multibank.db");
            s.MultibankQueueDbPath = Path.Combine(dir, "multibank_queue.db");
            s.DraftMXIKDbPath = Path.Combine(dir, "draft_mxik.db");
            s.ProductsDbPath = Path.Combine(dir, "products.db");
            s.ShiftsDbPath = Path.Combine(dir, "shifts.db");
            // FiscalDbPath takes the folder itself, not a file in it.
            s.FiscalDbPath = dir;
            s.Printer = "(не печатать)";
            s.AllowValidationMarkingCode = false;
            s.Save();

            // The databases are created only after every path has been pointed into dir.
            DraftMXIKDbManager.CreateDbIfNotExists();
            FiscalDbManager.CreateDbIfNotExists();
            MarkingDbManager.CreateDbIfNotExists();
            MultibankDbManager.CreateDbIfNotExists();
            MultibankQueueDbManager.CreateDbIfNotExists();
            ProductsDbManager.CreateDbIfNotExists();
            ShiftDbManager.CreateDbIfNotExists();
            return s;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port, and stopping the listener releases it
            // for the caller to bind.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
