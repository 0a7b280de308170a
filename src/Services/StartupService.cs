/*
 * Registers or removes the running executable under the Windows Run key in both the current-user
 * and local-machine hives, so Windows starts it at logon. Each hive is handled in its own try
 * block, so a failure in one, such as lacking rights to write the machine hive, is logged and does
 * not stop the other.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using NorbeRex.Helpers;

namespace NorbeRex.Services;

public static class StartupService
{
    /// <summary>
    /// Добавляет/Удаляет NorbeRex в автозапуск
    /// </summary>
    public static void AddToStartup(bool enabled = true)
    {
        // Path of the running process's main module; when it cannot be read, nothing is written.
        string exePath = Process.GetCurrentProcess().MainModule?.FileName;
        // CurrentUser
        try
        {
            if (string.IsNullOrEmpty(exePath))
            {
                Logger.Warn("StartupService: cannot determine exe path for startup entry");
                // Returning here also skips the LocalMachine block.
                return;
            }

            using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            // A missing key turns the ?. calls below into no-ops; only this log line records it.
            if (key == null)
            {
                Logger.Info($"CurrentUser registry is null");
            }

            if (enabled)
            {
                // The path is quoted so that a path with spaces is read as one command.
                key?.SetValue("NorbeRex", $"\"{exePath}\"");
            }
            else
            {
                // Passing false means a missing value is not an error.
                key?.DeleteValue("NorbeRex", false);
            }

            Logger.Info($"StartupService: currentUser added to startup: {exePath}");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"StartupService.AddToStartup CurrentUser");
        }

        // LocalMachine
        try
        {
            if (string.IsNullOrEmpty(exePath))
            {
                Logger.Warn("StartupService: cannot determine exe path for startup entry");
                return;
            }

            using RegistryKey key =
                Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (key == null)
            {
                Logger.Info($"LocalMachine registry is null");
            }

            if (enabled)
            {
                key?.SetValue("NorbeRex", $"\"{exePath}\"");
            }
            else
            {
                key?.DeleteValue("NorbeRex", false);
            }

            Logger.Info($"StartupService: localMachine added to startup: {exePath}");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"StartupService.AddToStartup LocalMachine");
        }
    }
}
