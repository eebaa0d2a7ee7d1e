// Stand-in for the AutoUpdater.NET package (not served by NuGet), written from its callers.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        private static int _running;

        /// <summary>
        /// Checks the app cast (&lt;item&gt;&lt;version/&gt;&lt;url/&gt;&lt;/item&gt;) in the background; when it
        /// names a newer version than the running program's, asks the user and opens the download url.
        /// Returns at once; failures are only traced. A check already running makes this call do nothing.
        /// </summary>
        public static void Start(string appCastUrl)
        {
            if (Interlocked.Exchange(ref _running, 1) == 1)
            {
                return;
            }
            Task.Run(() =>
            {
                try
                {
                    string xml;
                    using (var client = new WebClient())
                    {
                        xml = client.DownloadString(appCastUrl);
                    }
                    var item = XDocument.Parse(xml).Root.DescendantsAndSelf("item").First();
                    var version = new Version(item.Element("version").Value.Trim());
                    var url = item.Element("url").Value.Trim();
                    var current = Assembly.GetEntryAssembly()?.GetName().Version;
                    if (current != null && version > current &&
                        MessageBox.Show($"Version {version} is available; you have version {current}. Download it now?",
                            "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        Process.Start(url);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning($"Update check failed: {ex.Message}");
                }
                finally
                {
                    _running = 0;
                }
            });
        }
    }
}
