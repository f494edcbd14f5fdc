/*
 * Holds one available release. Updater fills it from the server's JSON reply and passes it to
 * StartUpdate.
 */
using System;
using System.Linq;

namespace Melrivik.AutoUpdater
{
    [Serializable]
    public class UpdateInfo
    {
        public UpdateInfo()
        { }

        /// <summary>
        /// 应用名称，不参与比较
        /// </summary>
        public string AppName { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Compared with the running release number; StartUpdate proceeds only when this is larger.
        /// </summary>
        public int ReleaseNO { get; set; }

        public string RequiredMinVersion { get; set; }
        /// <summary>
        /// Updater sets this to a new random Guid and uses it to name the temporary update folder.
        /// </summary>
        public Guid MD5 { get; set; }

        private string _desc;

        /// <summary>
        /// 版本说明,不参与比较
        /// </summary>
        public string Desc
        {
            get
            {
                return _desc;
            }
            set
            {
                // Splits on CR and LF, drops empty pieces and rejoins with the platform newline,
                // so blank lines vanish: "a\r\n\r\nb" becomes "a", newline, "b". A null value
                // throws.
                _desc = string.Join(Environment.NewLine, value.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        public string DownloadUrl
        {
            get;
            set;
        }
    }
}
