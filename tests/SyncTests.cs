using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Xunit;

namespace RennoLio.Tests
{
    /// <summary>
    /// Starts the built program under mono-service, with the wins.xml it ships, and lets its timer
    /// run one pass of both sync sections.
    /// </summary>
    public class SyncRun
    {
        public readonly string XmlFiles;
        public readonly string[] Log;
        public readonly string[] Received;

        public SyncRun()
        {
            string bin = Path.GetDirectoryName(StandIns.Find("src", "RennoLio.exe"));
            XmlFiles = Path.Combine(bin, "XmlFiles");
            // Deleting XmlFiles first means a fetch request read below can only have been saved by
            // this run.
            if (Directory.Exists(XmlFiles))
                Directory.Delete(XmlFiles, true);
            // --no-daemon keeps the service inside the started process, so Kill ends it; the lock
            // file sits in the test folder.
            var start = new ProcessStartInfo("mono-service", "--no-daemon -d:" + bin + " -l:" + Path.Combine(Host.Dir, "service.lock") + " RennoLio.exe") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The service gets the same event-log folder that Host set for this process, so
            // Host.Log can read what the service wrote.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            using (Process service = Process.Start(start))
            {
                // The STM section forwards the Book, Modify and Cancel answers of each login last.
                for (int i = 0; i < 200 && Directory.GetFiles(StandIns.Received).Length < 7; i++)
                    Thread.Sleep(200);
                Thread.Sleep(1000);
                service.Kill();
            }
            Log = Host.Log();
            // The receiver names its files 0001.xml, 0002.xml and so on, so sorting by name gives
            // the order of arrival.
            Received = Directory.GetFiles(StandIns.Received).OrderBy(f => f).Select(File.ReadAllText).ToArray();
        }
    }

    [Collection("service")]
    public class SyncTests : IClassFixture<SyncRun>
    {
        readonly SyncRun run;

        public SyncTests(SyncRun run)
        {
            this.run = run;
        }

        [Fact]
        public void SthSyncFetchesAfterTheLastBookingAndForwardsTheAnswer()
        {
            Assert.Contains("Reservation Sync Started (Dranovia/DranoviaMax)", run.Log);
            Assert.Contains("Reservation Fetch End HotelCode:-H100", run.Log);
            string posted = Assert.Single(run.Log, l => l.StartsWith("Post XML:-"));
            Assert.Contains("<Password>****</Password>", posted);
            Assert.DoesNotContain("sth-secret", posted);

            string saved = File.ReadAllText(Path.Combine(run.XmlFiles, "fetchbooking_H100.xml"));
            Assert.Contains("<Password>sth-secret</Password>", saved);
            Assert.Contains("<LastBookingReceived UniqueId=\"STH-1001\" />", saved);

            Assert.Contains("OTA_FetchBookingsRS", run.Received[0]);
            Assert.Equal(new[] { "STH-1002", "STH-1003" }, Regex.Matches(run.Received[0], "ID=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void StmSyncForwardsEachStatusThatHasReservations()
        {
            Assert.Contains("Reservation Sync Started (SiteMinder)", run.Log);
            Assert.Equal(3, run.Log.Count(l => l == "Reservation Fetch End HotelCode:-STM200"));
            // Every body after the first is an STM answer; each must hold a ReservationsList, and
            // the first ID in each must follow the order listed.
            string[] answers = run.Received.Skip(1).ToArray();
            Assert.All(answers, a => Assert.Contains("<ReservationsList>", a));
            Assert.Equal(new[] { "STM-2001", "STM-2002", "STM-2003", "STM-2101", "STM-2102", "STM-2103" },
                answers.Select(a => Regex.Match(a, "ID=\"([^\"]+)\"").Groups[1].Value));
        }

        [Fact]
        public void XmlBuildFetchAsksForTheLastBookingWhenNoneWasReceived()
        {
            Host service = Host.Start(Host.WinsXml("rennolio"));
            clsDbUtil db = new clsDbUtil();
            db.wsOpenConnection("Server=" + StandIns.Server + ";Database=HOTELSTM;UID=sa;Pwd=rennolio;");
            XmlDocument request = service.xmlBuildFetch("P200", "user", "secret", "STM200", "STM", db, "H200");
            db.wsCloseConnection();
            Assert.NotNull(request.SelectSingleNode("/OTA_FetchBookingsRQ/Location[@LocationId='STM200']/FetchLastBooking"));
            Assert.Null(request.SelectSingleNode("//LastBookingReceived"));
        }

        [Fact]
        public void CrSelectPostUrlReadsTheUrlOfOneHotelAndMethod()
        {
            Host service = Host.Start(Host.WinsXml("rennolio"));
            Assert.Equal("http://127.0.0.1:18080/sth/",
                service.crSelectPostURL("P100", "STH", "H100", "RS", "Server=" + StandIns.Server + ";Database=HOTELSTH;UID=sa;Pwd=rennolio;"));
        }

        [Fact]
        public void LogFileErr2AppendsEachEntry()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogFile", "iHGDSSyncLogFile.txt");
            if (File.Exists(log))
                File.Delete(log);
            Host service = Host.Start(Host.WinsXml("rennolio"));
            service.LogFileErr_2("first entry");
            service.LogFileErr_2("second entry");
            string text = File.ReadAllText(log);
            // The log file is deleted first, so the pattern matches the whole text: the file name
            // line, the first entry, a Date line, and the second entry at the end.
            Assert.Matches("iHGDSSyncLogFile.txt\r?\nfirst entry\r?\nDate :[^\n]+\r?\nsecond entry$", text);
        }
    }
}
