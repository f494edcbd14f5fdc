/*
 * Window that downloads an update package and installs it once the user confirms. The constructor
 * decodes its Base64 arguments and works out where the package will be saved. The download starts
 * only after the window has loaded. The completion handler reports any failure, or else asks the
 * user, via AlertWin, whether to install. Install stops the running host, unpacks the archive over
 * its directory and starts the host again.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Windows;

namespace Melrivik.AutoUpdater.UI
{
    /// <summary>
    /// DownFileProcess.xaml 的交互逻辑：下载更新包，确认后解压覆盖并重启宿主程序
    /// </summary>
    public partial class DownFileProcess : Window
    {
        string callExeName;
        string dicName;
        string zipFile;

        /// <summary>
        /// 参数均为 UTF-8 的 Base64 编码
        /// </summary>
        public DownFileProcess(string currentCallExeName, string tempPath, string dicName, string updateAppName, string version, string desc, string downloadUrl)
        {
            InitializeComponent();
            // Each argument is Base64 text of UTF-8; malformed input throws FormatException here
            // and the window is never built.
            this.callExeName = Decode(currentCallExeName);
            this.dicName = Decode(dicName);
            Uri packageUri = new Uri(Decode(downloadUrl));
            this.zipFile = Path.Combine(Decode(tempPath), Path.GetFileName(packageUri.LocalPath));
            this.txtAppName.Text = Decode(updateAppName);
            this.txtVersion.Text = "版本：" + Decode(version);
            this.txtDesc.Text = Decode(desc);

            // Starting the download on Loaded means progress events arrive only once the progress
            // bar and text controls are on screen.
            Loaded += new RoutedEventHandler(delegate(Object sl, RoutedEventArgs el)
            {
                WebClient client = new WebClient();
                client.DownloadProgressChanged += (sender, e) => this.progressBar.Value = e.ProgressPercentage;
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);
                client.DownloadFileAsync(packageUri, this.zipFile);
            });
        }

        static string Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // On failure the window stays open with the error text, and no prompt or install
            // follows.
            if (e.Error != null)
            {
                this.txtStatus.Text = "下载失败：" + e.Error.Message;
                return;
            }
            // Forces the bar full, since the last progress event may report less than 100.
            this.progressBar.Value = this.progressBar.Maximum;
            this.txtStatus.Text = "下载完成";

            AlertWin alert = new AlertWin("更新已下载，是否关闭正在运行的程序并立即更新？")
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            alert.ShowDialog();
            if (alert.YesBtnSelected)
            {
                Install();
            }
            // The window closes whether or not the user chose to install.
            Close();
        }

        /// <summary>
        /// 结束宿主程序，解压覆盖其目录，再启动它
        /// </summary>
        private void Install()
        {
            // Matches processes by file name without extension, so app.exe becomes app. Each
            // process is killed and then awaited, so its files are no longer in use when they are
            // overwritten below.
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(callExeName)))
            {
                process.Kill();
                process.WaitForExit();
            }

            using (ZipArchive archive = ZipFile.OpenRead(zipFile))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.Combine(dicName, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Directory entries have an empty Name; for them, only the folder created
                    // above is needed.
                    if (entry.Name.Length > 0)
                    {
                        entry.ExtractToFile(target, true);
                    }
                }
            }

            // Setting the working directory to the install folder lets the restarted host find
            // files given by relative paths.
            Process.Start(new ProcessStartInfo(Path.Combine(dicName, callExeName)) { WorkingDirectory = dicName });
        }
    }
}
