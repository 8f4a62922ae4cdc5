/*
 * Builds a throwaway working place for each test under the temp folder and drives the program
 * there as a user would. It lays out files, runs start.sh through bash with PLACE, PORT, HOME and
 * optionally PROGRAM set, and then observes the result through /proc, the place's server log and
 * the X server. Every process lookup is filtered by the place's folder, so tests see only their
 * own processes, and the assembly attribute runs the tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Desktop.Tests
{
    /// <summary>
    /// A working place of the start command, as a user runs it: the files laid out before the
    /// start, its server's log and the processes of the program that it started.
    /// </summary>
    public sealed class Place : IDisposable
    {
        /// <summary>
        /// Five levels up from the test output folder; start.sh and the build output are both
        /// located from here.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../"));

        public static readonly string Build = Root + "src/Desktop/bin/Debug/net48/";

        public static readonly byte[] Marker = Encoding.ASCII.GetBytes("the new version");

        /// <summary>
        /// A GUID in N format gives 32 hex digits without hyphens, so each place gets its own
        /// folder. The trailing slash lets names be appended directly.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "desktop-" + Guid.NewGuid().ToString("N")) + "/";

        private Process script;

        public Place()
        {
            Directory.CreateDirectory(Home + "Desktop");
        }

        public string Sw => Dir + "sw/";

        public string Home => Dir + "home/";

        public string Ini => Dir + "machine/dat32com.ini";

        /// <summary>
        /// Values go into the XML unescaped, and files is inserted as raw markup. The default flash
        /// is empty, which CheckFlash skips.
        /// </summary>
        public static string Updater(string version = "1.0.0.0", int update = 30000, int flash = 60000, string link = "", string files = "")
        {
            return $"<updater><version>{version}</version><updateInterval>{update}</updateInterval><flashInterval>{flash}</flashInterval><flash>{link}</flash>{files}</updater>";
        }

        public static string FileEntry(string name, string content)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Uppercase hex of the MD5 of the content's UTF-8 bytes. This matches a file that
                // Write stores, because WriteAllText writes UTF-8 without a byte order mark.
                return $"<file name=\"{name}\" md5=\"{BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "")}\"/>";
            }
        }

        public static bool Within(int seconds, Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is tried before any wait, so one that is already true returns at once.
            // Otherwise it is retried every 200 ms until the deadline has passed.
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        public static bool EndsWithMarker(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            return data.Skip(data.Length - Marker.Length).SequenceEqual(Marker);
        }

        public void Write(string name, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Dir + name));
            File.WriteAllText(Dir + name, text);
        }

        /// <summary>Copies a file of the build, with the marker of a new version behind it.</summary>
        public void CopyNewVersion(string name, string to)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Dir + to));
            File.WriteAllBytes(Dir + to, File.ReadAllBytes(Build + name).Concat(Marker).ToArray());
        }

        /// <summary>A booking client that runs before the program starts.</summary>
        public Process StartViewpoint()
        {
            // The client is copied to the place's root, not to sw. Its command line therefore
            // holds Dir, so Running finds it, but a lookup for the client file in sw never matches
            // it.
            File.Copy(Build + "viewpoint.exe", Dir + "viewpoint.exe");
            return Process.Start(new ProcessStartInfo(Dir + "viewpoint.exe") { UseShellExecute = false });
        }

        public void Start(params string[] args)
        {
            StartProgram(null, args);
        }

        public void StartProgram(string program, params string[] args)
        {
            // Port 0 lets the system pick a free port. The listener is stopped again so that
            // whatever start.sh runs can bind that port, read from PORT.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ProcessStartInfo info = new ProcessStartInfo("bash", string.Join(" ", new[] { Root + "start.sh" }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            info.EnvironmentVariables["PLACE"] = Dir;
            info.EnvironmentVariables["PORT"] = port.ToString();
            // HOME points into the place, so shortcuts written under the home folder land there.
            info.EnvironmentVariables["HOME"] = Home;
            if (program != null)
            {
                info.EnvironmentVariables["PROGRAM"] = program;
            }
            script = Process.Start(info);
        }

        /// <summary>The running processes of this place whose command line holds the given part.</summary>
        public Dictionary<int, string> Running(string part)
        {
            Dictionary<int, string> running = new Dictionary<int, string>();
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                try
                {
                    // Arguments in cmdline are separated by NUL, and replacing the NULs gives one
                    // line for Contains. Directories of /proc that are not processes, and
                    // processes that ended meanwhile, throw and are skipped.
                    string command = File.ReadAllText(proc + "/cmdline").Replace('\0', ' ');
                    if (command.Contains(Dir) && command.Contains(part))
                    {
                        running[int.Parse(Path.GetFileName(proc))] = command;
                    }
                }
                catch
                {
                }
            }
            return running;
        }

        public int Requests(string path)
        {
            string log = Dir + "server.log";
            // Counts lines that have a quote right before GET, so a logged request counts only
            // when its path starts with the given one. With no log yet, the count is zero.
            return File.Exists(log) ? File.ReadAllLines(log).Count(line => line.Contains("\"GET " + path)) : 0;
        }

        public bool Ended(int seconds)
        {
            // Waits for start.sh, not for the program it started.
            return script.WaitForExit(seconds * 1000);
        }

        /// <summary>The id of the program's top window with this title, or null.</summary>
        public string Window(string title)
        {
            Process xwininfo = Process.Start(new ProcessStartInfo("xwininfo", "-name \"" + title + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = xwininfo.StandardOutput.ReadToEnd();
            xwininfo.WaitForExit();
            // The word after "id:" is the hex window id. When no such window exists, that word
            // never appears and the result is null.
            return output.Split(' ').SkipWhile(word => word != "id:").Skip(1).FirstOrDefault();
        }

        /// <summary>Closes a window as a window manager does, with WM_DELETE_WINDOW.</summary>
        public void Close(string window)
        {
            IntPtr display = XOpenDisplay(null);
            // On a 64-bit system an XEvent fits in 24 longs, laid out here as an
            // XClientMessageEvent: type, serial, send_event, display, window, message_type,
            // format, then the data.
            long[] message = new long[24];
            message[0] = 33; // ClientMessage
            message[4] = Convert.ToInt64(window, 16);
            message[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false);
            // Format 32 marks the data as longs, the first of which is the WM_DELETE_WINDOW atom.
            message[6] = 32;
            message[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
            // With an event mask of zero, the event goes to the client that created the window.
            XSendEvent(display, (IntPtr)message[4], false, IntPtr.Zero, message);
            XCloseDisplay(display);
        }

        /// <summary>Takes the display of the program's processes, for Window and Close.</summary>
        public void UseDisplayOf(int pid)
        {
            // environ holds NUL-separated entries, each split at its first '='. Afterwards
            // xwininfo and XOpenDisplay(null) use the program's display.
            foreach (string variable in File.ReadAllText($"/proc/{pid}/environ").Split('\0').Where(v => v.StartsWith("DISPLAY=") || v.StartsWith("XAUTHORITY=")))
            {
                Environment.SetEnvironmentVariable(variable.Substring(0, variable.IndexOf('=')), variable.Substring(variable.IndexOf('=') + 1));
            }
        }

        public void Dispose()
        {
            // Kills this place's mono processes and clients first, ignoring any already gone. Then
            // it gives start.sh 15 s to end before killing it and deleting the folder.
            foreach (int pid in Running("mono").Keys.Concat(Running("viewpoint.exe").Keys))
            {
                try
                {
                    Process.GetProcessById(pid).Kill();
                }
                catch
                {
                }
            }
            if (script != null && !script.WaitForExit(15000))
            {
                script.Kill();
            }
            Directory.Delete(Dir, true);
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);

        [DllImport("libX11.so.6")]
        private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] message);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);
    }
}
