/*
 * Runs the updater process. When the first argument is "update", it reads seven positional
 * arguments and hands them, unchanged, to a DownFileProcess window. That window is centred on
 * screen and run by a WPF App on this STA thread. Exceptions thrown while reading the arguments or
 * running the window are shown in a message box.
 */
using Melrivik.AutoUpdater.UI;
using System;
using System.Windows;


namespace Melrivik.AutoUpdater
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // With no arguments the process exits at once; a first argument other than "update"
            // also does nothing.
            if (args.Length == 0) return;

             try
             {
                 if (args[0] == "update")
                 {
                     // Eight arguments are needed in all; with fewer, the IndexOutOfRangeException
                     // is caught below and shown as an update failure.
                     string currentCallExeName = args[1];
                     string tempPath = args[2];
                     string dicName = args[3];
                     string updateAppName = args[4];
                     string version = args[5];
                     string Desc = args[6];
                     string DownloadUrl = args[7];
                     App app = new App();
                     DownFileProcess processWindow = new DownFileProcess(currentCallExeName, tempPath, dicName, updateAppName, version, Desc, DownloadUrl)
                     {
                         WindowStartupLocation = WindowStartupLocation.CenterScreen
                     };
                     // Run blocks until the application shuts down.
                     app.Run(processWindow);
                 }
             }
             catch (Exception ex)
             {
                 MessageBox.Show("更新失败：" + ex.Message);
             }
            
        }
    }
}
