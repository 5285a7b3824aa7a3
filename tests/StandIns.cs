using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace RennoLio.Tests
{
    /// <summary>
    /// Starts the stand-ins with the sample data on the ports that the sample databases name
    /// (SQL Server on 127.0.0.1,14330, the channel managers and the receiver on 127.0.0.1:18080),
    /// and ends them after the tests.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const string Server = "127.0.0.1,14330";
        public const string Receiver = "http://127.0.0.1:18080/receiver/";
        public static readonly string Received = Path.Combine(Host.Dir, "received");
        public static readonly string Root = FindRoot();
        readonly Process[] processes;

        public StandIns()
        {
            processes = new[]
            {
                Start("SqlServerStandIn", 14330, "14330 " + Quote(Path.Combine(Root, "db", "schema.sql")) + " " + Quote(Path.Combine(Root, "stubs", "SqlServerStandIn", "data"))),
                Start("ChannelManagerStandIn", 18080, "18080 " + Quote(Path.Combine(Root, "stubs", "ChannelManagerStandIn", "bookings.txt")) + " " + Quote(Received)),
            };
        }

        static Process Start(string name, int port, string arguments)
        {
            string dll = Find(Path.Combine("stubs", name), name + ".dll");
            Process process = Process.Start(new ProcessStartInfo("dotnet", Quote(dll) + " " + arguments) { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return process;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            throw new TimeoutException(name + " did not start");
        }

        /// <summary>The newest build of a project's output file.</summary>
        public static string Find(string project, string file)
        {
            // Searches every folder under bin and takes the matching file written last; GetFiles
            // throws when bin is missing, and First throws when nothing matches.
            return Directory.GetFiles(Path.Combine(Root, project, "bin"), file, SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
        }

        static string Quote(string path) => "\"" + path + "\"";

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder, one parent at a time, to the first folder
            // holding RennoLio.slnx.
            while (!File.Exists(Path.Combine(dir, "RennoLio.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        public void Dispose()
        {
            foreach (Process process in processes)
                process.Kill();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<StandIns> { }
}
