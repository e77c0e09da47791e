/*
 * Finds installers the user has already downloaded to the Downloads folder or the desktop, checks
 * their Authenticode signature and launches them, or else opens a download address in the default
 * browser. The two DownloadAndInstall methods do their work on a thread-pool thread and report
 * through optional callbacks: onProgress with a message and a percentage, onCompleted with success
 * and a message. Because the callbacks run on that worker thread, a caller that updates a UI from
 * them has to marshal back itself. The two WinTrust structures are marshalled by hand for the
 * single WinVerifyTrust call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace GovPortalsApp
{
    public static class ComponentInstaller
    {
        /// <summary>
        /// CharSet.Unicode marshals the path as a wide string, which StructureToPtr allocates
        /// separately and DestroyStructure later frees.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order and types must follow the native structure, since it is passed by reference
        /// with its size in cbStruct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

        // A found installer is started only when its Authenticode signature is intact and chains
        // to a trusted publisher (WinVerifyTrust, no UI). Any failure counts as untrusted.
        public static bool IsTrustedSigned(string path)
        {
            IntPtr pFile = IntPtr.Zero;
            try
            {
                // The file structure goes to unmanaged memory because WinTrustData refers to it
                // only through a pointer.
                WinTrustFileInfo file = new WinTrustFileInfo { cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = path };
                pFile = Marshal.AllocHGlobal(file.cbStruct);
                // false because the block is freshly allocated and holds nothing to free yet.
                Marshal.StructureToPtr(file, pFile, false);
                // WTD_UI_NONE, WTD_REVOKE_NONE, WTD_CHOICE_FILE
                WinTrustData data = new WinTrustData { cbStruct = Marshal.SizeOf(typeof(WinTrustData)), dwUIChoice = 2, fdwRevocationChecks = 0, dwUnionChoice = 1, pFile = pFile };
                Guid verifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                // Only a zero status counts as trusted; every other return value, like any
                // exception, gives false.
                return WinVerifyTrust(new IntPtr(-1), ref verifyV2, ref data) == 0;
            }
            catch { return false; }
            finally
            {
                if (pFile != IntPtr.Zero)
                {
                    // Frees the unmanaged path string that StructureToPtr allocated before the
                    // block itself is released.
                    Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                    Marshal.FreeHGlobal(pFile);
                }
            }
        }

        /// <summary>
        /// Folders missing on disk are left out; Downloads comes before the desktop, and that order
        /// decides which match wins.
        /// </summary>
        private static List<string> GetUserSearchDirs()
        {
            List<string> dirs = new List<string>();
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(downloads)) dirs.Add(downloads);

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (Directory.Exists(desktop)) dirs.Add(desktop);

            return dirs;
        }

        /// <summary>
        /// Within a folder an .exe match wins over a .zip, and Downloads is searched before the
        /// desktop; an unreadable folder is skipped, and null means nothing was found.
        /// </summary>
        public static string FindLocalGossuokInstaller()
        {
            foreach (var dir in GetUserSearchDirs())
            {
                try
                {
                    var files = Directory.GetFiles(dir, "AvPKISetup*.exe", SearchOption.TopDirectoryOnly);
                    if (files.Length > 0) return files[0];

                    var zips = Directory.GetFiles(dir, "AvPKISetup*.zip", SearchOption.TopDirectoryOnly);
                    if (zips.Length > 0) return zips[0];
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Matches the name fragment anywhere in the file name and only .exe files; the first match
        /// in the first folder is returned.
        /// </summary>
        public static string FindLocalAvTunInstaller()
        {
            foreach (var dir in GetUserSearchDirs())
            {
                try
                {
                    var files = Directory.GetFiles(dir, "*AvTunProxy*.exe", SearchOption.TopDirectoryOnly);
                    if (files.Length > 0) return files[0];
                }
                catch { }
            }
            return null;
        }

        public static void DownloadAndInstallGossuok(Action<string, int> onProgress, Action<bool, string> onCompleted)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // 1. Look for an installer already downloaded by the user
                    string localPath = FindLocalGossuokInstaller();
                    // Extraction always goes under the Downloads folder, even when the archive was
                    // found on the desktop.
                    if (localPath != null && File.Exists(localPath))
                    {
                        string exePath = localPath;

                        // If it's a ZIP archive, extract it first
                        if (localPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            if (onProgress != null) onProgress("Распаковка загруженного архива ГосСУОК...", 60);
                            string downloadsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                            string extractPath = Path.Combine(downloadsDir, "AvPKISetup_Unpacked");

                            if (Directory.Exists(extractPath))
                            {
                                // A folder still in use is left alone and the archive goes to a fresh one.
                                try { Directory.Delete(extractPath, true); } catch { extractPath += "_" + DateTime.Now.Ticks; }
                            }
                            // Any extraction error reaches the outer catch and ends with
                            // onCompleted(false, ...).
                            ZipFile.ExtractToDirectory(localPath, extractPath);

                            // Find the actual installer executable inside the unpacked directory
                            var exeFiles = Directory.GetFiles(extractPath, "AvPKISetup*.exe", SearchOption.AllDirectories);
                            // If the archive holds no matching installer, a setup*.exe is tried;
                            // if neither exists, exePath stays null and control falls through to
                            // the browser download below.
                            exePath = exeFiles.Length > 0 ? exeFiles[0] : null;

                            if (exePath == null)
                            {
                                var setupExe = Directory.GetFiles(extractPath, "setup*.exe", SearchOption.AllDirectories);
                                if (setupExe.Length > 0) exePath = setupExe[0];
                            }
                        }

                        if (exePath != null && File.Exists(exePath))
                        {
                            // An unsigned installer ends the call with a failure and does not fall
                            // back to the browser.
                            if (!IsTrustedSigned(exePath))
                            {
                                if (onCompleted != null)
                                    onCompleted(false, "Установщик " + Path.GetFileName(exePath) + " не подписан доверенным издателем, запуск отменён.");
                                return;
                            }
                            if (onProgress != null) onProgress("Запуск мастера установки ГосСУОК...", 100);
                            // Shell execution lets Windows start the installer with any elevation
                            // prompt it asks for.
                            Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });

                            if (onCompleted != null)
                                onCompleted(true, "Установщик запущен! Завершите установку и вставьте ключ.");
                            return;
                        }
                    }

                    // 2. Fallback to official nces.by download page
                    if (onProgress != null) onProgress("Проверка официальной ссылки nces.by...", 50);
                    string officialUrl = "https://nces.by/wp-content/uploads/gossuok/2026/AvPKISetup(bel).zip";
                    string fallback = "https://nces.by/service/po/";
                    // The page address is kept unless the archive address answers the probe below.
                    string loadUrl = fallback;

                    try
                    {
                        Program.ConfigureSafeTls();
                        var req = (HttpWebRequest)WebRequest.Create(officialUrl);
                        // A HEAD request with a 2.5 second timeout checks the archive without
                        // downloading it; statuses 200 to 399 select it, while error statuses,
                        // which GetResponse throws, and timeouts are swallowed and leave the page
                        // address.
                        req.Method = "HEAD";
                        req.Timeout = 2500;
                        using (var resp = (HttpWebResponse)req.GetResponse())
                        {
                            if ((int)resp.StatusCode >= 200 && (int)resp.StatusCode < 400)
                            {
                                loadUrl = officialUrl;
                            }
                        }
                    }
                    catch { }

                    if (onProgress != null) onProgress("Открытие официальной загрузки nces.by в браузере...", 100);
                    // Starting a URL through the shell hands it to the default browser, which
                    // performs the download.
                    Process.Start(new ProcessStartInfo(loadUrl) { UseShellExecute = true });

                    if (onCompleted != null)
                        onCompleted(true, "Загрузка открыта в вашем браузере. После скачивания нажмите кнопку ещё раз для запуска!");
                }
                catch (Exception ex)
                {
                    if (onCompleted != null)
                        onCompleted(false, "Не удалось открыть загрузку: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Same flow as DownloadAndInstallGossuok without archive handling or an address probe: a
        /// signed local installer is run, otherwise the fixed download address opens in the
        /// browser.
        /// </summary>
        public static void DownloadAndInstallAvTunProxy(Action<string, int> onProgress, Action<bool, string> onCompleted)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // 1. Look for an installer already downloaded by the user
                    string localPath = FindLocalAvTunInstaller();
                    if (localPath != null && File.Exists(localPath))
                    {
                        // As above, a failed signature check stops here instead of falling back to
                        // the browser.
                        if (!IsTrustedSigned(localPath))
                        {
                            if (onCompleted != null)
                                onCompleted(false, "Установщик " + Path.GetFileName(localPath) + " не подписан доверенным издателем, запуск отменён.");
                            return;
                        }
                        if (onProgress != null) onProgress("Запуск установщика AvTunProxy...", 100);
                        Process.Start(new ProcessStartInfo(localPath) { UseShellExecute = true });

                        if (onCompleted != null)
                            onCompleted(true, "Установщик AvTunProxy запущен! Завершите установку.");
                        return;
                    }

                    // 2. Fallback to official avtunproxy.by site in browser
                    if (onProgress != null) onProgress("Открытие официальной загрузки avtunproxy.by в браузере...", 100);
                    string downloadPage = "https://avtunproxy.by/download/AvTunProxy-latest.exe";

                    Process.Start(new ProcessStartInfo(downloadPage) { UseShellExecute = true });

                    if (onCompleted != null)
                        onCompleted(true, "Загрузка открыта в вашем браузере. После скачивания нажмите кнопку ещё раз для запуска!");
                }
                catch (Exception ex)
                {
                    if (onCompleted != null)
                        onCompleted(false, "Не удалось открыть загрузку: " + ex.Message);
                }
            });
        }
        /// <summary>
        /// Returns the first .exe whose name contains NTClient, Downloads before the desktop, or
        /// null when none is found.
        /// </summary>
        public static string FindLocalNTClientInstaller()
        {
            foreach (var dir in GetUserSearchDirs())
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    var files = Directory.GetFiles(dir, "*NTClient*.exe", SearchOption.TopDirectoryOnly);
                    if (files.Length > 0) return files[0];
                }
                catch { }
            }
            return null;
        }
    }
}
