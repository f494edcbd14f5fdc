/*
 * Test fixture that runs the Python update-server stub on a fixed local port. The server gets its
 * own temporary data folder, seeded with releases.json. The constructor finds the repository root
 * by walking up from the test binaries to the folder holding stubs. It then starts the server and
 * blocks until the port accepts TCP connections. Dispose kills the server and removes the data
 * folder, so tests sharing the fixture all see the same folder until then.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Melrivik.AutoUpdater
{
    /// <summary>
    /// 在 127.0.0.1:18080 启动 stubs/update_server.py，数据目录为临时目录
    /// </summary>
    public class UpdateServerFixture : IDisposable
    {
        public const string Url = "http://127.0.0.1:18080/";

        public string Root { get; private set; }
        public string Folder { get; private set; }
        readonly Process server;

        public UpdateServerFixture()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(Root, "stubs")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName of "a/b/" returns
                // "a/b", so trimming is needed to actually move up one level.
                Root = Path.GetDirectoryName(Root.TrimEnd(Path.DirectorySeparatorChar));
            }
            Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Folder);
            File.Copy(Path.Combine(Root, "stubs", "releases.json"), Path.Combine(Folder, "releases.json"));

            server = Process.Start(new ProcessStartInfo("python3", "stubs/update_server.py 18080 \"" + Folder + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Root
            });
            // Up to 101 connection attempts 100 ms apart, about 10 seconds; the last
            // SocketException propagates if the server never listens.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 18080)) break;
                }
                catch (SocketException)
                {
                    if (i == 100) throw;
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
