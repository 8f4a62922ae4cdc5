/*
 * Runs the program through Place against the files in the place's updates folder. It checks the
 * lookups, which write the PCC into the machine ini and pick the updater file, and each worker of
 * Service. LongRun is a single program run of several minutes that xUnit shares between both
 * LongRunTests, so their waits are measured from its start, not from each test's own start.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Desktop.Tests
{
    /// <summary>
    /// The agency lookups and the Service's workers against the server stand-in, each run through
    /// the start command.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void LookupsWriteThePaddedPccAndTheCityPicksTheUpdaterFile()
        {
            using (Place place = new Place())
            {
                // Client 2001 has PCC AB1. The ini is expected to end up with 0AB1, the PCC padded
                // with zeros to four characters, in both sections.
                place.Write("clients.txt", "2001\tPNH\tAB1\n");
                place.Write("machine/dat32com.ini", "[DefaultConnection]\r\nClient Identifier=2001\r\nPCC=ZZZZ\r\nDerivedFrom=Agency\r\n\r\n[Agency]\r\nPCC=ZZZZ\r\n");
                place.Write("updates/khupdater.xml", Place.Updater());

                place.Start();

                // The test expects this city to lead the workers to khupdater.xml rather than
                // updater.xml.
                Assert.True(Place.Within(45, () => place.Requests("/khupdater.xml") > 0));
                Assert.Equal("[DefaultConnection]\r\nClient Identifier=2001\r\nPCC=0AB1\r\nDerivedFrom=Agency\r\n\r\n[Agency]\r\nPCC=0AB1\r\n", File.ReadAllText(place.Ini));
            }
            using (Place place = new Place())
            {
                string ini = "[DefaultConnection]\r\nClient Identifier=9999\r\nPCC=1XY2\r\n";
                place.Write("machine/dat32com.ini", ini);

                place.Start();

                // No clients.txt is written here. Once the lookup for 9999 has been requested, the
                // ini must still be unchanged 2 s later.
                Assert.True(Place.Within(15, () => place.Requests("/GetPccByClientId.aspx?Id=9999") > 0));
                Thread.Sleep(2000);
                Assert.Equal(ini, File.ReadAllText(place.Ini));
            }
        }

        [Fact]
        public void NewFilesLandInTheClientFolderAndCurrentOnesAreLeftAlone()
        {
            using (Place place = new Place())
            {
                string client = place.Dir + "client/";
                place.Write("client/Current.txt", "current");
                // The local file matches the md5 listed for it, so it is kept even though the
                // server's copy differs: the entry decides, not the server file.
                place.Write("updates/Current.txt", "changed");
                // A folder in the way can't be written, as a .dll in use can't on Windows.
                Directory.CreateDirectory(client + "Plugin.dll");
                place.Write("updates/Plugin.dll", "plugin");
                place.Write("updates/New.txt", "new");
                place.Write("updates/updater.xml", Place.Updater(files: Place.FileEntry("Current.txt", "current") + Place.FileEntry("Plugin.dll", "plugin") + Place.FileEntry("New.txt", "new")));

                place.Start();

                Assert.True(Place.Within(45, () => File.Exists(client + "New.txt")));
                Assert.Equal("new", File.ReadAllText(client + "New.txt"));
                Assert.Equal("current", File.ReadAllText(client + "Current.txt"));
                Assert.Equal("plugin", File.ReadAllText(client + "Plugin.dll.tmp"));
                // The pending line is the path as the Service builds it: the client folder as the
                // program holds it, ending in a backslash, then the name and .tmp.
                Assert.Equal(new[] { place.Dir + "client\\Plugin.dll.tmp" }, File.ReadAllLines(place.Sw + "pendingupdates.txt"));
            }
        }

        [Fact]
        public void AHigherVersionReplacesTheProgramAndRunsItAgainWithTheLastFlash()
        {
            using (Place place = new Place())
            {
                place.CopyNewVersion("Desktop.exe", "updates/Desktop.exe");
                // Lowercase, as CheckForNewVersion downloads it. The config is copied from the
                // running program, so none is served.
                place.CopyNewVersion("Desktopservice.dll", "updates/desktopservice.dll");
                // Any version above the running one makes CheckForNewVersion install the served
                // files.
                place.Write("updates/updater.xml", Place.Updater(version: "9.9.9.9"));
                place.StartViewpoint();

                place.Start("https://news.example/a.html");

                // The reinstalled program must be running from sw with the address given at the
                // first start.
                Assert.True(Place.Within(50, () => place.Running(place.Sw + "desktop.exe https://news.example/a.html").Count == 1));
                Assert.True(Place.EndsWithMarker(place.Sw + "Desktop.exe"));
                Assert.True(Place.EndsWithMarker(place.Sw + "Desktopservice.dll"));
            }
        }
    }

    /// <summary>
    /// One run of several minutes, as CheckInterval first reads the updater file after five.
    /// </summary>
    public sealed class LongRun : IDisposable
    {
        public readonly Place Place = new Place();

        public readonly DateTime Started = DateTime.Now;

        public LongRun()
        {
            // Both intervals are 2 s and take effect once CheckInterval has read them. The flash
            // address should open one news window.
            Place.Write("updates/updater.xml", Place.Updater(update: 2000, flash: 2000, link: "https://news.example/b.html"));
            Place.Start();
        }

        public void WaitUntil(int seconds)
        {
            // Measured from Started, so WaitUntil(130) sleeps 30 s when called 100 s into the run,
            // and returns at once when called at 140 s.
            TimeSpan left = Started.AddSeconds(seconds) - DateTime.Now;
            if (left > TimeSpan.Zero)
            {
                Thread.Sleep(left);
            }
        }

        public void Dispose()
        {
            Place.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one LongRun for this class and passes it to each test, so both tests watch the
    /// same program run.
    /// </summary>
    public class LongRunTests : IClassFixture<LongRun>
    {
        private readonly LongRun run;

        public LongRunTests(LongRun run)
        {
            this.run = run;
        }

        [Fact]
        public void ANewFlashAddressOpensTheNewsWindowOnce()
        {
            Assert.True(Place.Within(90, () => run.Place.Running("advert https://news.example/b.html").Count == 1));
            // The news windows stay open, so a second one would still be running.
            run.WaitUntil(130);
            Assert.Single(run.Place.Running("advert"));
        }

        [Fact]
        public void NewIntervalsInTheUpdaterFileChangeHowOftenTheWorkersCheck()
        {
            // By 345 s, CheckInterval has read the 2 s intervals and the workers have switched to
            // them.
            run.WaitUntil(345);
            int before = run.Place.Requests("/updater.xml");
            Thread.Sleep(10000);
            // Every 2 s by three workers, where the first intervals gave at most three in 10 s.
            Assert.True(run.Place.Requests("/updater.xml") - before >= 8);
        }
    }
}
