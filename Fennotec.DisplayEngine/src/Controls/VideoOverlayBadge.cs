/*
 * Draws a translucent black circle, 72 units wide, with a white play glyph centred in it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Fennotec.DisplayEngine.Controls
{
    /// <summary>The play mark laid over a video's poster frame.</summary>
    public class VideoOverlayBadge : UserControl
    {
        public VideoOverlayBadge()
        {
            // Pointer input passes through the badge to whatever lies beneath it.
            IsHitTestVisible = false;
            // A corner radius of 36, half the 72 size, rounds the border into a full circle.
            Content = new Border
            {
                Width = 72,
                Height = 72,
                CornerRadius = new CornerRadius(36),
                Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)),
                Child = new TextBlock
                {
                    Text = "▶",
                    FontSize = 30,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
        }
    }
}
