/*
 * Checks three behaviours: UNP input validation, the certificate registry's merge and save/load
 * round trip, and that an unsigned installer in the user's Downloads folder is never launched. The
 * registry test changes saved registry state on disk. The installer test builds a shell script and
 * runs chmod, so it needs a Unix-like host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace GovPortalsApp.Tests
{
    public class FirstCommitTests
    {
        [Fact]
        public void UnpLookupRejectsEightDigits()
        {
            // Eight digits with a hyphen must fail with this exact message.
            UnpResult res = UnpChecker.Lookup("1912-3456");
            Assert.False(res.Success);
            Assert.Equal("Введите ровно 9 цифр УНП (например: 191771556)", res.ErrorMessage);
        }

        [Fact]
        public void RegistryMergesSavesAndLoadsKeys()
        {
            // Saves an empty registry so entries from earlier runs cannot change the merge result.
            CertRegistryManager.SaveRegistry(new List<CertInfo>());
            DateTime now = DateTime.Now;
            List<CertInfo> fresh = new List<CertInfo>
            {
                new CertInfo { Thumbprint = "AAA", OrgName = "ООО Альфа", PersonName = "Петров", ValidTo = now.AddDays(100), DaysRemaining = 100, IsValid = true, IsCompany = true, LastSeen = "01.12.2026 10:00" },
                new CertInfo { Thumbprint = "BBB", OrgName = "ИП Бета", ValidTo = now.AddDays(200), DaysRemaining = 200, IsValid = true, IsPhysicallyConnected = true },
                new CertInfo { Thumbprint = "CCC", OrgName = "ООО Гамма", ValidTo = now.AddDays(-5), DaysRemaining = -5, IsValid = true }
            };

            // The expected order is BBB (physically connected), then CCC (DaysRemaining -5), then
            // AAA.
            Assert.Equal(new[] { "BBB", "CCC", "AAA" }, CertRegistryManager.MergeAndGetAll(fresh).Select(c => c.Thumbprint));

            List<CertInfo> loaded = CertRegistryManager.LoadRegistry();
            Assert.Equal(new[] { "BBB", "CCC", "AAA" }, loaded.Select(c => c.Thumbprint));
            // CCC goes in with IsValid true but expired five days ago, so it is expected to load
            // as invalid.
            Assert.Equal(new[] { true, false, true }, loaded.Select(c => c.IsValid));
            // Connection state is expected not to survive a save and load.
            Assert.All(loaded, c => Assert.False(c.IsPhysicallyConnected));
            Assert.Equal(("ООО Альфа", "Петров", true, "01.12.2026 10:00"), (loaded[2].OrgName, loaded[2].PersonName, loaded[2].IsCompany, loaded[2].LastSeen));
        }

        [Fact]
        public void UnsignedInstallerInDownloadsIsNotStarted()
        {
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);
            string installer = Path.Combine(downloads, "AvPKISetup.exe");
            string marker = Path.Combine(downloads, "started.txt");
            // If the script ever runs, it writes the marker file, which the test later checks for.
            File.WriteAllText(installer, "#!/bin/sh\necho started > \"" + marker + "\"\n");
            Process.Start("chmod", "+x \"" + installer + "\"").WaitForExit();
            try
            {
                bool ok = true;
                ManualResetEvent done = new ManualResetEvent(false);
                // Progress is ignored, and the completion callback records the result and signals
                // the wait.
                ComponentInstaller.DownloadAndInstallGossuok(delegate(string s, int p) { }, delegate(bool success, string msg) { ok = success; done.Set(); });
                Assert.True(done.WaitOne(10000));
                // Gives any launched script time to write the marker before checking for it.
                Thread.Sleep(1000);
                Assert.False(ok);
                Assert.False(File.Exists(marker));
            }
            finally
            {
                File.Delete(installer);
            }
        }
    }
}
