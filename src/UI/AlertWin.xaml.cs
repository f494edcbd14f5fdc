/*
 * A yes/no dialog that shows a message and records in YesBtnSelected which button closed it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Melrivik.AutoUpdater.UI
{
    /// <summary>
    /// AlertWin.xaml 的交互逻辑
    /// </summary>
    public partial class AlertWin : WindowBase
    {
        public AlertWin(string msg)
        {
            InitializeComponent();


            // Captions, message text and click handlers are attached once the window has loaded,
            // so the XAML-declared controls exist.
            Loaded += new RoutedEventHandler(delegate(Object sl, RoutedEventArgs el)
            {
                YesButton.Content = "是";
                NoButton.Content = "否";
                this.txtMsg.Text = msg;
                this.YesButton.Click += new RoutedEventHandler((sender, e) =>
                {
                    this.YesBtnSelected = true;
                    Close();
                });

                this.NoButton.Click += new RoutedEventHandler((sender, e) =>
                {
                    this.YesBtnSelected = false;
                    Close();
                });
            }
             );
        }

        /// <summary>
        /// Stays false when the window is closed without pressing either button, so callers see
        /// that case the same as a No.
        /// </summary>
        public bool YesBtnSelected = false;
    }
}
