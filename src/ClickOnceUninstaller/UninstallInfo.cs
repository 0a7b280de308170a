using System;
using Microsoft.Win32;

namespace NorbeRex.ClickOnceUninstaller;

/// <summary>
/// The entry that a ClickOnce install leaves among the current user's programs
/// (HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\{hash}).
/// </summary>
public class UninstallInfo
{
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>"rundll32.exe dfshim.dll,ShArpMaintain App.application, Culture=..., PublicKeyToken=..., ..."</summary>
    public string UninstallString { get; private set; }

    /// <summary>The entry of the ClickOnce install with this display name, or null.</summary>
    public static UninstallInfo? Find(string appName)
    {
        using var uninstall = Registry.CurrentUser.OpenSubKey(UninstallKey);
        if (uninstall == null) return null;

        foreach (var name in uninstall.GetSubKeyNames())
        {
            using var key = uninstall.OpenSubKey(name);
            var uninstallString = key?.GetValue("UninstallString") as string;
            if (key?.GetValue("DisplayName") as string == appName && uninstallString != null
                && uninstallString.IndexOf("dfshim.dll,ShArpMaintain", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new UninstallInfo { UninstallString = uninstallString };
            }
        }

        return null;
    }
}
