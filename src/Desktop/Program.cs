/*
 * Starts a desktop launcher that acts on its first argument: it shows a web page in a window,
 * copies itself into another folder and restarts from there, or records a page address and starts
 * without killing processes. With no argument and no administrator rights, it relaunches itself
 * elevated. In the normal path it reads ini values, starts the city and PCC lookups, and finishes
 * file swaps left from an earlier run. It then ends older copies of itself, restarts the viewpoint
 * process set, repairs shortcuts and waits for the lookups. Last, it copies the static fields into
 * a Service, queues background loops and runs a message loop with no form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DesktopServices;
using IWshRuntimeLibrary;
using LOCATIONMGRLib;

namespace Desktop
{
    /// <summary>
    /// Process-wide launcher state. Startup fills these fields from the ini file, arguments and
    /// the two background lookups, before Main copies them into the Service.
    /// </summary>
    internal static class Program
    {
        private static Dirs lo = new Dirs();

        private static string clientID;

        /// <summary>
        /// Read from the ini with the default "ZZZZ" when the key is missing, then replaced by
        /// CheckPCC before the Service receives it.
        /// </summary>
        private static string myPCC;

        /// <summary>
        /// Holds an argument that begins with "https:" and is handed to the Service unchanged;
        /// otherwise it stays empty.
        /// </summary>
        private static string lastFlash = string.Empty;

        private static string updateDomain = Properties.Settings.Default.UpdateDomain;

        private static string smartpointFolder = string.Empty;

        /// <summary>
        /// Every path that runs the lookups replaces this: CheckCITY sets a matched code, "XXXX" or
        /// "YYYY".
        /// </summary>
        private static string myCity = "SGN";

        /// <summary>
        /// Changed by CheckCITY only for the cities PNH and VTE; any other city keeps this file
        /// name.
        /// </summary>
        private static string updaterFile = "updater.xml";

        /// <summary>
        /// Milliseconds, passed as the state of the Service's two update work items: 30000 is 30
        /// seconds.
        /// </summary>
        private static int updateInterval = 30000;

        /// <summary>
        /// Milliseconds, passed as the state of the Service's CheckFlash work item: 60000 is one
        /// minute.
        /// </summary>
        private static int flashInterval = 60000;

        private static Version currentVersion;

        /// <summary>
        /// Copies at most nSize - 1 characters plus a terminator into the buffer, and copies
        /// lpDefault when the key is absent.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

        [DllImport("kernel32.dll")]
        private static extern int WritePrivateProfileStringA(string lpAppName, string lpKeyName, string lpString, string lpFileName);

        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // Stays true unless the first argument begins with "https:", so that launch leaves
                // running processes alone and does not restart viewpoint.exe.
                bool killOtherProcess = true;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(defaultValue: false);
                // If the file version is missing or cannot be parsed, this throws, and the outer
                // catch returns before Application.Run, so the process ends silently.
                currentVersion = Version.Parse(FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion);
                if (File.Exists(lo.SWDIR + "SmartpointFolder.txt"))
                {
                    smartpointFolder = File.ReadAllText(lo.SWDIR + "SmartpointFolder.txt");
                    // Keeps the path only up to and including its last backslash: "C:\A\B\app.exe"
                    // becomes "C:\A\B\"; text with no backslash becomes empty.
                    smartpointFolder = smartpointFolder.Substring(0, smartpointFolder.LastIndexOf(@"\") + 1);
                }
                // With capacity 30, ini values longer than 29 characters are cut short; the same
                // buffer is reused for the PCC read.
                StringBuilder retVal = new StringBuilder(30);
                GetPrivateProfileString("DefaultConnection", "Client Identifier", "", retVal, retVal.Capacity, lo.MachineDir + "dat32com.ini");
                clientID = retVal.ToString();
                GetPrivateProfileString("DefaultConnection", "PCC", "ZZZZ", retVal, retVal.Capacity, lo.MachineDir + "dat32com.ini");
                myPCC = retVal.ToString();
                // If the identity check throws, this stays false, and a launch without arguments
                // tries to relaunch elevated.
                bool isElevated = false;
                try
                {
                    WindowsIdentity identity = WindowsIdentity.GetCurrent();
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    isElevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch
                {
                }
                if (args.Length != 0)
                {
                    // Dispatches on the first six characters of the lower-cased first argument;
                    // one that matches none of the three prefixes, such as "elevated", goes on to
                    // normal startup.
                    if (args[0].ToLower().Substring(0, 6) != "advert")
                    {
                        if (args[0].ToLower().Substring(0, 6) != "newver")
                        {
                            if (args[0].ToLower().Substring(0, 6) == "https:")
                            {
                                lastFlash = args[0];
                                killOtherProcess = false;
                            }
                        }
                        else
                        {
                            // Polls every 100 ms until no process named "desktop" remains before
                            // it overwrites the copies in the target folder.
                            while (Process.GetProcessesByName("desktop").Length != 0)
                            {
                                Thread.Sleep(100);
                            }
                            // args[1] has file names appended directly, so it must end with a path
                            // separator.
                            File.Copy(Application.ExecutablePath, args[1] + "Desktop.exe", overwrite: true);
                            File.Copy(Application.StartupPath + @"\desktopservice.dll", args[1] + "Desktopservice.dll", overwrite: true);
                            if (args.Length > 2)
                            {
                                Process.Start(args[1] + "desktop.exe", args[2]);
                            }
                            else
                            {
                                // Passing "https:" makes the new copy take the "https:" branch, so
                                // it keeps other processes running and stores "https:" as
                                // lastFlash.
                                Process.Start(args[1] + "desktop.exe", "https:");
                            }
                            return;
                        }
                    }
                    else
                    {
                        // Returns after the window closes; ShowFlash runs its own modal loop, so
                        // Application.Run is never reached here.
                        ShowFlash(args[1]);
                        return;
                    }
                }
                else if (!isElevated)
                {
                    try
                    {
                        // Restarts this executable with the "runas" verb and the argument
                        // "elevated", then returns; if the start fails or the user declines, the
                        // exception is swallowed and startup continues without elevation.
                        ProcessStartInfo pInfo = new ProcessStartInfo();
                        pInfo.WorkingDirectory = Application.StartupPath;
                        pInfo.FileName = Assembly.GetEntryAssembly().CodeBase;
                        pInfo.Verb = "runas";
                        pInfo.Arguments = "elevated";
                        Process.Start(pInfo);
                        return;
                    }
                    catch
                    {
                    }
                }
                // The lookups run in parallel with the steps below. The Service is filled only
                // after both have ended, so it gets the looked-up city, PCC and updater file.
                Task lookups = Task.WhenAll(Task.Run(CheckCITY), Task.Run(CheckPCC));
                // An interval of 1 makes CheckSSLServiceStatus sleep 1 ms, check the service once
                // and return.
                CheckSSLServiceStatus(1);
                FinishPendingTasks();
                KillDesktopProcesses();
                KillGalileoProcesses(killOtherProcess);
                ChangeShortcut();
                // Task.Run with an async delegate returns a task for the whole lookup, so this
                // wait also covers the HTTP responses, not just their start.
                lookups.Wait();
                Service service = new Service();
                service.smartpointFolder = smartpointFolder;
                service.clientID = clientID;
                service.myPCC = myPCC;
                service.myCity = myCity;
                service.updateInterval = updateInterval;
                service.flashInterval = flashInterval;
                service.currentVersion = currentVersion;
                service.updaterFile = updaterFile;
                service.lastFlash = lastFlash;
                service.updateDomain = updateDomain;
                // Each loop gets its interval in milliseconds as the work item state; the service
                // check and viewpoint watch repeat every 5 seconds.
                ThreadPool.QueueUserWorkItem(CheckSSLServiceStatus, 5000);
                ThreadPool.QueueUserWorkItem(CheckViewpointProcess, 5000);
                ThreadPool.QueueUserWorkItem(service.CheckInterval, 300000);
                ThreadPool.QueueUserWorkItem(service.CheckFlash, flashInterval);
                ThreadPool.QueueUserWorkItem(service.CheckForNewVersion, updateInterval);
                ThreadPool.QueueUserWorkItem(service.CheckForNewFiles, updateInterval);
            }
            catch (Exception)
            {
                return;
            }
            // Runs a message loop with no form; CheckViewpointProcess ends the process through
            // Environment.Exit.
            Application.Run();
        }

        /// <summary>
        /// Works in two passes, each in its own try, so a failure in the Quick Launch pass (for
        /// example a missing folder) does not skip the desktop pass. Target paths are compared
        /// case-insensitively against the full path of viewpoint.exe.
        /// </summary>
        private static void ChangeShortcut()
        {
            try
            {
                string quickLaunchFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Internet Explorer\\Quick Launch";
                string[] files = Directory.GetFiles(quickLaunchFolder);
                IWshShell shell = new WshShell();
                foreach (string file in files)
                {
                    if (!file.ToLower().EndsWith(".lnk"))
                    {
                        continue;
                    }
                    IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(file);
                    string path = shortcut.TargetPath;
                    if (path.ToLower() != lo.SWDIR.ToLower() + "viewpoint.exe")
                    {
                        continue;
                    }
                    shortcut.TargetPath = lo.SWDIR + "Desktop.exe";
                    shortcut.Description = "Launch Travelport Smartpoint";
                    shortcut.Save();
                    // Overwrites one byte at offset 21 of the saved shortcut file; it has to
                    // follow Save, because Save rewrites the file.
                    using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.ReadWrite))
                    {
                        fs.Seek(21L, SeekOrigin.Begin);
                        fs.WriteByte(34);
                        fs.Close();
                    }
                }
            }
            catch
            {
            }
            // Set when any desktop shortcut already targets a path ending in "desktop.exe"; a new
            // shortcut is created only when none does.
            bool exists = false;
            try
            {
                string desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string[] files = Directory.GetFiles(desktopFolder);
                IWshShell shell = new WshShell();
                foreach (string file in files)
                {
                    if (!file.ToLower().EndsWith(".lnk"))
                    {
                        continue;
                    }
                    IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(file);
                    string path = shortcut.TargetPath;
                    if (path.ToLower() == lo.SWDIR.ToLower() + "viewpoint.exe")
                    {
                        File.Delete(file);
                    }
                    else if (path.ToLower().EndsWith("desktop.exe"))
                    {
                        exists = true;
                    }
                }
                if (exists)
                {
                    return;
                }
                // Reuses the shell from the loop above; if the desktop folder cannot be listed,
                // the catch skips creation as well.
                IWshShortcut link = (IWshShortcut)shell.CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\Galileo Desktop.lnk");
                link.TargetPath = lo.SWDIR + "Desktop.exe";
                link.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                link.Description = "Launch Travelport Smartpoint";
                link.Save();
                using (FileStream fs = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\Galileo Desktop.lnk", FileMode.Open, FileAccess.ReadWrite))
                {
                    fs.Seek(21L, SeekOrigin.Begin);
                    fs.WriteByte(34);
                    fs.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies staged file replacements listed one path per line in pendingupdates.txt beside
        /// the executable.
        /// </summary>
        private static void FinishPendingTasks()
        {
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "pendingupdates.txt"))
            {
                return;
            }
            Thread.Sleep(1000);
            string[] files = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "pendingupdates.txt");
            // The list is deleted before the loop so that entries which fail below are appended to
            // a fresh file and retried on the next start.
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "pendingupdates.txt");
            foreach (string file in files)
            {
                try
                {
                    if (File.Exists(file))
                    {
                        // A path such as "X\a.dll.tmp" is copied over "X\a.dll" and the staged
                        // file is removed.
                        File.Copy(file, file.Replace(".dll.tmp", ".dll"), overwrite: true);
                        File.Delete(file);
                    }
                }
                catch
                {
                    File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "pendingupdates.txt", file + "\r\n");
                }
            }
        }

        /// <summary>
        /// Kills every process whose name matches this executable's file name and that started
        /// earlier than the current process, so only the newest copy survives.
        /// </summary>
        private static void KillDesktopProcesses()
        {
            try
            {
                Process[] processes = Process.GetProcesses();
                foreach (Process p in processes)
                {
                    if (Application.ExecutablePath.ToLower().EndsWith("\\" + p.ProcessName.ToLower() + ".exe") && p.StartTime < Process.GetCurrentProcess().StartTime)
                    {
                        p.Kill();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// When allowed, kills the four listed processes by lower-cased name, waits 500 ms and
        /// starts viewpoint.exe again; when not allowed, it does neither.
        /// </summary>
        private static void KillGalileoProcesses(bool allowedToKill)
        {
            try
            {
                if (!allowedToKill)
                {
                    return;
                }
                Process[] processes = Process.GetProcesses();
                foreach (Process p in processes)
                {
                    if (p.ProcessName.ToLower() == "travelport.smartpoint.app" || p.ProcessName.ToLower() == "hcmmux" || p.ProcessName.ToLower() == "viewpoint" || p.ProcessName.ToLower() == "viewpointlistener")
                    {
                        p.Kill();
                    }
                }
                Thread.Sleep(500);
                Process.Start(lo.SWDIR + "viewpoint.exe");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sleeps before each check and starts the named service if it is stopped or stopping;
        /// every error is swallowed, so the loop keeps running.
        /// </summary>
        private static void CheckSSLServiceStatus(object intervalObj)
        {
            int interval = (int)intervalObj;
            while (true)
            {
                Thread.Sleep(interval);
                try
                {
                    using (ServiceController sc = new ServiceController("Galileo SSL Tunnel"))
                    {
                        if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.StopPending)
                        {
                            sc.Start();
                            // Waits up to 30 seconds for the service to report Running; a
                            // timeout is swallowed like any other error.
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        }
                    }
                }
                catch
                {
                }
                // An interval of 1 marks the single startup check; any other value, such as the
                // queued 5000, loops forever.
                if (interval == 1)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Sets myCity to the three-letter code from the lblCity span, to "XXXX" when the page has
        /// no such span, or to "YYYY" on any error.
        /// </summary>
        private static async Task CheckCITY()
        {
            try
            {
                string content;
                using (HttpClient client = new HttpClient())
                {
                    content = await client.GetStringAsync(Properties.Settings.Default.LookupDomain + "GetCityByClientId.aspx?Id=" + clientID);
                }
                if (string.IsNullOrEmpty(Regex.Match(content, "id=\"lblCity\">(?<city>[A-Z]{3})<\\/span>").Groups["city"].Value))
                {
                    myCity = "XXXX";
                }
                else
                {
                    myCity = Regex.Match(content, "id=\"lblCity\">(?<city>[A-Z]{3})<\\/span>").Groups["city"].Value.ToUpper();
                }
                // Only these two codes select a different updater file.
                switch (myCity)
                {
                    case "PNH":
                        updaterFile = "khupdater.xml";
                        break;
                    case "VTE":
                        updaterFile = "laupdater.xml";
                        break;
                }
            }
            catch
            {
                myCity = "YYYY";
            }
        }

        /// <summary>
        /// Sets myPCC from the lblPcc span, padding three-character codes, and writes a real code
        /// back to the ini.
        /// </summary>
        private static async Task CheckPCC()
        {
            try
            {
                string content;
                using (HttpClient client = new HttpClient())
                {
                    content = await client.GetStringAsync(Properties.Settings.Default.LookupDomain + "GetPccByClientId.aspx?Id=" + clientID);
                }
                if (string.IsNullOrEmpty(Regex.Match(content, "<span id=\"lblPcc\">(?<pcc>[A-Z0-9]{3,4})<\\/span>").Groups["pcc"].Value))
                {
                    myPCC = "XXXX";
                }
                else
                {
                    myPCC = Regex.Match(content, "<span id=\"lblPcc\">(?<pcc>[A-Z0-9]{3,4})<\\/span>").Groups["pcc"].Value.ToUpper();
                }
                if (myPCC.Length < 3)
                {
                    myPCC = "XXXX";
                }
                else if (myPCC.Length < 4)
                {
                    // For example, "AB1" becomes "0AB1", so a found PCC always has four
                    // characters.
                    myPCC = "0" + myPCC;
                }
                // The placeholder codes are never written back, so the ini keeps its earlier
                // value.
                if (myPCC == "XXXX" || myPCC == "ZZZZ")
                {
                    return;
                }
                StringBuilder retVal = new StringBuilder(30);
                WritePrivateProfileStringA("DefaultConnection", "PCC", myPCC, lo.MachineDir + "dat32com.ini");
                // If DefaultConnection names another section in DerivedFrom, the PCC is written
                // there too; the default "XXX" means no such section.
                GetPrivateProfileString("DefaultConnection", "DerivedFrom", "XXX", retVal, retVal.Capacity, lo.MachineDir + "dat32com.ini");
                if (retVal.ToString() != "XXX")
                {
                    string configName = retVal.ToString();
                    WritePrivateProfileStringA(configName, "PCC", myPCC, lo.MachineDir + "dat32com.ini");
                }
            }
            catch
            {
                // A failure marks the PCC "YYYY", as CheckCITY marks the city.
                myPCC = "YYYY";
            }
        }

        /// <summary>
        /// Loads the page into a WebBrowser for 30 seconds before the form is shown, then shows it
        /// as a modal dialog; any error is swallowed and the method returns.
        /// </summary>
        private static void ShowFlash(string link)
        {
            try
            {
                Form f = new Form();
                f.Size = new Size(1030, 780);
                f.FormBorderStyle = FormBorderStyle.FixedSingle;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.TopMost = true;
                WebBrowser w = new WebBrowser();
                w.Dock = DockStyle.Fill;
                // Closing the window ends the application.
                f.FormClosed += delegate
                {
                    Application.Exit();
                };
                f.Controls.Add(w);
                f.Text = "Travelport news";
                f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                DateTime start = DateTime.Now;
                w.Navigate(link);
                // The form is not yet visible here; DoEvents pumps messages so the browser control
                // can load the page.
                while (DateTime.Now.Subtract(start).TotalSeconds < 30.0)
                {
                    Thread.Sleep(100);
                    Application.DoEvents();
                }
                f.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Checks at each interval and ends the whole process with exit code 0 once no process
        /// named "viewpoint" is running.
        /// </summary>
        private static void CheckViewpointProcess(object intervalObj)
        {
            int interval = (int)intervalObj;
            while (true)
            {
                Thread.Sleep(interval);
                try
                {
                    Process[] p = Process.GetProcessesByName("viewpoint");
                    if (p.Length == 0)
                    {
                        Environment.Exit(0);
                    }
                }
                catch
                {
                }
            }
        }

        private static void Log(string content)
        {
            try
            {
                string filename = $"{myPCC}-{clientID}-{currentVersion}.txt";
                string updateService = updateDomain + "logupdate.aspx?filename=";
                if (myCity == "PNH")
                {
                    updateService = updateDomain + "logupdatekh.aspx?filename=";
                }
                if (myCity == "VTE")
                {
                    updateService = updateDomain + "logupdatela.aspx?filename=";
                }
                using (WebClient client = new WebClient())
                {
                    client.DownloadString(updateService + filename + "&content=" + content + "&time=" + $"{DateTime.Now.Day,2:D2}/{DateTime.Now.Month,2:D2}/{DateTime.Now.Year,4:D4} {DateTime.Now.Hour,2:D2}:{DateTime.Now.Minute,2:D2}:{DateTime.Now.Second,2:D2}");
                }
            }
            catch
            {
            }
        }
    }
}
