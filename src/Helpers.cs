/*
 * Configures a Windows machine for a set of web portals and reports on its state: it points
 * WinINet at a local PAC address, adds registry zone and Edge IE-mode policies, edits Edge's
 * Preferences JSON, and cleans portal-domain lines from the hosts file. SystemDiagnoser's probes
 * (installed tools, running processes, hosts entries, clock skew, PAC flag, a local TCP port,
 * certificates) each return a bool or a display string and never throw. RepairAll chains the other
 * helpers in a fixed order: restart the client, start the proxy, enable the PAC, set zones, clean
 * hosts, then poll the port. Helpers that write files keep them in an app folder under
 * LocalApplicationData. A backup there is written only if none exists, so it keeps the first state
 * seen.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace GovPortalsApp
{
    // Системный прокси WinINet
    public class WinINetHelper
    {
        /// <summary>
        /// Raw WinINet call, used here only with a null handle and no buffer, to broadcast the
        /// notifications named by the constants below.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Sent first to say the settings changed; INTERNET_OPTION_REFRESH then makes WinINet
        /// re-read them, so EnablePac calls them in that order.
        /// </summary>
        public const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        public const int INTERNET_OPTION_REFRESH = 37;

        /// <summary>
        /// Sets the per-user AutoConfigURL to pacUrl and sets the PAC flag in the binary connection
        /// blobs, then notifies WinINet. Any failure is swallowed, so a partial change can remain
        /// with no error reported.
        /// </summary>
        public static void EnablePac(string pacUrl)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
                {
                    if (key != null)
                    {
                        var current = key.GetValue("AutoConfigURL") as string;
                        if (!string.IsNullOrEmpty(current) && !current.Contains("127.0.0.1:10224"))
                        {
                            try
                            {
                                var backupDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Buhly");
                                if (!System.IO.Directory.Exists(backupDir)) System.IO.Directory.CreateDirectory(backupDir);
                                var backupPath = System.IO.Path.Combine(backupDir, "proxy_backup.txt");
                                // The backup is written once and never overwritten, so later calls
                                // cannot replace the first foreign URL with a newer one.
                                if (!System.IO.File.Exists(backupPath))
                                {
                                    System.IO.File.WriteAllText(backupPath, current, System.Text.Encoding.UTF8);
                                }
                            }
                            catch { }
                        }
                        key.SetValue("AutoConfigURL", pacUrl, RegistryValueKind.String);
                    }
                }
                // Without the flag in these blobs the AutoConfigURL is stored but unused;
                // IsPacEnabled reads the same byte of DefaultConnectionSettings.
                using (var conn = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", true))
                {
                    if (conn != null)
                    {
                        string[] vals = { "DefaultConnectionSettings", "SavedLegacySettings" };
                        foreach (var v in vals)
                        {
                            var data = conn.GetValue(v) as byte[];
                            // Blobs of 8 bytes or fewer, or missing values, are left alone,
                            // because index 8 must exist before the bit can be set.
                            if (data != null && data.Length > 8)
                            {
                                // OR keeps every other bit of the byte unchanged and makes repeat
                                // calls idempotent.
                                data[8] |= 0x08;
                                conn.SetValue(v, data, RegistryValueKind.Binary);
                            }
                        }
                    }
                }
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            catch { }
        }
    }

    /// <summary>
    /// Display record for one certificate, built by GetAllGovCertificates from the certificate
    /// store and a silent private-key probe.
    /// </summary>
    public class CertInfo
    {
        /// <summary>
        /// If the certificate has no thumbprint it falls back to the organisation name plus the
        /// NotAfter ticks.
        /// </summary>
        public string Thumbprint { get; set; }
        public string OrgName { get; set; }
        public string PersonName { get; set; }
        public DateTime ValidTo { get; set; }
        /// <summary>
        /// Whole days from now until ValidTo, truncated toward zero, so expiry later today gives 0.
        /// </summary>
        public int DaysRemaining { get; set; }
        /// <summary>
        /// True only while DaysRemaining is above zero, so a certificate expiring later today is
        /// already reported as invalid.
        /// </summary>
        public bool IsValid { get; set; }
        public bool IsCompany { get; set; }
        public bool IsPhysicallyConnected { get; set; }
        /// <summary>
        /// Local time of the scan, preformatted as "dd.MM.yyyy HH:mm" for display rather than kept
        /// as a DateTime.
        /// </summary>
        public string LastSeen { get; set; }
    }

    // Проверка наличия токена/флешки
    public class CryptoHelper
    {
        /// <summary>
        /// Forbids any UI while the key is being acquired, so the probe cannot prompt for a PIN or
        /// for token insertion.
        /// </summary>
        public const uint CRYPT_ACQUIRE_SILENT_FLAG = 0x00000040;

        /// <summary>
        /// The out values receive a provider or key handle and a flag that says whether the caller
        /// must free it.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptAcquireCertificatePrivateKey(
            IntPtr pCert,
            uint dwFlags,
            IntPtr pvParameters,
            out IntPtr phCryptProvOrNCryptKey,
            out uint pdwKeySpec,
            out bool pfCallerFreeProvOrNCryptKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        // Тихо проверяем наличие физически подключенного аппаратного токена (ГосСУОК/eToken/Rutoken)
        public static bool IsTokenPhysicallyInserted(X509Certificate2 cert)
        {
            // Reports whether the private key of cert can be reached without UI; success is
            // treated as the key medium being present.
            try
            {
                IntPtr hProv;
                uint keySpec;
                bool fCallerFree;
                bool success = CryptAcquireCertificatePrivateKey(
                    cert.Handle,
                    CRYPT_ACQUIRE_SILENT_FLAG,
                    IntPtr.Zero,
                    out hProv,
                    out keySpec,
                    out fCallerFree);

                if (success)
                {
                    // The handle is released only when the API says the caller owns it, and never
                    // when it is zero. A failure during release is ignored because the probe has
                    // already succeeded.
                    if (fCallerFree && hProv != IntPtr.Zero)
                    {
                        try { CryptReleaseContext(hProv, 0); } catch { }
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                // An exception, for example from reading cert.Handle, is reported as "not
                // inserted" instead of being passed on.
                return false;
            }
        }
    }

    // Настройка Edge IE Mode и реестровых политик
    public class EdgeHelper
    {
        /// <summary>
        /// Creates the app data folder if needed and returns the path of the IE-mode site list
        /// written by EnsureVatInEdgeIEMode.
        /// </summary>
        private static string GetSiteListXmlPath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Buhly");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "ie_site_list.xml");
        }

        /// <summary>
        /// Maps each listed domain's https scheme to zone 2 and sets fixed URL action values in
        /// that zone, all under HKCU. CreateSubKey makes missing keys, and calling again rewrites
        /// the same values.
        /// </summary>
        public static void EnsureTrustedSitesAndActiveX()
        {
            try
            {
                string[] sites = { "vat.gov.by", "ssf.gov.by", "nalog.gov.by", "e-pasluga.by", "nces.by" };
                foreach (var s in sites)
                {
                    using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + s))
                    {
                        if (k != null)
                        {
                            k.SetValue("https", 2, RegistryValueKind.DWord);
                        }
                    }
                }
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\2"))
                {
                    if (k != null)
                    {
                        // These four actions are set to 0 and "1004" to 1 in the same key; the
                        // values are kept as given.
                        string[] keys = { "1001", "1200", "1405", "2201" };
                        foreach (var key in keys)
                        {
                            k.SetValue(key, 0, RegistryValueKind.DWord);
                        }
                        k.SetValue("1004", 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true if either the Edge IE-mode policy points to an existing site-list file or
        /// the default profile's Preferences text contains both portal paths. Any error counts as
        /// not configured.
        /// </summary>
        public static bool IsVatConfigured()
        {
            try
            {
                using (var engineKey = Registry.CurrentUser.OpenSubKey(@"Software\Policies\Microsoft\Edge"))
                {
                    if (engineKey != null)
                    {
                        var level = engineKey.GetValue("InternetExplorerIntegrationLevel");
                        var listPath = engineKey.GetValue("InternetExplorerIntegrationSiteList") as string;
                        
                        // The policy DWORD comes back boxed as int, so the type test keeps a
                        // REG_SZ or missing value from matching.
                        if (level is int && (int)level == 1 && !string.IsNullOrEmpty(listPath))
                        {
                            var fullPath = listPath.StartsWith("file:///", StringComparison.OrdinalIgnoreCase) ? listPath.Substring(8).Replace('/', '\\') : listPath;
                            if (File.Exists(fullPath))
                            {
                                return true;
                            }
                        }
                    }
                }

                // Fallback check: a plain substring search of the Preferences JSON, matching the
                // test in EnsureVatInEdgeIEMode.
                string prefsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                    @"Microsoft\Edge\User Data\Default\Preferences");
                if (File.Exists(prefsPath))
                {
                    string json = File.ReadAllText(prefsPath, System.Text.Encoding.UTF8);
                    return json.Contains("vat.gov.by/mainPage") && json.Contains("vat.gov.by/eInvoice");
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Sets zones, writes a one-site IE11 site list and the Edge policies that point at it, and
        /// then, only while Edge is not running, edits Preferences directly. All errors are
        /// swallowed.
        /// </summary>
        public static void EnsureVatInEdgeIEMode()
        {
            try
            {
                // Проактивно вписываем госдомены в зоны "Надежные" и разрешаем ActiveX для надежной среды 2.
                EnsureTrustedSitesAndActiveX();

                // The site-list file is rewritten on every call, so its content always matches the
                // literal below.
                string listXmlPath = GetSiteListXmlPath();
                string content = "<site-list version=\"1\">\r\n" +
                    "  <created-by>\r\n" +
                    "    <tool>Buhly</tool>\r\n" +
                    "    <version>2.1.0.0</version>\r\n" +
                    "    <date-created>20261115</date-created>\r\n" +
                    "  </created-by>\r\n" +
                    "  <site url=\"vat.gov.by\">\r\n" +
                    "    <compat-mode>IE11</compat-mode>\r\n" +
                    "    <open-in allow-redirect=\"true\">IE11</open-in>\r\n" +
                    "  </site>\r\n" +
                    "</site-list>\r\n";
                File.WriteAllText(listXmlPath, content, System.Text.Encoding.UTF8);

                // The policy takes a URI, so backslashes become slashes; IsVatConfigured reverses
                // this.
                string fileUri = "file:///" + listXmlPath.Replace("\\", "/");

                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Policies\Microsoft\Edge"))
                {
                    if (key != null)
                    {
                        key.SetValue("InternetExplorerIntegrationLevel", 1, RegistryValueKind.DWord);
                        key.SetValue("InternetExplorerIntegrationSiteList", fileUri, RegistryValueKind.String);
                        key.SetValue("InternetExplorerIntegrationReloadInIEModeAllowed", 1, RegistryValueKind.DWord);
                    }
                }

                // Preferences is changed only when no msedge process exists, so a running Edge
                // does not overwrite the edit or read a half-written file.
                if (System.Diagnostics.Process.GetProcessesByName("msedge").Length == 0)
                {
                    string prefsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                        @"Microsoft\Edge\User Data\Default\Preferences");
                    
                    if (File.Exists(prefsPath))
                    {
                        string json = File.ReadAllText(prefsPath, System.Text.Encoding.UTF8);
                        bool isConfigured = json.Contains("vat.gov.by/mainPage") && json.Contains("vat.gov.by/eInvoice");

                        if (!isConfigured)
                        {
                            // Preferences.buhly.bak is created once, before the first edit, and an
                            // existing backup is never replaced.
                            string backupPath = prefsPath + ".buhly.bak";
                            if (!File.Exists(backupPath))
                            {
                                try { File.Copy(prefsPath, backupPath, false); } catch { }
                            }

                            string updatedJson = json;
                            
                            // The JSON is edited by exact text replacement, so it only matches
                            // compact JSON with no whitespace. An existing consumer_mode is
                            // switched on, or one is added as the first member of dual_engine.
                            if (updatedJson.Contains("\"consumer_mode\":{\"enabled_state\":0}"))
                            {
                                updatedJson = updatedJson.Replace("\"consumer_mode\":{\"enabled_state\":0}", "\"consumer_mode\":{\"enabled_state\":1}");
                            }
                            else if (!updatedJson.Contains("\"consumer_mode\"") && updatedJson.Contains("\"dual_engine\":{"))
                            {
                                updatedJson = updatedJson.Replace("\"dual_engine\":{", "\"dual_engine\":{\"consumer_mode\":{\"enabled_state\":1},");
                            }

                            // Six URL entries, with and without the trailing slash and for http
                            // and https, so that both paths checked by IsVatConfigured are
                            // present.
                            string sitesBlock = @"""http://vat.gov.by/mainPage/"":{""date_added"":""13600000000000000"",""engine"":2,""source"":3,""visit_state"":false,""visits_after_expiration"":0},""http://vat.gov.by/"":{""date_added"":""13600000000000000"",""engine"":2,""source"":3,""visit_state"":false,""visits_after_expiration"":0},""https://vat.gov.by/mainPage/"":{""date_added"":""13600000000000000"",""engine"":2,""source"":3,""visit_state"":false,""visits_after_expiration"":0},""https://vat.gov.by/"":{""date_added"":""13600000000000000"",""engine"":2,""source"":3,""visit_state"":false,""visits_after_expiration"":0},""https://vat.gov.by/eInvoice"":{""date_added"":""13600000000000000"",""engine"":2,""source"":3,""visit_state"":false,""visits_after_expiration"":0},""https://vat.gov.by/eInvoice/"":{""date_added"":""13600000000000000"",""engine"":2,""source"":3,""visit_state"":false,""visits_after_expiration"":0}";

                            // Tried in order: fill an empty user_list_data_1, prepend to a
                            // non-empty one, create it inside an empty dual_engine, or prepend it
                            // to a non-empty dual_engine. If none matches, only the consumer_mode
                            // change is written.
                            if (updatedJson.Contains("\"user_list_data_1\":{}"))
                            {
                                updatedJson = updatedJson.Replace("\"user_list_data_1\":{}", "\"user_list_data_1\":{" + sitesBlock + "}");
                            }
                            else if (updatedJson.Contains("\"user_list_data_1\":{"))
                            {
                                updatedJson = updatedJson.Replace("\"user_list_data_1\":{", "\"user_list_data_1\":{" + sitesBlock + ",");
                            }
                            else if (updatedJson.Contains("\"dual_engine\":{}"))
                            {
                                updatedJson = updatedJson.Replace("\"dual_engine\":{}", "\"dual_engine\":{\"user_list_data_1\":{" + sitesBlock + "}}");
                            }
                            else if (updatedJson.Contains("\"dual_engine\":{"))
                            {
                                updatedJson = updatedJson.Replace("\"dual_engine\":{", "\"dual_engine\":{\"user_list_data_1\":{" + sitesBlock + "},");
                            }

                            // If the result contains a dangling ",}" or ",]", the write is
                            // skipped, so a bad splice leaves the file as it was.
                            if (!updatedJson.Contains(",}") && !updatedJson.Contains(",]"))
                            {
                                File.WriteAllText(prefsPath, updatedJson, System.Text.Encoding.UTF8);
                            }
                        }
                    }
                }
            }
            catch { }
        }
    }

    // Инспектор окружения
    public class SystemDiagnoser
    {
        /// <summary>
        /// Checks fixed install locations in order and returns the first that exists; null means
        /// none of them exists.
        /// </summary>
        public static string FindNTClientPath()
        {
            string[] paths = {
                @"D:\Program Files\KP\NTClientSoftware\NTClientSoftware.exe",
                @"C:\Program Files\KP\NTClientSoftware\NTClientSoftware.exe",
                @"C:\Program Files (x86)\KP\NTClientSoftware\NTClientSoftware.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"KP\NTClientSoftware\NTClientSoftware.exe")
            };
            foreach (var p in paths) if (File.Exists(p)) return p;
            return null;
        }

        /// <summary>
        /// Prefers the version text in components.xml next to the executable, then the file's
        /// version resource, and otherwise returns the generic "installed" text.
        /// </summary>
        public static string GetNTClientVersion()
        {
            string path = FindNTClientPath();
            if (path == null) return "Не установлена";
            try
            {
                string componentsXmlPath = Path.Combine(Path.GetDirectoryName(path), "components.xml");
                if (File.Exists(componentsXmlPath))
                {
                    var lines = File.ReadAllLines(componentsXmlPath);
                    foreach (var line in lines)
                    {
                        if (line.Contains("<ApplicationVersion>"))
                        {
                            // A line such as "  <ApplicationVersion>1.2.3</ApplicationVersion>"
                            // gives "v1.2.3"; only the first matching line is used.
                            string ver = line.Replace("<ApplicationVersion>", "").Replace("</ApplicationVersion>", "").Trim();
                            return "v" + ver;
                        }
                    }
                }
                var fvi = FileVersionInfo.GetVersionInfo(path);
                if (!string.IsNullOrEmpty(fvi.FileVersion) && fvi.FileVersion != "0.0.0.0")
                    return "v" + fvi.FileVersion;
            }
            catch { }
            return "Установлена (версия не определена)";
        }

        /// <summary>
        /// Same first-match search as FindNTClientPath over three fixed paths, with null when none
        /// exists.
        /// </summary>
        public static string FindAvTunProxyPath()
        {
            string[] paths = {
                @"C:\Program Files\Avest\AvTunProxy\avtunproxy.exe",
                @"C:\Program Files (x86)\Avest\AvTunProxy\avtunproxy.exe",
                @"D:\Program Files\Avest\AvTunProxy\avtunproxy.exe"
            };
            foreach (var p in paths) if (File.Exists(p)) return p;
            return null;
        }

        /// <summary>
        /// Reads the first line of a "version" file beside the executable, then the file version
        /// resource. An empty version file throws on [0], and the catch then skips the resource
        /// fallback as well.
        /// </summary>
        public static string GetAvTunProxyVersion()
        {
            string path = FindAvTunProxyPath();
            if (path == null) return "Не установлена";
            try
            {
                var versionFilePath = Path.Combine(Path.GetDirectoryName(path), "version");
                if (File.Exists(versionFilePath))
                {
                    string ver = File.ReadAllLines(versionFilePath)[0].Trim();
                    return "v" + ver;
                }
                var fvi = FileVersionInfo.GetVersionInfo(path);
                if (!string.IsNullOrEmpty(fvi.FileVersion))
                    return "v" + fvi.FileVersion;
            }
            catch { }
            return "Установлена (версия не определена)";
        }

        /// <summary>
        /// True if any known folder or either the native or WOW6432Node registry key exists; errors
        /// give false.
        /// </summary>
        public static bool IsAvestInstalled()
        {
            try
            {
                string[] paths = {
                    @"C:\Program Files (x86)\Avest",
                    @"C:\Program Files\Avest",
                    @"C:\ProgramData\Avest"
                };
                foreach (var p in paths)
                {
                    if (Directory.Exists(p)) return true;
                }

                using (var key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Avest\Avest CSP"))
                {
                    if (key1 != null) return true;
                }
                using (var key2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Avest\Avest CSP"))
                {
                    if (key2 != null) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// A non-comment line counts if its lower-cased text contains any listed domain fragment
        /// anywhere, including in the IP column or a trailing comment.
        /// </summary>
        private static bool IsGovDomainLine(string line)
        {
            if (string.IsNullOrEmpty(line) || line.StartsWith("#")) return false;
            string lower = line.ToLowerInvariant();
            return lower.Contains(".gov.by") ||
                   lower.Contains("nces.by") ||
                   lower.Contains("e-pasluga.by") ||
                   lower.Contains("bgs.by") ||
                   lower.Contains("skko.by");
        }

        /// <summary>
        /// Collects portal-domain entries from the hosts file. It returns false with the list in
        /// details if any are found, and true if the file is missing or has none.
        /// </summary>
        public static bool CheckHostsFile(out string details)
        {
            try
            {
                string hostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
                if (!File.Exists(hostsPath))
                {
                    details = "Файл hosts не найден (по умолчанию) ✓";
                    return true;
                }

                var lines = File.ReadAllLines(hostsPath);
                var blockedDomains = new List<string>();
                
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (IsGovDomainLine(trimmed))
                    {
                        var parts = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        string domain = parts.Length >= 2 ? parts[1] : trimmed;
                        if (!blockedDomains.Contains(domain)) blockedDomains.Add(domain);
                    }
                }

                if (blockedDomains.Count > 0)
                {
                    details = "Блокировка в hosts: " + string.Join(", ", blockedDomains);
                    return false;
                }

                details = "Чист (подмен госдоменов нет) ✓";
                return true;
            }
            catch (Exception ex)
            {
                // A read failure still returns true, with the exception message in details, so
                // callers such as RepairAll do not attempt a clean.
                details = "Ошибка чтения: " + ex.Message;
                return true;
            }
        }

        /// <summary>
        /// Removes every line that IsGovDomainLine matches and writes the rest back, first directly
        /// and then through an elevated shell copy. Returns true when nothing needed changing or
        /// the write succeeded.
        /// </summary>
        public static bool CleanHostsFile()
        {
            try
            {
                string hostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
                if (!File.Exists(hostsPath)) return true;

                // The test is done on the trimmed line, but the untrimmed line is kept, so
                // surviving lines keep their original spacing.
                var lines = File.ReadAllLines(hostsPath, Encoding.UTF8);
                var cleanedLines = new List<string>();
                bool changed = false;

                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (IsGovDomainLine(trimmed))
                    {
                        changed = true;
                        continue;
                    }
                    cleanedLines.Add(line);
                }

                // No matching lines means no backup, no temp file and no write.
                if (!changed) return true;

                var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Buhly");
                if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);

                string backupPath = Path.Combine(dataDir, "hosts.buhly.bak");
                if (!File.Exists(backupPath))
                {
                    try { File.Copy(hostsPath, backupPath, false); } catch { }
                }

                // The cleaned text is staged in the app folder as UTF-8 without a BOM, so the
                // elevated copy can read it from a path the user can write to.
                string tempPath = Path.Combine(dataDir, "hosts.clean");
                File.WriteAllLines(tempPath, cleanedLines.ToArray(), new UTF8Encoding(false));

                try
                {
                    File.Copy(tempPath, hostsPath, true);
                    // The DNS cache is flushed so removed hosts entries stop resolving without
                    // waiting for the cache to expire.
                    Process.Start(new ProcessStartInfo("ipconfig", "/flushdns") { CreateNoWindow = true, UseShellExecute = false });
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    // Copying into the system folder usually needs admin rights, so the same copy
                    // and flush run through cmd with the "runas" verb, which requires
                    // UseShellExecute.
                    var startInfo = new ProcessStartInfo("cmd.exe", "/c copy /y \"" + tempPath + "\" \"" + hostsPath + "\" & ipconfig /flushdns");
                    startInfo.UseShellExecute = true;
                    startInfo.Verb = "runas";
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    
                    var p = Process.Start(startInfo);
                    if (p != null) p.WaitForExit(10000);
                    
                    // The elevated copy's exit code is not read; the result is checked by scanning
                    // hosts again, which also covers a refused elevation prompt or a wait longer
                    // than 10 s.
                    return CheckHostsFile(out _);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Compares the HTTP Date header of the first URL that answers with the local UTC clock.
        /// Skew above 180 s fails, and no usable response from either URL gives false.
        /// </summary>
        public static bool CheckTimeSync(out string details)
        {
            string[] testUrls = { "https://www.nbrb.by/api/exrates/rates/431", "http://vat.gov.by/mainPage/" };
            foreach (var url in testUrls)
            {
                try
                {
                    Program.ConfigureSafeTls();
                    
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "GET";
                    // A 2 s timeout per URL keeps the worst case near 4 s; a failing URL moves on
                    // to the next one.
                    req.Timeout = 2000;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        string dateHeader = resp.Headers["Date"];
                        DateTime serverTime;
                        if (!string.IsNullOrEmpty(dateHeader) && DateTime.TryParse(dateHeader, out serverTime))
                        {
                            // Example: a header of 12:00:00 GMT and a local UTC of 12:04:00 give
                            // 240 s, which is above 180, so the check fails.
                            double diffSeconds = Math.Abs((DateTime.UtcNow - serverTime.ToUniversalTime()).TotalSeconds);
                            if (diffSeconds > 180)
                            {
                                details = $"Рассинхрон {(int)diffSeconds} сек! (часы спешат/отстают)";
                                return false;
                            }
                            else
                            {
                                details = $"{DateTime.Now:HH:mm:ss} (рассинхрон {(int)diffSeconds} с) ✓";
                                return true;
                            }
                        }
                    }
                }
                catch { }
            }
            details = "Нет ответа сервера для сверки часов ⚠\uFE0F";
            return false;
        }

        public static bool IsPort8084Healthy()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var result = client.BeginConnect("127.0.0.1", 8084, null, null);
                    var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(500));
                    if (!success) return false;
                    client.EndConnect(result);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool IsAvTunProxyRunning()
        {
            Process[] processes = Process.GetProcessesByName("avtunproxy");
            return processes.Length > 0;
        }

        /// <summary>
        /// Reads the same byte and bit of DefaultConnectionSettings that EnablePac sets; a short or
        /// missing blob counts as off.
        /// </summary>
        public static bool IsPacEnabled()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", false))
                {
                    if (key != null)
                    {
                        byte[] data = key.GetValue("DefaultConnectionSettings") as byte[];
                        if (data != null && data.Length > 8)
                        {
                            return (data[8] & 0x08) != 0;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Only certificates whose private key can be reached silently right now.
        /// </summary>
        public static List<CertInfo> GetConnectedGovCertificates()
        {
            return GetAllGovCertificates(true);
        }

        /// <summary>
        /// Plain substring test on the issuer; a null issuer throws.
        /// </summary>
        public static bool IsGovIssuer(string issuer)
        {
            return issuer.Contains("ГосСУОК") || issuer.Contains("pki.gov.by") || issuer.Contains("НЦЭУ");
        }

        /// <summary>
        /// Scans the current user's personal store for certificates with a matching issuer. It
        /// probes each key silently, optionally drops the absent ones, and builds a CertInfo from
        /// fields parsed out of the subject text.
        /// </summary>
        public static List<CertInfo> GetAllGovCertificates(bool requirePhysicalUsb)
        {
            var list = new List<CertInfo>();
            try
            {
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                foreach (var cert in store.Certificates)
                {
                    var issuer = cert.Issuer;
                    if (IsGovIssuer(issuer))
                    {
                        // The probe runs for every matching certificate, even when
                        // requirePhysicalUsb is false, so IsPhysicallyConnected is always filled
                        // in.
                        bool isPhysicallyInserted = CryptoHelper.IsTokenPhysicallyInserted(cert);
                        if (requirePhysicalUsb && !isPhysicallyInserted) continue;

                        string subjectName = cert.SubjectName.Name;
                        string org = "";
                        string lname = "";
                        string egr = "";

                        // Each field is the text after the first "O=", "SN=" or "41=" up to the
                        // next separator. For example, from "CN=X, O=\"Firm\", SN=Surname, C=BY"
                        // this gives org Firm and lname Surname.
                        if (subjectName.Contains("O="))
                        {
                            var parts = subjectName.Split(new[] { "O=" }, StringSplitOptions.None);
                            if (parts.Length > 1)
                            {
                                org = parts[1].Split(new[] { ", " }, StringSplitOptions.None)[0].Trim().Trim('"');
                            }
                        }

                        if (subjectName.Contains("SN="))
                        {
                            var parts = subjectName.Split(new[] { "SN=" }, StringSplitOptions.None);
                            if (parts.Length > 1)
                            {
                                lname = parts[1].Split(new[] { "," }, StringSplitOptions.None)[0].Trim().Trim('"');
                            }
                        }

                        if (subjectName.Contains("41="))
                        {
                            var parts = subjectName.Split(new[] { "41=" }, StringSplitOptions.None);
                            if (parts.Length > 1)
                            {
                                egr = parts[1].Split(new[] { "," }, StringSplitOptions.None)[0].Trim().Trim('"');
                            }
                        }

                        // Without an O= field the friendly name is used, then a fixed label, so
                        // OrgName is never empty.
                        if (string.IsNullOrEmpty(org))
                        {
                            org = cert.FriendlyName;
                            if (string.IsNullOrEmpty(org)) org = "Сертификат ГосСУОК";
                        }
                        org = org.Replace("\"\"", "\"");

                        // PersonName joins SN and the 41 value with a space and trims it, so it is
                        // empty when both are missing.
                        string person = (lname + " " + egr).Trim();
                        // IsCompany is a substring test on the lower-cased organisation name, so
                        // any name containing one of the listed fragments counts.
                        bool isCorp = (org.ToLower().Contains("общество") || org.ToLower().Contains("ооо") || org.ToLower().Contains("зао") || org.ToLower().Contains("оао") || org.ToLower().Contains("чуп"));
                        // TimeSpan.Days truncates: NotAfter 10 days 5 hours ahead gives 10, and 5
                        // hours ahead gives 0.
                        int days = (cert.NotAfter - DateTime.Now).Days;

                        list.Add(new CertInfo
                        {
                            Thumbprint = cert.Thumbprint ?? org + "_" + cert.NotAfter.Ticks,
                            OrgName = org,
                            PersonName = person,
                            ValidTo = cert.NotAfter,
                            DaysRemaining = days,
                            IsValid = days > 0,
                            IsCompany = isCorp,
                            IsPhysicallyConnected = isPhysicallyInserted,
                            LastSeen = DateTime.Now.ToString("dd.MM.yyyy HH:mm")
                        });
                    }
                }
                // The store is not closed if an exception happens inside the loop; the
                // certificates gathered so far are still returned.
                store.Close();
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Returns a comma-separated list of running processes by name, with EDeclaration shown
        /// under its display label; an empty string means none.
        /// </summary>
        public static string GetRunningConflictingApps()
        {
            var conflicting = new List<string>();
            string[] procs = { "EDeclaration", "MngCert" };
            foreach (var p in procs)
            {
                try { if (Process.GetProcessesByName(p).Length > 0) conflicting.Add(p == "EDeclaration" ? "АРМ Плательщик" : p); } catch { }
            }
            return string.Join(", ", conflicting);
        }

        public static void CheckAndResolveProcessConflicts()
        {
        }

        /// <summary>
        /// Asks NTClientSoftware windows to close, waiting up to 1.2 s each, then starts it again.
        /// It starts the tunnel proxy if absent, enables the PAC and zones, cleans hosts if needed,
        /// and finally polls port 8084.
        /// </summary>
        public static void RepairAll()
        {
            foreach (var p in Process.GetProcessesByName("NTClientSoftware"))
            {
                // CloseMainWindow only sends a close request; a process without a window is left
                // running, and the restart below may then start a second instance.
                try { if (p.CloseMainWindow()) p.WaitForExit(1200); } catch { }
            }

            // A short pause gives closing instances time to release their resources before the new
            // start.
            System.Threading.Thread.Sleep(400);

            var path = FindNTClientPath();
            if (path != null)
            {
                try
                {
                    var startInfo = new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path) };
                    Process.Start(startInfo);
                }
                catch { }
            }

            if (!IsAvTunProxyRunning())
            {
                var avPath = FindAvTunProxyPath();
                if (avPath != null)
                {
                    try
                    {
                        var startInfo = new ProcessStartInfo(avPath) { WorkingDirectory = Path.GetDirectoryName(avPath) };
                        Process.Start(startInfo);
                    }
                    catch { }
                }
            }

            WinINetHelper.EnablePac("http://127.0.0.1:10224/proxy.pac");
            
            EdgeHelper.EnsureTrustedSitesAndActiveX();

            if (!CheckHostsFile(out _))
            {
                CleanHostsFile();
            }

            // Up to 8 tries of a connect of at most 500 ms plus a 500 ms sleep, about 8 s at most;
            // the method returns silently whether or not the port comes up.
            for (int i = 0; i < 8; i++)
            {
                if (IsPort8084Healthy()) return;
                System.Threading.Thread.Sleep(500);
            }
        }
    }
}
