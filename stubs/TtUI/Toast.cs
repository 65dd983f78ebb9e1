// Stand-in for TtUI (not served by NuGet here): a short message that closes by itself.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TtUI
{
    public static class Toast
    {
        /// <summary>Shows the text near the bottom of the screen for 2 seconds.</summary>
        public static void Show(string text)
        {
            var win = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(20, 10, 20, 10),
                    Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 18, TextAlignment = TextAlignment.Center }
                }
            };
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                win.Close();
            };
            win.Show();
            timer.Start();
        }
    }
}
