/*
 * Runs each start mode of the program through start.sh inside a fresh Place, then checks what it
 * leaves behind: files in the client folder, shortcut files, processes found by their command line
 * and requests in the server log. Each test disposes its Place, which kills that folder's
 * processes and deletes the folder, so no state carries over to the next test.
 */
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading;
using IWshRuntimeLibrary;
using Xunit;

namespace Desktop.Tests
{
    /// <summary>
    /// The start modes of Main, each run through the start command.
    /// </summary>
    public class LauncherTests
    {
        [Fact]
        public void WithoutArgumentsItAppliesPendingUpdatesRestartsTheClientFixesLinksAndEndsWithTheClient()
        {
            using (Place place = new Place())
            {
                // This client runs from the place's own folder, not from sw, so the program must
                // end it and start exactly one client from sw instead.
                Process old = place.StartViewpoint();
                string client = place.Dir + "client/";
                place.Write("client/X.dll", "old");
                place.Write("client/X.dll.tmp", "new");
                // The folder of Y.dll is gone, so it can't be applied and stays pending.
                place.Write("client/gone.dll.tmp/Y.dll.tmp", "new");
                place.Write("sw/pendingupdates.txt", client + "X.dll.tmp\r\n" + client + "gone.dll.tmp/Y.dll.tmp\r\n");
                string quickLaunch = place.Home + ".config/Microsoft/Internet Explorer/Quick Launch/";
                Directory.CreateDirectory(quickLaunch);
                // Both shortcuts point at the client in sw before the start. Afterwards the quick
                // launch one must target Desktop.exe and the desktop one must be gone.
                foreach (string link in new[] { quickLaunch + "Smartpoint.lnk", place.Home + "Desktop/Smartpoint.lnk" })
                {
                    WshShortcut shortcut = new WshShortcut(link);
                    shortcut.TargetPath = place.Sw + "viewpoint.exe";
                    shortcut.Save();
                }
                string galileo = place.Home + "Desktop/Galileo Desktop.lnk";

                place.Start();

                // The desktop shortcut the program writes signals that its startup work is done,
                // so the other checks run only after it appears.
                Assert.True(Place.Within(20, () => System.IO.File.Exists(galileo)));
                Assert.True(old.HasExited);
                Assert.Single(place.Running(place.Sw + "viewpoint.exe"));
                Assert.Equal("new", System.IO.File.ReadAllText(client + "X.dll"));
                Assert.False(System.IO.File.Exists(client + "X.dll.tmp"));
                Assert.Equal(new[] { client + "gone.dll.tmp/Y.dll.tmp" }, System.IO.File.ReadAllLines(place.Sw + "pendingupdates.txt"));
                Assert.Equal(place.Sw + "Desktop.exe", new WshShortcut(quickLaunch + "Smartpoint.lnk").TargetPath);
                // Byte 21 is the high byte of the little-endian LinkFlags at offset 20. Save sets
                // only low-byte flags and leaves it zero, so the test expects the program itself
                // to set bits there.
                Assert.Equal(34, System.IO.File.ReadAllBytes(quickLaunch + "Smartpoint.lnk")[21]);
                Assert.False(System.IO.File.Exists(place.Home + "Desktop/Smartpoint.lnk"));
                Assert.Equal(place.Sw + "Desktop.exe", new WshShortcut(galileo).TargetPath);
                // The Service's workers ask the update server after their first interval.
                Assert.True(Place.Within(40, () => place.Requests("/updater.xml") > 0));
                // Killing every client of this place must end the program, and with it start.sh,
                // which Ended waits on.
                foreach (int pid in place.Running("viewpoint.exe").Keys)
                {
                    Process.GetProcessById(pid).Kill();
                }
                Assert.True(place.Ended(15));
            }
        }

        [Fact]
        public void AnHttpsArgumentLeavesTheClientAlone()
        {
            using (Place place = new Place())
            {
                Process old = place.StartViewpoint();

                place.Start("https://news.example/a.html");

                // With an address argument the shortcut is still written, but the running client
                // keeps running and none is started from sw.
                Assert.True(Place.Within(20, () => System.IO.File.Exists(place.Home + "Desktop/Galileo Desktop.lnk")));
                Assert.False(old.HasExited);
                Assert.Empty(place.Running(place.Sw + "viewpoint.exe"));
            }
        }

        [Fact]
        public void AdvertOpensTheNewsWindowAfterItsWaitAndClosingItEndsTheProgram()
        {
            using (Place place = new Place())
            {
                place.Start("advert", "https://news.example/a.html");

                Assert.True(Place.Within(10, () => place.Running("advert").Count == 1));
                // Xwininfo and Xlib must reach the display the program uses, so its variables are
                // copied from the advert process.
                place.UseDisplayOf(place.Running("advert").Keys.Single());
                // The window must still be absent after 20 s, then appear within the next 30 s.
                Thread.Sleep(20000);
                Assert.Null(place.Window("Travelport news"));
                Assert.True(Place.Within(30, () => place.Window("Travelport news") != null));
                place.Close(place.Window("Travelport news"));
                Assert.True(place.Ended(15));
            }
        }

        [Fact]
        public void NewverInstallsTheCopyAndStartsItWithHttps()
        {
            using (Place place = new Place())
            {
                // Named apart from desktop.exe, as the Service names its download: newver waits
                // until no "desktop" process is left.
                place.CopyNewVersion("Desktop.exe", "copy/DesktopUpdate.exe");
                // The config sits beside the copy under the copy's own name, as CheckForNewVersion
                // lays it out, so the copy runs with the build's settings.
                place.CopyNewVersion("Desktopservice.dll", "copy/Desktopservice.dll");
                System.IO.File.Copy(Place.Build + "Desktop.exe.config", place.Dir + "copy/DesktopUpdate.exe.config");
                place.StartViewpoint();

                // The copy is passed in PROGRAM, with newver and the sw folder it installs into as
                // its arguments.
                place.StartProgram(place.Dir + "copy/DesktopUpdate.exe", "newver", place.Sw);

                // Running matches case-sensitively, so this looks for the installed program
                // started from sw with an https argument.
                Assert.True(Place.Within(20, () => place.Running(place.Sw + "desktop.exe https:").Count == 1));
                Assert.True(Place.EndsWithMarker(place.Sw + "Desktop.exe"));
                Assert.True(Place.EndsWithMarker(place.Sw + "Desktopservice.dll"));
            }
        }
    }
}
