// Stand-in for TtUI (not served by NuGet here): a confirm dialog with OK and Cancel.
using System;
using System.Windows;
using System.Windows.Controls;

namespace TtUI
{
    public class Choose : Window
    {
        readonly TextBlock mMessage = new TextBlock { FontSize = 18, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20) };

        /// <summary>Raised by the OK button; the handler closes the dialog. Cancel just closes it.</summary>
        public event Action OK;

        public Choose()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            Topmost = true;

            var ok = new Button { Content = "确定", Width = 100, Height = 40, Margin = new Thickness(10) };
            var cancel = new Button { Content = "取消", Width = 100, Height = 40, Margin = new Thickness(10) };
            ok.Click += (s, e) => OK?.Invoke();
            cancel.Click += (s, e) => Close();

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            var panel = new StackPanel();
            panel.Children.Add(mMessage);
            panel.Children.Add(buttons);
            Content = panel;
        }

        public void SetMessage(string message)
        {
            mMessage.Text = message;
        }

        /// <summary>Asks and waits: OK when confirmed, otherwise Cancel.</summary>
        public static MessageBoxResult Show(string message)
        {
            var result = MessageBoxResult.Cancel;
            var choose = new Choose();
            choose.SetMessage(message);
            choose.OK += () =>
            {
                result = MessageBoxResult.OK;
                choose.Close();
            };
            choose.ShowDialog();
            return result;
        }
    }
}
