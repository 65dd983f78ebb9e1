// Stand-in for TtUI (not served by NuGet here): an on-screen number keypad.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TtUI
{
    /// <summary>
    /// Takes a number with at most `place` decimals; OK raises Ok only for a number within
    /// min..max, otherwise it shows the allowed range. The Ok handler closes the keypad.
    /// </summary>
    public class NumKey : Window
    {
        readonly TextBlock mDisplay = new TextBlock { FontSize = 26, Margin = new Thickness(10), TextAlignment = TextAlignment.Right };
        readonly TextBlock mHint = new TextBlock { Foreground = Brushes.Red, Margin = new Thickness(10, 0, 10, 0) };
        string mText = "0";
        int mPlace;
        double mMin = double.MinValue;
        double mMax = double.MaxValue;

        public event Action<object, double> Ok;

        public NumKey()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SizeToContent = SizeToContent.WidthAndHeight;
            Topmost = true;

            var keys = new UniformGrid { Columns = 3 };
            foreach (string key in new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", ".", "0", "←", "清除", "取消", "确定" })
            {
                var button = new Button { Content = key, Width = 90, Height = 60, FontSize = 20, Margin = new Thickness(3) };
                button.Click += (s, e) => Press(key);
                keys.Children.Add(button);
            }
            var panel = new StackPanel();
            panel.Children.Add(mDisplay);
            panel.Children.Add(mHint);
            panel.Children.Add(keys);
            Content = panel;
            Refresh();
        }

        public void SetNum(double num)
        {
            mText = num.ToString("F" + mPlace, CultureInfo.InvariantCulture);
            Refresh();
        }

        public void SetPlace(int place)
        {
            mPlace = Math.Max(0, place);
        }

        public void SetMin(double min)
        {
            mMin = min;
        }

        public void SetMax(double max)
        {
            mMax = max;
        }

        void Press(string key)
        {
            mHint.Text = "";
            int dot = mText.IndexOf('.');
            switch (key)
            {
                case "←":
                    mText = mText.Length > 1 ? mText.Substring(0, mText.Length - 1) : "0";
                    break;
                case "清除":
                    mText = "0";
                    break;
                case "取消":
                    Close();
                    return;
                case "确定":
                    Confirm();
                    return;
                case ".":
                    if (mPlace > 0 && dot < 0) mText += ".";
                    break;
                default:
                    if (dot >= 0 && mText.Length - dot > mPlace) break;
                    mText = mText == "0" ? key : mText + key;
                    break;
            }
            Refresh();
        }

        void Confirm()
        {
            double value = Math.Round(double.Parse(mText.TrimEnd('.'), CultureInfo.InvariantCulture), mPlace);
            if (value < mMin || value > mMax)
            {
                mHint.Text = string.Format("范围 {0} - {1}", mMin, mMax);
                return;
            }
            Ok?.Invoke(this, value);
        }

        void Refresh()
        {
            mDisplay.Text = mText;
        }
    }
}
