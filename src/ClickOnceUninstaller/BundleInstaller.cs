using System;
using System.IO;
using NorbeRex.Helpers;

namespace NorbeRex.ClickOnceUninstaller;

/// <summary>
/// Velopack's first run: installs the fiscal drive's local services (the JSON-RPC API at
/// AppSettings.FiscalDriveApiUrl and the REST service at FiscalDriveServiceBaseUrl), whose Windows
/// Installer packages ship in the Services folder beside NorbeRex.exe. Each *.msi there is installed
/// quietly, one after another; a failure is logged and the rest go on.
/// </summary>
public static class BundleInstaller
{
    public static void InstallServices()
    {
        var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Services");
        if (!Directory.Exists(dir))
        {
            Logger.Warn($"BundleInstaller: no services folder {dir}");
            return;
        }

        foreach (var msi in Directory.GetFiles(dir, "*.msi"))
        {
            try
            {
                var exitCode = Uninstaller.Run("msiexec.exe", $"/i \"{msi}\" /qn /norestart");
                // 3010: installed, a restart is needed
                if (exitCode == 0 || exitCode == 3010)
                    Logger.Info($"BundleInstaller: installed {msi}");
                else
                    Logger.Error($"BundleInstaller: msiexec {msi} exit code {exitCode}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"BundleInstaller: {msi}");
            }
        }
    }
}
