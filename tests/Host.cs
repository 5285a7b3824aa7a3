using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RennoLio.Tests
{
    /// <summary>
    /// Starts the service in this process as mono-service does: clsDbUtil.m_Doc points at a test
    /// wins.xml, OnStart runs, and the event log is read from MONO_EVENTLOG_TYPE's folder.
    /// </summary>
    public class Host : Service1
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "rennolio-tests-" + Process.GetCurrentProcess().Id);

        static Host()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Dir, "eventlog"));
        }

        /// <summary>A wins.xml for the sample data on the stand-ins, with the given password and database.</summary>
        public static string WinsXml(string password, string database = "RENNOLIO")
        {
            string file = Path.Combine(Dir, "wins-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, "<Settings><Server><SNM>" + StandIns.Server + "</SNM><DNM>" + database + "</DNM><USR>sa</USR><PWD>" +
                password + "</PWD><POSTURL>" + StandIns.Receiver + "</POSTURL></Server></Settings>");
            return file;
        }

        /// <summary>Runs OnStart with the given wins.xml, then stops the timers before they tick.</summary>
        public static Host Start(string winsXml)
        {
            clsDbUtil.m_Doc = winsXml;
            Host service = new Host();
            service.OnStart(new string[0]);
            service.StopTimers();
            return service;
        }

        void StopTimers()
        {
            foreach (string name in new[] { "timer1", "timer2" })
                ((System.Timers.Timer)typeof(Service1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this)).Enabled = false;
        }

        /// <summary>Runs one tick of timer1 here, then stops the timer that the tick re-enables.</summary>
        public void Tick()
        {
            typeof(Service1).GetMethod("OnElapsedTime", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { null, null });
            StopTimers();
        }

        public static string[] Log()
        {
            return new EventLog("RennoLioLog").Entries.Cast<EventLogEntry>().Select(e => e.Message).ToArray();
        }
    }
}
