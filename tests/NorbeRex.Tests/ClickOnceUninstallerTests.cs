/*
 * Writes three uninstall entries under the current user's uninstall key and checks that
 * UninstallInfo.Find returns only a ClickOnce entry whose DisplayName matches the name asked for.
 */
using System;
using Microsoft.Win32;
using NorbeRex.ClickOnceUninstaller;
using Xunit;

namespace NorbeRex.Tests
{
    public class ClickOnceUninstallerTests
    {
        [Fact]
        public void Find_ReturnsTheClickOnceEntryOfThatNameOnly()
        {
            // A random tag makes the key names unique, so they can't collide with real entries or
            // with keys left by earlier runs.
            var tag = Guid.NewGuid().ToString("N");
            var entries = new[]
            {
                ("NorbeRex " + tag, "rundll32.exe dfshim.dll,ShArpMaintain NorbeRex.application, Culture=neutral, PublicKeyToken=" + tag),
                ("Other " + tag, "rundll32.exe dfshim.dll,ShArpMaintain Other.application, Culture=neutral"),
                ("Msi " + tag, "MsiExec.exe /X{" + Guid.NewGuid() + "}"),
            };
            try
            {
                foreach (var (name, command) in entries)
                {
                    using var key = Registry.CurrentUser.CreateSubKey(UninstallInfo.UninstallKey + @"\" + name);
                    key.SetValue("DisplayName", name);
                    key.SetValue("UninstallString", command);
                }

                // The first command runs dfshim.dll's ShArpMaintain, which Find accepts. An
                // unknown name gives null.
                Assert.Equal(entries[0].Item2, UninstallInfo.Find(entries[0].Item1)?.UninstallString);
                Assert.Null(UninstallInfo.Find("Absent " + tag));
                Assert.Null(UninstallInfo.Find(entries[2].Item1)); // not a ClickOnce install
            }
            finally
            {
                // The keys are removed even when an assert fails. Passing false keeps
                // DeleteSubKeyTree from throwing if a key was never created.
                foreach (var (name, _) in entries)
                    Registry.CurrentUser.DeleteSubKeyTree(UninstallInfo.UninstallKey + @"\" + name, false);
            }
        }
    }
}
