/*
 * Checks a remote service for a newer release and, if one exists, launches a separate copy of the
 * updater executable with the release details. CheckUpdateStatus stores the current release number
 * on the shared singleton and starts a BackgroundWorker. The worker posts to the version endpoint
 * and leaves the reply in a static field. The completion handler parses that JSON and, on code 0
 * with release data, builds an UpdateInfo and calls StartUpdate. StartUpdate copies
 * AutoUpdater.exe into a per-run folder beside the application folder and starts that copy,
 * passing each value Base64-encoded.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;

namespace Melrivik.AutoUpdater
{
    public class Updater
    {
        /// <summary>
        /// Raw reply body written by the worker's DoWork and read by worker_RunWorkerCompleted; it
        /// keeps its value between checks.
        /// </summary>
        static string result = null;

        private static Updater _instance;

        /// <summary>
        /// Created on first access and shared by the static check methods and the completion
        /// handler.
        /// </summary>
        public static Updater Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Updater();
                }
                return _instance;
            }
        }

        /// <summary>
        /// 发送请求，检查更新
        /// </summary>
        public static void CheckUpdateStatus(int currentReleaseNo)
        {
            Instance.currentReleaseNo = currentReleaseNo;
            // The request runs asynchronously, so this returns before any update is found.
            initBackgroundWorker();
        }

        private static void initBackgroundWorker()
        {
            BackgroundWorker worker = new BackgroundWorker();
            string url = Constants.CHECKNEWESTVERSION;
            string paraUrlCoded = "type={0}&releaseno={1}&_api_key={2}";
            // For release 12, this gives "type=windows&releaseno=12&_api_key=" followed by the
            // key.
            paraUrlCoded = string.Format(paraUrlCoded, "windows", Instance.currentReleaseNo, Constants.API_KEY);

            worker.DoWork += new DoWorkEventHandler(delegate(object s, DoWorkEventArgs ev)
            {
                // Runs off the calling thread; the body reaches the completion handler only
                // through the static result field.
                result = VELLELINHttpRequest.ProcessRequest(url, paraUrlCoded);
            });

            //完成之后调用的方法
            worker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.WorkerReportsProgress = true;
            worker.RunWorkerAsync();
        }

        private static void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An empty or whitespace reply ends the check with no update.
            if (!string.IsNullOrWhiteSpace(result))
            {
                Newtonsoft.Json.Linq.JObject responseJson = Newtonsoft.Json.Linq.JObject.Parse(result);

                object code = responseJson["code"];
                Newtonsoft.Json.Linq.JToken data = responseJson["data"];
                // Both must hold: code must print as "0" and the data text must contain the
                // d_release_no key; otherwise nothing happens.
                if ("0".Equals(code.ToString()) && data.ToString().Contains("d_release_no"))
                {
                    UpdateInfo updateInfo = new UpdateInfo();
                    updateInfo.AppName = "示例应用";
                    updateInfo.ReleaseNO = int.Parse(data["d_release_no"].ToString());
                    updateInfo.Version = data["d_version"].ToString();
                    updateInfo.Desc = data["d_release_description"].ToString();
                    // This is a new random Guid, not a checksum of the download, so each update
                    // run gets its own folder.
                    updateInfo.MD5 = Guid.NewGuid();
                    updateInfo.DownloadUrl = data["d_down_url"].ToString();
                    Instance.StartUpdate(updateInfo);
                }

            }
        }

        public string CallExeName
        {
            get
            {
                // Read from Constants, not from the running executable.
                return Constants.AppName;
            }
        }

        /// <summary>
        /// Set by CheckUpdateStatus, sent in the request, and compared with the server's release
        /// number in StartUpdate.
        /// </summary>
        public int currentReleaseNo { get; set; }

        public virtual string CurrentApplicationDirectory
        {
            get
            {
                // The folder of the entry assembly; subclasses can override this.
                return Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            }
        }

        public bool UpdateFinished = false;

        //隔壳程序目录
        string _callExeName;


        /// <summary>
        /// 开始更新
        /// </summary>
        public void StartUpdate(UpdateInfo updateInfo)
        {
            //自己更新完后不再重新刷起
            if (Instance.currentReleaseNo >= updateInfo.ReleaseNO) return;

            string dicName = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a separator; dropping it lets LastIndexOf find the parent.
            // For example, C:\Apps\Demo\ becomes C:\Apps\Demo, and the temporary root becomes
            // C:\Apps\Update.
            dicName = dicName.Substring(0, dicName.Length - 1);

            //先将自己复制到临时目录
            //组装临时目录
            string tempPath = dicName.Substring(0, dicName.LastIndexOf(Path.DirectorySeparatorChar));
            tempPath = Path.Combine(tempPath, "Update");
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }
            // The final path is parent\Update\guid; each level is created if it is missing.
            tempPath = Path.Combine(tempPath, updateInfo.MD5.ToString());
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            string sourceFile = Path.Combine(dicName, "AutoUpdater.exe");
            string destFile = Path.Combine(tempPath, "AutoUpdater.exe");
            // Overwrites any earlier copy; throws if AutoUpdater.exe is absent from the
            // application folder.
            File.Copy(sourceFile, destFile, true);

            //启动隔壳程序准备更新
            ProcessStartInfo processStartInfo = new ProcessStartInfo(destFile);
            processStartInfo.UseShellExecute = false;
            // The copied executable starts in its own temporary folder.
            processStartInfo.WorkingDirectory = destFile.Substring(0, destFile.LastIndexOf(Path.DirectorySeparatorChar));
            updateInfo.Desc = updateInfo.Desc;
            // After "update" come seven space-separated values, each UTF-8 encoded and then
            // Base64-encoded, so spaces and non-ASCII text stay inside single arguments. An empty
            // description is sent as a quoted empty string, which keeps the download URL in the
            // eighth position.
            processStartInfo.Arguments = "update" + " "
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(CallExeName)) + " "
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(tempPath)) + " "
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(dicName)) + " "
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(updateInfo.AppName)) + " "
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(updateInfo.Version)) + " "
                + (string.IsNullOrEmpty(updateInfo.Desc) ? "\"\"" : Convert.ToBase64String(Encoding.UTF8.GetBytes(updateInfo.Desc))) + " "
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(updateInfo.DownloadUrl));
            // The child process is not awaited; StartUpdate returns as soon as it starts.
            Process.Start(processStartInfo);
        }
    }
}
