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
    /// Starts the SQL Server stand-in with the sample data on 127.0.0.1,14330, the server that the
    /// sample databases name, and ends it after the tests.
    /// </summary>
    public class StandIns : IDisposable
    {
        public const string Server = "127.0.0.1,14330";
        public static readonly string Root = FindRoot();
        readonly Process[] processes;

        public StandIns()
        {
            processes = new[]
            {
                Start("SqlServerStandIn", 14330, "14330 " + Quote(Path.Combine(Root, "db", "schema.sql")) + " " + Quote(Path.Combine(Root, "stubs", "SqlServerStandIn", "data"))),
            };
        }

        static Process Start(string name, int port, string arguments)
        {
            string dll = Directory.GetFiles(Path.Combine(Root, "stubs", name, "bin"), name + ".dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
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

        static string Quote(string path) => "\"" + path + "\"";

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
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
