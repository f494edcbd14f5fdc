/*
 * Exposes the host's update settings, read from appSettings again on every access, so a missing
 * key yields null.
 */
using System.Configuration;

namespace Melrivik.AutoUpdater
{
    /// <summary>
    /// 宿主程序的更新设置，读自其 App.config 的 appSettings
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// 检查更新的请求地址
        /// </summary>
        public static string CHECKNEWESTVERSION
        {
            get { return ConfigurationManager.AppSettings["CHECKNEWESTVERSION"]; }
        }

        /// <summary>
        /// Raw appSettings value under the same key name; nothing shown here uses it.
        /// </summary>
        public static string API_KEY
        {
            get { return ConfigurationManager.AppSettings["API_KEY"]; }
        }

        /// <summary>
        /// 宿主程序的exe文件名，更新后重新启动它
        /// </summary>
        public static string AppName
        {
            get { return ConfigurationManager.AppSettings["AppName"]; }
        }
    }
}
