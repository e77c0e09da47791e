/*
 * Fetches two official exchange rates from the nbrb.by web API on a thread-pool thread and reports
 * them as one text line through a callback. The callback runs on that worker thread, not on the
 * caller's thread, and only when both rates were found.
 */
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GovPortalsApp
{
    public static class NbrbRatesHelper
    {
        private static string ExtractRate(string json)
        {
            // Takes the first run of digits and dots after the key; null input is matched as an
            // empty string and yields null.
            Match m = Regex.Match(json ?? "", "\"Cur_OfficialRate\"\\s*:\\s*([0-9.]+)");
            return m.Success ? m.Groups[1].Value : null;
        }

        public static void FetchRatesAsync(Action<string> onLoaded)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Any exception is swallowed here, so a failed download or parse means onLoaded is
                // never called.
                try
                {
                    Program.ConfigureSafeTls();
                    string usd = null;
                    string rub = null;

                    using (WebClient wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        usd = ExtractRate(wc.DownloadString("https://www.nbrb.by/api/exrates/rates/431"));
                        rub = ExtractRate(wc.DownloadString("https://www.nbrb.by/api/exrates/rates/456"));
                    }

                    if (!string.IsNullOrEmpty(usd) && !string.IsNullOrEmpty(rub) && onLoaded != null)
                    {
                        onLoaded("НБРБ: USD " + usd + "  •  100 RUB " + rub);
                    }
                }
                catch { }
            });
        }
    }
}
