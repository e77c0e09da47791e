/*
 * Keeps a per-user tab-separated file of certificates seen so far and merges it with the
 * certificates detected now. MergeAndGetAll loads the file, marks every stored entry as not
 * connected, overlays the fresh entries keyed by thumbprint, sorts the result and writes it back
 * unless the load failed. All three public methods take the same lock, and MergeAndGetAll calls
 * the other two while holding it, which works because C# locks are reentrant on one thread. Each
 * line holds six fields: thumbprint, organisation, person, expiry ticks, a 1/0 company flag and a
 * last-seen text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace GovPortalsApp
{
    public static class CertRegistryManager
    {
        /// <summary>
        /// Guards both the file and _lastLoadFailed, so a load and the save that depends on its
        /// outcome cannot interleave with another thread's calls.
        /// </summary>
        private static readonly object _syncLock = new object();
        // Set when the last LoadRegistry could not read an existing file; the merge then keeps that file.
        private static bool _lastLoadFailed;

        /// <summary>
        /// Creates the folder under local application data on first use, so the later write in
        /// SaveRegistry always has a directory.
        /// </summary>
        private static string GetRegistryFilePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string dir = Path.Combine(appData, "Jalrovel");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "cert_registry.tsv");
        }

        public static List<CertInfo> LoadRegistry()
        {
            lock (_syncLock)
            {
                List<CertInfo> list = new List<CertInfo>();
                // Reset on every call, so one earlier failure does not block saving for the rest
                // of the run.
                _lastLoadFailed = false;
                try
                {
                    string path = GetRegistryFilePath();
                    // A missing file is not a failure: the list is empty and the flag stays false,
                    // so the first merge creates the file.
                    if (!File.Exists(path)) return list;

                    string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                    foreach (string line in lines)
                    {
                        if (string.IsNullOrEmpty(line)) continue;
                        string[] parts = line.Split('\t');
                        // Lines with fewer than six fields or a non-numeric tick field are skipped
                        // on their own and do not set the failure flag.
                        if (parts.Length >= 6)
                        {
                            long toTicks;
                            if (long.TryParse(parts[3], out toTicks))
                            {
                                DateTime validTo = new DateTime(toTicks);
                                // TimeSpan.Days truncates toward zero: an expiry 12 hours ahead
                                // gives 0 and so IsValid false, and one 36 hours ago gives -1.
                                int days = (validTo - DateTime.Now).Days;

                                // Connection state is never stored, so loaded entries always start
                                // as not connected.
                                list.Add(new CertInfo
                                {
                                    Thumbprint = parts[0],
                                    OrgName = parts[1],
                                    PersonName = parts[2],
                                    ValidTo = validTo,
                                    DaysRemaining = days,
                                    IsValid = days > 0,
                                    IsCompany = parts[4] == "1",
                                    IsPhysicallyConnected = false,
                                    LastSeen = parts[5]
                                });
                            }
                        }
                    }
                }
                catch { _lastLoadFailed = true; }
                // After an exception the list still holds the lines parsed before it, but the flag
                // stops MergeAndGetAll from saving.
                return list;
            }
        }

        public static void SaveRegistry(List<CertInfo> items)
        {
            lock (_syncLock)
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (CertInfo cert in items)
                    {
                        // Tabs become spaces and line breaks are dropped so each entry reads back
                        // as one line of six fields.
                        string thumb = (cert.Thumbprint ?? "").Replace("\t", " ").Replace("\r", "").Replace("\n", "");
                        string org = (cert.OrgName ?? "").Replace("\t", " ").Replace("\r", "").Replace("\n", "");
                        string person = (cert.PersonName ?? "").Replace("\t", " ").Replace("\r", "").Replace("\n", "");
                        string lastSeen = (cert.LastSeen ?? "").Replace("\t", " ");
                        // Ticks are written as a plain long, matching long.TryParse in
                        // LoadRegistry; the CRLF ending is split by ReadAllLines.
                        sb.AppendFormat("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\r\n",
                            thumb,
                            org,
                            person,
                            cert.ValidTo.Ticks,
                            cert.IsCompany ? "1" : "0",
                            lastSeen);
                    }
                    File.WriteAllText(GetRegistryFilePath(), sb.ToString(), Encoding.UTF8);
                }
                catch { }
            }
        }

        public static List<CertInfo> MergeAndGetAll(List<CertInfo> freshCerts)
        {
            lock (_syncLock)
            {
                // Keys compare ordinally ignoring case, so "AB12" and "ab12" collapse into one
                // entry.
                Dictionary<string, CertInfo> dictionary = new Dictionary<string, CertInfo>(StringComparer.OrdinalIgnoreCase);

                List<CertInfo> persisted = LoadRegistry();
                foreach (CertInfo c in persisted)
                {
                    if (!string.IsNullOrEmpty(c.Thumbprint))
                    {
                        c.IsPhysicallyConnected = false;
                        dictionary[c.Thumbprint] = c;
                    }
                }

                if (freshCerts != null)
                {
                    foreach (CertInfo c in freshCerts)
                    {
                        // A fresh entry without a thumbprint gets a key from its organisation name
                        // and expiry ticks, e.g. "Org" and 5 give "Org_5"; writing it back into
                        // Thumbprint keeps the saved file and later merges on the same key.
                        string key = !string.IsNullOrEmpty(c.Thumbprint) ? c.Thumbprint : (c.OrgName + "_" + c.ValidTo.Ticks);
                        c.Thumbprint = key;
                        // Fresh entries replace stored ones with the same key, so their values,
                        // including connection state, win.
                        dictionary[key] = c;
                    }
                }

                List<CertInfo> merged = new List<CertInfo>(dictionary.Values);
                // Connected certificates come first, then fewest days remaining: connected with 30
                // days, then disconnected with -2, then disconnected with 10.
                merged.Sort(delegate(CertInfo a, CertInfo b)
                {
                    if (a.IsPhysicallyConnected != b.IsPhysicallyConnected)
                        return a.IsPhysicallyConnected ? -1 : 1;
                    return a.DaysRemaining.CompareTo(b.DaysRemaining);
                });

                // Saving after a failed load would replace an unreadable file with only the fresh
                // certificates.
                if (!_lastLoadFailed) SaveRegistry(merged);
                return merged;
            }
        }
    }
}
