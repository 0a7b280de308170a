/*
 * Checks how AppSettings.Load starts from a missing, legacy or corrupt settings file. Each test
 * first resets the environment with TestEnvironment.Reset. Load fills AppSettings.Default and
 * writes both the settings file and settings_backup.json beside it. A main file that is not valid
 * JSON is replaced from that backup, and when the backup is empty as well the new-object values
 * are used.
 */
using System.IO;
using Newtonsoft.Json;
using NorbeRex.Properties;
using Xunit;

namespace NorbeRex.Tests
{
    public class AppSettingsTests
    {
        [Fact]
        public void FirstStartTakesTheLegacyDefaultsAndWritesSettingsAndBackup()
        {
            TestEnvironment.Reset();
            // Deleting the settings file makes Load take the first-start path.
            File.Delete(AppSettings.SettingsFilePath);

            AppSettings.Load();

            // Comparing the JSON of both objects checks every serialised property at once against
            // a freshly constructed AppSettings.
            Assert.Equal(JsonConvert.SerializeObject(new AppSettings()), JsonConvert.SerializeObject(AppSettings.Default));
            Assert.True(File.Exists(AppSettings.SettingsFilePath));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(AppSettings.SettingsFilePath), "settings_backup.json")));
        }

        [Fact]
        public void LegacyValuesAreMigrated()
        {
            TestEnvironment.Reset();
            File.Delete(AppSettings.SettingsFilePath);
            var legacy = Settings.Default;
            // The legacy Settings.Default values are static shared state, so they are captured
            // here and put back in finally whatever the asserts do.
            var (inn, port, password) = (legacy.INN, legacy.Port, legacy.BARAKA_ELIVERY_PASSWORD);
            try
            {
                legacy.INN = "123456789";
                legacy.Port = 23456;
                legacy.BARAKA_ELIVERY_PASSWORD = "secret";

                AppSettings.Load();

                Assert.Equal("123456789", AppSettings.Default.INN);
                Assert.Equal(23456, AppSettings.Default.Port);
                Assert.Equal("secret", AppSettings.Default.BARAKA_DELIVERY_PASSWORD);
            }
            finally
            {
                (legacy.INN, legacy.Port, legacy.BARAKA_ELIVERY_PASSWORD) = (inn, port, password);
            }
        }

        [Fact]
        public void SavedValuesLoadBackAndACorruptFileIsRestoredFromTheBackup()
        {
            TestEnvironment.Reset();
            AppSettings.Default.CashName = "Касса 1";
            AppSettings.Default.Save();

            AppSettings.Load();
            Assert.Equal("Касса 1", AppSettings.Default.CashName);

            // Text that is not valid JSON makes Load fall back to the backup written by the
            // earlier Save, and the restored content is written back over the main file.
            File.WriteAllText(AppSettings.SettingsFilePath, "{ broken");
            AppSettings.Load();
            Assert.Equal("Касса 1", AppSettings.Default.CashName);
            Assert.Contains("Касса 1", File.ReadAllText(AppSettings.SettingsFilePath));

            File.WriteAllText(AppSettings.SettingsFilePath, "{ broken");
            // With the backup emptied too, Load has nothing to restore and CashName ends up empty.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(AppSettings.SettingsFilePath), "settings_backup.json"), "");
            AppSettings.Load();
            Assert.Equal("", AppSettings.Default.CashName);
        }
    }
}
