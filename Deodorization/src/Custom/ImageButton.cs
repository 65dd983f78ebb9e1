/*
 * Subclasses Button to add a ButtonImage dependency property holding an ImageSource, which
 * templates or bindings can use as the picture the button shows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Deodorization.Custom
{
    public class ImageButton : Button
    {
        /// <summary>
        /// Defaults to null, and AffectsRender makes WPF re-render the button when the image
        /// changes.
        /// </summary>
        public static readonly DependencyProperty ButtonImageProperty =
            DependencyProperty.Register("ButtonImage", typeof(ImageSource), typeof(ImageButton), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public ImageSource ButtonImage
        {
            get
            {
                return (ImageSource)GetValue(ButtonImageProperty);
            }

            set
            {
                SetValue(ButtonImageProperty, value);
            }
        }
    }
}
