/*
 * WPF application object; its constructor loads the resources and styles declared in App.xaml.
 */
using System.Windows;

namespace Melrivik.AutoUpdater
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
        }
    }
}
