/*
 * Builds a dark, rounded panel with a heading, a list of shortcut lines and a "Got it" button
 * whose click is passed on as an event. The list is filled once, when the control loads. The keys
 * bound in the data context's settings come first, followed by the fixed keys. When the data
 * context is not a SlideshowViewModel, only the fixed keys are shown.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fennotec.DisplayEngine.ViewModels;

namespace Fennotec.DisplayEngine.Controls
{
    /// <summary>
    /// The first-run tip listing the slideshow's keys: the configured bindings of the window's
    /// view model, then the fixed keys. Its "Got it" button raises <see cref="GotItClicked"/>.
    /// </summary>
    public class KeyboardShortcutsOverlay : UserControl
    {
        /// <summary>
        /// These lines are shown as written, after every configured binding.
        /// </summary>
        private static readonly string[] FixedKeys =
        {
            "Home / End  —  First / last photo",
            "Page Up / Page Down  —  Ten photos back / ahead",
            "S  —  Reshuffle",
            "H  —  Show or hide the timer",
            "I  —  Image scaling",
            "F  —  Image filter",
            "C  —  Standard or collage",
            "O  —  Open the video in the external player",
            "− / +  —  Fewer / more flow columns",
            "↑ / ↓  —  Flow scroll direction",
        };

        public event EventHandler? GotItClicked;

        public KeyboardShortcutsOverlay()
        {
            var keys = new TextBlock { Foreground = Brushes.White, FontSize = 14, LineHeight = 22 };
            var gotIt = new Button
            {
                Content = "Got it",
                HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(16, 4, 16, 4),
                Margin = new Thickness(0, 14, 0, 0),
            };
            // The sender passed on is the overlay, not the button.
            gotIt.Click += (_, _) => GotItClicked?.Invoke(this, EventArgs.Empty);

            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x20, 0x20, 0x20)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(22),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = "Keyboard shortcuts", Foreground = Brushes.White, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) },
                        keys,
                        gotIt,
                    },
                },
            };
            // The DataContext is inherited and usually only arrives after construction, so the
            // text waits for Loaded. It is not rebuilt if the bindings or the DataContext change
            // later.
            Loaded += (_, _) => keys.Text = string.Join("\n", ConfiguredKeys().Concat(FixedKeys));
        }

        /// <summary>
        /// Each binding becomes "description — key", with a space added wherever a lowercase letter
        /// is followed by an uppercase one. For example, "MediaPlayPause" becomes "Media Play
        /// Pause". Lines keep the order in which KeyBindings enumerates them.
        /// </summary>
        private IEnumerable<string> ConfiguredKeys() =>
            (DataContext as SlideshowViewModel)?.Settings.KeyBindings
                .Select(binding => $"{binding.Value.Description}  —  {Regex.Replace(binding.Key.ToString(), "(?<=[a-z])(?=[A-Z])", " ")}")
            ?? Enumerable.Empty<string>();
    }
}
