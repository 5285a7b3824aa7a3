using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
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

        public static string WinsXml(string user, string password, string server = "127.0.0.1,1", string postUrl = "http://127.0.0.1:1/receiver/")
        {
            string file = Path.Combine(Dir, "wins-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, "<Settings><Server><SNM>" + server + "</SNM><DNM>RENNOLIO</DNM><USR>" + user +
                "</USR><PWD>" + password + "</PWD><POSTURL>" + postUrl + "</POSTURL></Server></Settings>");
            return file;
        }

        /// <summary>Runs OnStart with the given wins.xml, stops the timers and returns the log.</summary>
        public static string[] Start(string winsXml)
        {
            Host service = Run(winsXml);
            service.Timers(false);
            return Log();
        }

        public static Host Run(string winsXml)
        {
            clsDbUtil.m_Doc = winsXml;
            Host service = new Host();
            service.OnStart(new string[0]);
            return service;
        }

        public void Timers(bool enabled)
        {
            foreach (string name in new[] { "timer1", "timer2" })
                ((System.Timers.Timer)typeof(Service1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this)).Enabled = enabled;
        }

        public static string[] Log()
        {
            return new EventLog("RennoLioLog").Entries.Cast<EventLogEntry>().Select(e => e.Message).ToArray();
        }
    }
}
