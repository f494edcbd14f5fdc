/*
 * Console host that checks for updates using the release number in args[0], then stays running
 * until Enter is pressed.
 */
using System;

namespace Melrivik.AutoUpdater
{
    /// <summary>
    /// 示例宿主程序：用参数给出的发布号检查更新
    /// </summary>
    class ExampleHost
    {
        static void Main(string[] args)
        {
            Updater.CheckUpdateStatus(int.Parse(args[0]));
            Console.WriteLine("正在检查更新，按回车键退出");
            Console.ReadLine();
        }
    }
}
