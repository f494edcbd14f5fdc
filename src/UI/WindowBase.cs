/*
 * Base window that supplies Yes/No buttons from its control template. Its style comes from
 * App.xaml, and the buttons are picked out of the template once it is applied.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melrivik.AutoUpdater.UI
{
    /// <summary>
    /// 带“是/否”按钮的窗口，外观见 App.xaml
    /// </summary>
    public class WindowBase : Window
    {
        public Button YesButton { get; private set; }
        public Button NoButton { get; private set; }

        public WindowBase()
        {
            // An implicit style applies only to the exact type it targets, so subclasses look up
            // the WindowBase-keyed style explicitly.
            SetResourceReference(StyleProperty, typeof(WindowBase));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Both buttons stay null until the template is applied, and remain null if the
            // template lacks a part with that name.
            YesButton = (Button)GetTemplateChild("YesButton");
            NoButton = (Button)GetTemplateChild("NoButton");
        }
    }
}
