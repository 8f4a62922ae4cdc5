using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

namespace DesktopServices
{
    /// <summary>
    /// The updater that Main fills and starts: four endless workers that read the updater file on
    /// the update server and keep the intervals, the news page, the program and the booking
    /// client's files current.
    /// </summary>
    public class Service
    {
        public string smartpointFolder;

        public string clientID;

        public string myPCC;

        public string myCity;

        public string updaterFile;

        public string lastFlash;

        public int updateInterval;

        public int flashInterval;

        public Version currentVersion;

        public string updateDomain;

        /// <summary>
        /// Takes the check interval and the news interval from the updater file. It keeps its own
        /// starting argument as its interval.
        /// </summary>
        public void CheckInterval(object intervalObj)
        {
            Repeat(intervalObj, () => (int)intervalObj, delegate
            {
                XmlDocument updater = GetUpdater();
                updateInterval = int.Parse(updater.SelectSingleNode("/updater/updateInterval").InnerText);
                flashInterval = int.Parse(updater.SelectSingleNode("/updater/flashInterval").InnerText);
            });
        }

        /// <summary>
        /// Opens the news window, this program in "advert" mode, once for each new flash address.
        /// </summary>
        public void CheckFlash(object intervalObj)
        {
            Repeat(intervalObj, () => flashInterval, delegate
            {
                string flash = GetUpdater().SelectSingleNode("/updater/flash").InnerText;
                if (flash != string.Empty && flash != lastFlash)
                {
                    lastFlash = flash;
                    Process.Start(Assembly.GetEntryAssembly().Location, "advert " + flash);
                }
            });
        }

        /// <summary>
        /// When the server has a higher version, downloads it into its own folder and starts that
        /// copy in "newver" mode, which waits for this process to end and installs itself here.
        /// </summary>
        public void CheckForNewVersion(object intervalObj)
        {
            Repeat(intervalObj, () => updateInterval, delegate
            {
                if (new Version(GetUpdater().SelectSingleNode("/updater/version").InnerText) <= currentVersion)
                {
                    return;
                }
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                string copy = Path.Combine(folder, "update") + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(copy);
                using (WebClient client = new WebClient())
                {
                    // Not named desktop.exe: the newver mode waits until no "desktop" process is left.
                    client.DownloadFile(updateDomain + "Desktop.exe", copy + "DesktopUpdate.exe");
                    client.DownloadFile(updateDomain + "desktopservice.dll", copy + "Desktopservice.dll");
                }
                // The copy runs with this program's settings.
                File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, copy + "DesktopUpdate.exe.config", overwrite: true);
                // A backslash before the closing quote would escape it, so a trailing one is doubled.
                string arguments = "newver \"" + (folder.EndsWith("\\") ? folder + "\\" : folder) + "\"";
                if (!string.IsNullOrEmpty(lastFlash))
                {
                    arguments += " " + lastFlash;
                }
                Process.Start(copy + "DesktopUpdate.exe", arguments);
                Environment.Exit(0);
            });
        }

        /// <summary>
        /// Downloads each listed file into the booking client's folder when it is missing there or
        /// its MD5 differs. A .dll that is in use is staged as .dll.tmp in pendingupdates.txt,
        /// which Main's FinishPendingTasks applies at the next start.
        /// </summary>
        public void CheckForNewFiles(object intervalObj)
        {
            Repeat(intervalObj, () => updateInterval, delegate
            {
                foreach (XmlElement file in GetUpdater().SelectNodes("/updater/file"))
                {
                    string name = file.GetAttribute("name");
                    string path = smartpointFolder + name;
                    if (File.Exists(path) && string.Equals(MD5Of(path), file.GetAttribute("md5"), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    byte[] data;
                    using (WebClient client = new WebClient())
                    {
                        data = client.DownloadData(updateDomain + name);
                    }
                    try
                    {
                        File.WriteAllBytes(path, data);
                    }
                    catch when (path.ToLower().EndsWith(".dll"))
                    {
                        File.WriteAllBytes(path + ".tmp", data);
                        File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "pendingupdates.txt", path + ".tmp\r\n");
                    }
                }
            });
        }

        /// <summary>
        /// Sleeps the given interval, then runs one pass and swallows its errors, forever; each
        /// later sleep takes the interval that nextInterval reads then.
        /// </summary>
        private static void Repeat(object intervalObj, Func<int> nextInterval, Action pass)
        {
            int interval = (int)intervalObj;
            while (true)
            {
                Thread.Sleep(interval);
                try
                {
                    pass();
                }
                catch
                {
                }
                interval = nextInterval();
            }
        }

        private XmlDocument GetUpdater()
        {
            XmlDocument updater = new XmlDocument();
            using (WebClient client = new WebClient())
            {
                updater.LoadXml(client.DownloadString(updateDomain + updaterFile));
            }
            return updater;
        }

        private static string MD5Of(string path)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty);
            }
        }
    }
}
