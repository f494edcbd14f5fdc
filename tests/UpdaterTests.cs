/*
 * Integration tests for the updater, run against the stub update server. Two tests launch the
 * example host under mono and wait for files to appear in the Update folder beside the host
 * directory. Another calls Updater directly with a release that is not newer. The upload tests
 * check multipart fields, file contents, progress reporting and cancellation through
 * VELLELINHttpRequest. The description test edits the shared releases.json and restores it in a
 * finally block.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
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
            string hostDir = HostDir();
            byte[] built = File.ReadAllBytes(Path.Combine(hostDir, "AutoUpdater.exe"));

            RunHostUntil(hostDir, "AutoUpdater.exe", copied =>
            {
                // The file can show up before it is fully written, so this polls up to 50 times,
                // 100 ms apart, until its bytes match the built exe.
                for (int i = 0; i < 50 && !File.ReadAllBytes(copied).SequenceEqual(built); i++) Thread.Sleep(100);
                Assert.Equal(built, File.ReadAllBytes(copied));
            });
        }

        [Fact]
        public void CheckPassesDownloadUrlWhenDescriptionIsEmpty()
        {
            string releases = Path.Combine(server.Folder, "releases.json");
            string stored = File.ReadAllText(releases);
            JObject store = JObject.Parse(stored);
            // Clears the description of the first release only; the server reads this edited copy
            // in the fixture folder.
            store["releases"][0]["d_release_description"] = "";
            File.WriteAllText(releases, store.ToString());

            // 宿主从 AutoUpdater.dll 加载本组件，AutoUpdater.exe 换成记录参数个数和第 8 个参数的脚本
            string hostDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "host");
            Directory.CreateDirectory(hostDir);
            foreach (string file in Directory.GetFiles(HostDir()))
            {
                string name = Path.GetFileName(file);
                // The host still needs the real component, so the built AutoUpdater.exe is kept
                // under the name AutoUpdater.dll.
                File.Copy(file, Path.Combine(hostDir, name == "AutoUpdater.exe" ? "AutoUpdater.dll" : name));
            }
            string updater = Path.Combine(hostDir, "AutoUpdater.exe");
            // Writes the argument count and the eighth argument to args.tmp, then renames it, so
            // args.txt never appears half written.
            File.WriteAllText(updater, "#!/bin/sh\nprintf '%s\\n' \"$#\" \"$8\" > args.tmp && mv args.tmp args.txt\n");
            // The copied script needs execute permission to be launched as AutoUpdater.exe.
            Process.Start("chmod", "+x \"" + updater + "\"").WaitForExit();
            try
            {
                RunHostUntil(hostDir, "args.txt", argsFile =>
                {
                    string[] lines = File.ReadAllLines(argsFile);
                    Assert.Equal("8", lines[0]);
                    // The eighth argument must be the release's download URL, encoded as Base64 of
                    // UTF-8.
                    Assert.Equal((string)store["releases"][0]["d_down_url"], Encoding.UTF8.GetString(Convert.FromBase64String(lines[1])));
                });
            }
            finally
            {
                File.WriteAllText(releases, stored);
                // Deletes the whole temporary parent, which also holds the Update folder created
                // beside host.
                Directory.Delete(Path.GetDirectoryName(hostDir), true);
            }
        }

        string HostDir()
        {
            // With binaries in tests/bin/Debug/net48/, the trimmed path's parent is named Debug,
            // giving root/example/bin/Debug/net48.
            string testDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string configuration = Path.GetFileName(Path.GetDirectoryName(testDir));
            return Path.Combine(server.Root, "example", "bin", configuration, "net48");
        }

        /// <summary>
        /// 在 hostDir 以发布号 1 运行示例宿主，等 ../Update/ 下出现 fileName 后交给 check，再结束宿主
        /// </summary>
        void RunHostUntil(string hostDir, string fileName, Action<string> check)
        {
            string updateDir = Path.Combine(Path.GetDirectoryName(hostDir), "Update");
            // Clears any Update folder left by an earlier run, so stale files cannot satisfy the
            // search below.
            if (Directory.Exists(updateDir)) Directory.Delete(updateDir, true);

            // Standard input is redirected so the test can end the host by sending the newline its
            // ReadLine waits for.
            Process host = Process.Start(new ProcessStartInfo("mono", "ExampleHost.exe 1")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = hostDir
            });
            try
            {
                string found = null;
                // Polls for up to 300 × 100 ms, about 30 seconds, searching every subfolder of
                // Update.
                for (int i = 0; i < 300 && found == null; i++)
                {
                    Thread.Sleep(100);
                    found = Directory.Exists(updateDir) ? Directory.GetFiles(updateDir, fileName, SearchOption.AllDirectories).FirstOrDefault() : null;
                }
                Assert.NotNull(found);
                check(found);
            }
            finally
            {
                host.StandardInput.WriteLine();
                // Gives the host 10 seconds to exit after Enter, then kills it.
                if (!host.WaitForExit(10000)) host.Kill();
            }
        }

        [Fact]
        public void StartUpdateIgnoresReleaseThatIsNotNewer()
        {
            string dicName = AppDomain.CurrentDomain.BaseDirectory;
            // Drops the trailing separator so GetDirectoryName returns the parent of the test
            // folder.
            dicName = dicName.Substring(0, dicName.Length - 1);
            string updateDir = Path.Combine(Path.GetDirectoryName(dicName), "Update");
            if (Directory.Exists(updateDir)) Directory.Delete(updateDir, true);

            // Current and offered release numbers are both 3: an equal number must not count as
            // newer, so no Update folder may appear.
            Updater.Instance.currentReleaseNo = 3;
            Updater.Instance.StartUpdate(new UpdateInfo { ReleaseNO = 3, AppName = "示例应用", Version = "1.0", DownloadUrl = UpdateServerFixture.Url });

            Assert.False(Directory.Exists(updateDir));
        }

        [Fact]
        public void UploadSendsFieldsAndFileWithProgress()
        {
            string file = Path.GetTempFileName();
            // 13288 bytes of seeded, repeatable random data, not a whole multiple of 4096.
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
            // The server reports the name it stored the upload under in the fixture folder; that
            // file's bytes must equal the source exactly.
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(server.Folder, (string)json["data"]["file"])));
            // Progress must end at exactly 100 once the whole file has been sent.
            Assert.Equal(100, lastProgress);
            File.Delete(file);
        }

        [Fact]
        public void CancelledUploadReturnsEmpty()
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[4096 * 3]);
            // CancelAsync throws InvalidOperationException unless WorkerSupportsCancellation is
            // set.
            BackgroundWorker bw = new BackgroundWorker { WorkerSupportsCancellation = true };
            // Cancelling before the call sets CancellationPending, so the upload should stop and
            // return an empty string.
            bw.CancelAsync();

            Assert.Equal("", VELLELINHttpRequest.HttpUploadFile(UpdateServerFixture.Url + "upload", file, "file", new NameValueCollection(), bw));
            File.Delete(file);
        }
    }
}
