// Stand-in for HandyControl (not served by NuGet here): WaveProgressBar shown as a plain progress bar.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls
{
    /// <summary>A progress bar (Value of Maximum); ShowText is kept but draws no text.</summary>
    public class WaveProgressBar : ProgressBar
    {
        public static readonly DependencyProperty ShowTextProperty =
            DependencyProperty.Register("ShowText", typeof(bool), typeof(WaveProgressBar), new PropertyMetadata(true));

        public bool ShowText
        {
            get => (bool)GetValue(ShowTextProperty);
            set => SetValue(ShowTextProperty, value);
        }
    }
}
