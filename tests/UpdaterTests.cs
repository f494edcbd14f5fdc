using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melrivik.AutoUpdater
{
    public class UpdaterTests : IClassFixture<UpdateServerFixture>
    {
        readonly UpdateServerFixture server;

        public UpdaterTests(UpdateServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void CheckFindsNewerReleaseAndStartsUpdater()
        {
            string testDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string configuration = Path.GetFileName(Path.GetDirectoryName(testDir));
            string hostBin = Path.Combine(server.Root, "example", "bin", configuration);
            string hostDir = Path.Combine(hostBin, "net48");
            string updateDir = Path.Combine(hostBin, "Update");
            if (Directory.Exists(updateDir)) Directory.Delete(updateDir, true);
            byte[] built = File.ReadAllBytes(Path.Combine(hostDir, "AutoUpdater.exe"));

            Process host = Process.Start(new ProcessStartInfo("mono", "ExampleHost.exe 1")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = hostDir
            });
            try
            {
                string copied = null;
                for (int i = 0; i < 300 && copied == null; i++)
                {
                    Thread.Sleep(100);
                    copied = Directory.Exists(updateDir) ? Directory.GetFiles(updateDir, "AutoUpdater.exe", SearchOption.AllDirectories).FirstOrDefault() : null;
                }
                Assert.NotNull(copied);
                for (int i = 0; i < 50 && !File.ReadAllBytes(copied).SequenceEqual(built); i++) Thread.Sleep(100);
                Assert.Equal(built, File.ReadAllBytes(copied));
            }
            finally
            {
                host.StandardInput.WriteLine();
                if (!host.WaitForExit(10000)) host.Kill();
            }
        }

        [Fact]
        public void StartUpdateIgnoresReleaseThatIsNotNewer()
        {
            string dicName = AppDomain.CurrentDomain.BaseDirectory;
            dicName = dicName.Substring(0, dicName.Length - 1);
            string updateDir = Path.Combine(Path.GetDirectoryName(dicName), "Update");
            if (Directory.Exists(updateDir)) Directory.Delete(updateDir, true);

            Updater.Instance.currentReleaseNo = 3;
            Updater.Instance.StartUpdate(new UpdateInfo { ReleaseNO = 3, AppName = "示例应用", Version = "1.0", DownloadUrl = UpdateServerFixture.Url });

            Assert.False(Directory.Exists(updateDir));
        }

        [Fact]
        public void UploadSendsFieldsAndFileWithProgress()
        {
            string file = Path.GetTempFileName();
            byte[] content = new byte[4096 * 3 + 1000];
            new Random(1).NextBytes(content);
            File.WriteAllBytes(file, content);
            BackgroundWorker bw = new BackgroundWorker();
            int lastProgress = -1;
            bw.ProgressChanged += (s, e) => lastProgress = e.ProgressPercentage;

            string answer = VELLELINHttpRequest.HttpUploadFile(UpdateServerFixture.Url + "upload", file, "file",
                new NameValueCollection { { "note", "上传测试" } }, bw);

            JObject json = JObject.Parse(answer);
            Assert.Equal(0, (int)json["code"]);
            Assert.Equal("上传测试", (string)json["data"]["fields"]["note"]);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(server.Folder, (string)json["data"]["file"])));
            Assert.Equal(100, lastProgress);
            File.Delete(file);
        }

        [Fact]
        public void CancelledUploadReturnsEmpty()
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[4096 * 3]);
            BackgroundWorker bw = new BackgroundWorker { WorkerSupportsCancellation = true };
            bw.CancelAsync();

            Assert.Equal("", VELLELINHttpRequest.HttpUploadFile(UpdateServerFixture.Url + "upload", file, "file", new NameValueCollection(), bw));
            File.Delete(file);
        }
    }
}
