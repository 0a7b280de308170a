/*
 * Keeps the program's settings in one JSON file under the user's local application data folder,
 * keeps a second copy as a backup, and exposes them through a shared instance. Load decides where
 * that instance comes from: first the main file, then the backup, then values copied from
 * Settings.Default. It writes a fresh file whenever it falls back to Settings.Default. Save writes
 * an instance through a temporary file and then refreshes the backup from the freshly written main
 * file. Load, Save and the first creation of the shared instance all lock on the same object, so a
 * load and a save cannot interleave.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using NorbeRex.Helpers;

namespace NorbeRex.Properties
{
    /// <summary>
    /// Settings storage backed by a JSON file in %LOCALAPPDATA%\NorbeRex\Configs\.
    /// </summary>
    public class AppSettings
    {
        // ── Singleton ────────────────────────────────────────────────────────
        private static AppSettings _default;
        /// <summary>
        /// Shared by the Default getter, Load and Save. Load and SaveInternal run entirely inside
        /// it, so file reads and writes from these paths are serialized.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Returns the current shared instance. If it is read before Load has run, it creates an
        /// instance that holds only the property initializer values and nothing from disk. Load
        /// later replaces _default, so a reference captured before that still points at the old
        /// object.
        /// </summary>
        public static AppSettings Default
        {
            get
            {
                // The first check runs without the lock, so later reads skip locking once the
                // instance exists. The second check inside the lock makes sure that two threads
                // arriving together create only one instance.
                if (_default == null)
                {
                    lock (_lock)
                    {
                        if (_default == null) _default = new AppSettings();
                    }
                }
                // Returns whatever Load or the lazy creation last stored, so callers should not
                // cache the result across a Load.
                return _default;
            }
        }

        // ── File path ────────────────────────────────────────────────────────
        private static string SettingsDir =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NorbeRex", "Configs");

        /// <summary>
        /// Resolves to &lt;LocalAppData&gt;\NorbeRex\Configs\settings.json. The folder is looked up
        /// again on every access rather than cached.
        /// </summary>
        internal static string SettingsFilePath => Path.Combine(SettingsDir, "settings.json");
        /// <summary>
        /// Sits next to the main file. SaveInternal writes it only as a copy of the main file, and
        /// Load reads it only when the main file exists but fails to load.
        /// </summary>
        private static string BackupFilePath => Path.Combine(SettingsDir, "settings_backup.json");

        // ── Downloaded / replicated settings ─────────────────────────────────
        public bool AllowIgnoreValidationMarkingCode { get; set; }
        /// <summary>
        /// Properties in this group have no initializer, so they start at false, 0 or null until
        /// Load fills them or a caller sets them.
        /// </summary>
        public bool MultibankIsCashboxBlocked { get; set; }
        public bool IsBadGatewayCodeWhenGetBillingStatus { get; set; }
        public double RKeeperLatitude { get; set; }
        public double RKeeperLongitude { get; set; }
        public int TAX { get; set; }
        public int PaperWidth { get; set; }
        public bool TradepointMismatch { get; set; }
        public bool BatchMarkingValidation { get; set; }
        /// <summary>
        /// Nullable, and CreateFromLegacy does not copy it, so it stays null after a fallback to
        /// Settings.Default.
        /// </summary>
        public int? VatPercent { get; set; }
        public bool CashSaleAllowed { get; set; }
        public bool FractionalSale { get; set; }

        // ── All other settings ────────────────────────────────────────────────
        public string FiscalDriveApiUrl { get; set; } = "http://127.0.0.1:3448/rpc/api";
        public string LegalName { get; set; } = "";
        public string INN { get; set; } = "";
        public string CashName { get; set; } = "";
        public string FiscalSN { get; set; } = "";
        public string Address { get; set; } = "";
        public int Port { get; set; } = 12346;
        public int MXIKActualDay { get; set; } = 1;
        public string RestaurantId { get; set; } = "";
        /// <summary>
        /// CreateFromLegacy copies neither this property nor ResidentApiPassword, so a fallback to
        /// Settings.Default leaves both at their initializers.
        /// </summary>
        public string ResidentApiLogin { get; set; } = "resident";
        public string ResidentApiPassword { get; set; } = "YOUR_PASSWORD";
        public string FiscalDbPath { get; set; } = "";
        public bool AllowValidationMarkingCode { get; set; } = true;
        public string ValidationMarkingCodeLogin { get; set; } = "marking-user";
        public string ValidationMarkingCodePass { get; set; } = "<marking-password>";
        public string FiscalSeparator { get; set; } = "";
        public string POSSystem { get; set; } = "";
        public string OTHER_TAG { get; set; } = "";
        public string RkeeperRefServerUrl { get; set; } = "";
        public string RkeeperRefServerLogin { get; set; } = "";
        public string RkeeperRefServerPass { get; set; } = "";
        public string MultibankServerType { get; set; } = "prod";
        public string MultibankUrl { get; set; } = "https://cashbox-api.example";
        public string MultibankDbPath { get; set; } = "multibank.db";
        public string MultibankQueueDbPath { get; set; } = "multibank_queue.db";
        public string MultibankUserName { get; set; } = "";
        public string MultibankUserPassword { get; set; } = "";
        public string MultibankAccessToken { get; set; } = "";
        public string MultibankRefreshToken { get; set; } = "";
        public string MultibankLastSuccessStatusDateTime { get; set; } = "";
        public string MultibankCashboxBillingInfo { get; set; } = "";
        public string LastRKeeperReceiptJson { get; set; } = "";
        public string MultibankContragentsInfo { get; set; } = "";
        public string FiscalDriveServiceBaseUrl { get; set; } = "http://127.0.0.1:3449";
        public string FiscalFactoryId { get; set; } = "";
        public string FiscalModuleAppletVersion { get; set; } = "";
        public string RKeeperFiscalSn { get; set; } = "";
        public string MXIKDbPath { get; set; } = "mxik.db";
        public string MarkingMXIKDbPath { get; set; } = "marking_mxik.db";
        public string MarkingDbPath { get; set; } = "marking.db";
        public string LocalFiscalDbPath { get; set; } = "fiscal.db";
        public string RKeeperRahmatQRPaymentData { get; set; } = "";
        public string LastRKeeperDeletionOrRefundReceiptJson { get; set; } = "";
        public string DraftMXIKDbPath { get; set; } = "draft_mxik.db";
        public string FactoryID { get; set; } = "";
        public string MARKUP_NAME { get; set; } = "";
        public string MARKUP_MXIK_CODE { get; set; } = "";
        public string MARKUP_PACKAGE_CODE { get; set; } = "";
        public string MARKUP_OWNER_TYPE { get; set; } = "";
        public string BARAKA_DELIVERY_URL { get; set; } = "";
        public string BARAKA_DELIVERY_USERNAME { get; set; } = "";
        public string BARAKA_DELIVERY_PASSWORD { get; set; } = "";
        public string RkMarkModiParent { get; set; } = "";
        public string guidRequest { get; set; } = "";
        public string guidConfirm { get; set; } = "";
        public string LastUpdate { get; set; } = "";
        public Guid CurentShiftId { get; set; } = Guid.Empty;
        public string Printer { get; set; } = "";
        public string TradepointId { get; set; } = "";
        public string PAYME_DELIVERY_PAYMENT_CODE { get; set; } = "";
        public string PAYME_DELIVERY_X_AUTH { get; set; } = "";
        public string DeliveryDish { get; set; } = "";
        public bool CheckMark { get; set; } = true;
        /// <summary>
        /// CreateFromLegacy does not copy this one, although it does copy CheckMark just above.
        /// </summary>
        public bool EnableCheck { get; set; } = true;
        public string ProductsDbPath { get; set; } = "";
        public string Lang { get; set; } = "ru";
        public string TSDCode { get; set; } = "";
        /// <summary>
        /// CreateFromLegacy copies none of ShiftsDbPath, AllowSendReceiptToMultibank,
        /// VatInfoLastCheckDate or InternetCheckAddress, so these always come from their
        /// initializers after a fallback.
        /// </summary>
        public string ShiftsDbPath { get; set; } = "shifts.db";
        public bool AllowSendReceiptToMultibank { get; set; } = true;
        public string VatInfoLastCheckDate { get; set; } = "";
        public string InternetCheckAddress { get; set; } = "8.8.8.8";

        // ── Static load / save ────────────────────────────────────────────────

        public static void Load()
        {
            // Replaces the shared instance with a new object. The whole choice of source runs
            // under the lock, so a Save from another thread cannot write a file between Load's
            // read and its assignment of _default.
            lock (_lock)
            {
                // Creates the folder first so that the later File.Copy from the backup and
                // SaveInternal have somewhere to write. The call does nothing if the folder
                // already exists.
                Directory.CreateDirectory(SettingsDir);

                // A missing main file is treated as a first run. The backup is not consulted in
                // this branch, even if it exists.
                if (!File.Exists(SettingsFilePath))
                {
                    Logger.Info("AppSettings: settings.json not found, creating from Settings.Default");
                    _default = CreateFromLegacy();
                    // Writing right away means the next Load reads settings.json instead of
                    // copying from Settings.Default again. The same write also creates the backup.
                    SaveInternal(_default);
                    return;
                }

                // A null result covers an unreadable file, blank content, JSON that fails to
                // parse, and the literal null.
                var loaded = TryDeserialize(SettingsFilePath);
                if (loaded != null)
                {
                    _default = loaded;
                    Logger.Info("AppSettings: loaded from settings.json");
                    return;
                }

                Logger.Warn("AppSettings: settings.json corrupted, restoring from backup");
                // TryDeserialize returns null for a missing backup as well, which sends Load on to
                // the last fallback.
                var backup = TryDeserialize(BackupFilePath);
                if (backup != null)
                {
                    _default = backup;
                    // Overwrites the unusable main file with the backup's bytes, so the next start
                    // loads settings.json directly.
                    File.Copy(BackupFilePath, SettingsFilePath, overwrite: true);
                    Logger.Info("AppSettings: restored from settings_backup.json");
                    return;
                }

                Logger.Warn("AppSettings: backup also invalid, falling back to Settings.Default");
                // This is the last resort when neither file gives an instance. The save that
                // follows replaces both the main file and the backup with the values from
                // Settings.Default.
                _default = CreateFromLegacy();
                SaveInternal(_default);
            }
        }

        /// <summary>
        /// Saves this instance, which need not be the one Default returns. Whichever instance is
        /// saved last decides the file contents.
        /// </summary>
        public void Save()
        {
            // Uses the same lock as Load, so a save cannot land in the middle of a load.
            lock (_lock) SaveInternal(this);
        }

        /// <summary>
        /// Errors are logged and swallowed, so neither Save nor Load tells its caller that a write
        /// failed.
        /// </summary>
        private static void SaveInternal(AppSettings settings)
        {
            try
            {
                Directory.CreateDirectory(SettingsDir);
                string json = JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented);
                // The full text goes to a side file first, so a failure while serializing or
                // writing it leaves settings.json as it was.
                string tmp = SettingsFilePath + ".tmp";
                File.WriteAllText(tmp, json);
                // Copies the temporary file over the existing main file and then deletes the
                // temporary file, instead of moving it.
                File.Copy(tmp, SettingsFilePath, overwrite: true);
                File.Delete(tmp);
                // The backup is refreshed only after the main file has been replaced. If any
                // earlier step throws, the previous backup stays as it was.
                File.Copy(SettingsFilePath, BackupFilePath, overwrite: true);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AppSettings.SaveInternal");
            }
        }

        /// <summary>
        /// Returns null rather than throwing for every failure, and Load reads null as a signal to
        /// try the next source.
        /// </summary>
        private static AppSettings TryDeserialize(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                string json = File.ReadAllText(path);
                // An empty or whitespace-only file counts as invalid instead of producing an
                // instance.
                if (string.IsNullOrWhiteSpace(json)) return null;
                // Keys missing from the JSON keep their initializer values. Unknown keys are
                // ignored under Json.NET's default settings, so renaming a property silently drops
                // its stored value.
                return JsonConvert.DeserializeObject<AppSettings>(json);
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds an instance by copying values one by one from Settings.Default. Properties not
        /// listed here, such as BatchMarkingValidation, CashSaleAllowed, FractionalSale, VatPercent
        /// and EnableCheck, keep their initializer values. When a property is added to this class,
        /// it needs its own line here to be taken from Settings.Default.
        /// </summary>
        private static AppSettings CreateFromLegacy()
        {
            var s = Settings.Default;
            // The object initializer runs after the property initializers, so every value assigned
            // here overrides the default declared above.
            return new AppSettings
            {
                FiscalDriveApiUrl               = s.FiscalDriveApiUrl,
                LegalName                       = s.LegalName,
                INN                             = s.INN,
                CashName                        = s.CashName,
                FiscalSN                        = s.FiscalSN,
                Address                         = s.Address,
                Port                            = s.Port,
                MXIKActualDay                   = s.MXIKActualDay,
                RestaurantId                    = s.RestaurantId,
                FiscalDbPath                    = s.FiscalDbPath,
                AllowValidationMarkingCode      = s.AllowValidationMarkingCode,
                ValidationMarkingCodeLogin      = s.ValidationMarkingCodeLogin,
                ValidationMarkingCodePass       = s.ValidationMarkingCodePass,
                FiscalSeparator                 = s.FiscalSeparator,
                AllowIgnoreValidationMarkingCode = s.AllowIgnoreValidationMarkingCode,
                POSSystem                       = s.POSSystem,
                OTHER_TAG                       = s.OTHER_TAG,
                RkeeperRefServerUrl             = s.RkeeperRefServerUrl,
                RkeeperRefServerLogin           = s.RkeeperRefServerLogin,
                RkeeperRefServerPass            = s.RkeeperRefServerPass,
                MultibankServerType             = s.MultibankServerType,
                MultibankUrl                    = s.MultibankUrl,
                MultibankDbPath                 = s.MultibankDbPath,
                MultibankQueueDbPath            = s.MultibankQueueDbPath,
                MultibankUserName               = s.MultibankUserName,
                MultibankUserPassword           = s.MultibankUserPassword,
                MultibankAccessToken            = s.MultibankAccessToken,
                MultibankRefreshToken           = s.MultibankRefreshToken,
                MultibankLastSuccessStatusDateTime = s.MultibankLastSuccessStatusDateTime,
                MultibankIsCashboxBlocked       = s.MultibankIsCashboxBlocked,
                MultibankCashboxBillingInfo     = s.MultibankCashboxBillingInfo,
                LastRKeeperReceiptJson          = s.LastRKeeperReceiptJson,
                MultibankContragentsInfo        = s.MultibankContragentsInfo,
                FiscalDriveServiceBaseUrl       = s.FiscalDriveServiceBaseUrl,
                FiscalFactoryId                 = s.FiscalFactoryId,
                FiscalModuleAppletVersion       = s.FiscalModuleAppletVersion,
                RKeeperFiscalSn                 = s.RKeeperFiscalSn,
                MXIKDbPath                      = s.MXIKDbPath,
                MarkingMXIKDbPath               = s.MarkingMXIKDbPath,
                MarkingDbPath                   = s.MarkingDbPath,
                LocalFiscalDbPath               = s.LocalFiscalDbPath,
                RKeeperRahmatQRPaymentData      = s.RKeeperRahmatQRPaymentData,
                IsBadGatewayCodeWhenGetBillingStatus = s.IsBadGatewayCodeWhenGetBillingStatus,
                LastRKeeperDeletionOrRefundReceiptJson = s.LastRKeeperDeletionOrRefundReceiptJson,
                RKeeperLatitude                 = s.RKeeperLatitude,
                RKeeperLongitude                = s.RKeeperLongitude,
                DraftMXIKDbPath                 = s.DraftMXIKDbPath,
                FactoryID                       = s.FactoryID,
                TAX                             = s.TAX,
                MARKUP_NAME                     = s.MARKUP_NAME,
                MARKUP_MXIK_CODE                = s.MARKUP_MXIK_CODE,
                MARKUP_PACKAGE_CODE             = s.MARKUP_PACKAGE_CODE,
                MARKUP_OWNER_TYPE               = s.MARKUP_OWNER_TYPE,
                BARAKA_DELIVERY_URL             = s.BARAKA_DELIVERY_URL,
                BARAKA_DELIVERY_USERNAME        = s.BARAKA_DELIVERY_USERNAME,
                BARAKA_DELIVERY_PASSWORD        = s.BARAKA_ELIVERY_PASSWORD,
                RkMarkModiParent                = s.RkMarkModiParent,
                guidRequest                     = s.guidRequest,
                guidConfirm                     = s.guidConfirm,
                LastUpdate                      = s.LastUpdate,
                CurentShiftId                   = s.CurentShiftId,
                Printer                         = s.Printer,
                PaperWidth                      = s.PaperWidth,
                TradepointId                    = s.TradepointId,
                TradepointMismatch              = s.TradepointMismatch,
                PAYME_DELIVERY_PAYMENT_CODE     = s.PAYME_DELIVERY_PAYMENT_CODE,
                PAYME_DELIVERY_X_AUTH           = s.PAYME_DELIVERY_X_AUTH,
                DeliveryDish                    = s.DeliveryDish,
                CheckMark                       = s.CheckMark,
                ProductsDbPath                  = s.ProductsDbPath,
                Lang                            = s.Lang,
                TSDCode                         = s.TSDCode,
            };
        }
    }
}
