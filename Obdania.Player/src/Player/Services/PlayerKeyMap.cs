using System;
using System.Windows;
using System.Windows.Input;

namespace Obdania.Player.Services
{
    // What a key pressed on a wall means.
    public enum PlayerKeyCommand
    {
        None,
        Exit,
        OpenControls,
        Next,
        Previous,
        TogglePause,
        StylePhotoWall,
        StyleMemoryTable,
        StyleClassic,
    }

    public static class PlayerKeyMap
    {
        // A decision with no WPF window in it, so it can be tested on its own.
        public static PlayerKeyCommand CommandFor(Key key, Key systemKey, ModifierKeys modifiers)
        {
            // Escape and Alt+F4 leave, and they are checked first so that nothing below
            // can ever shadow them.
            if (key == Key.Escape) return PlayerKeyCommand.Exit;
            // Alt+F4 arrives as Key.System with F4 in SystemKey, not as Key.F4.
            if (key == Key.System && systemKey == Key.F4) return PlayerKeyCommand.Exit;

            // Anything else with a modifier held is someone else's keystroke.
            if ((modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) != 0)
            {
                return PlayerKeyCommand.None;
            }

            // Both the top-row digits and the number pad pick a style.
            return key switch
            {
                Key.Right => PlayerKeyCommand.Next,
                Key.Left => PlayerKeyCommand.Previous,
                Key.Space => PlayerKeyCommand.TogglePause,
                Key.D1 or Key.NumPad1 => PlayerKeyCommand.StylePhotoWall,
                Key.D2 or Key.NumPad2 => PlayerKeyCommand.StyleMemoryTable,
                Key.D3 or Key.NumPad3 => PlayerKeyCommand.StyleClassic,
                _ => PlayerKeyCommand.None,
            };
        }

        /// <summary>
        /// The look a 1/2/3 key asks for, or null for any other command.
        /// </summary>
        public static PlayerStyle? StyleFor(PlayerKeyCommand command) => command switch
        {
            PlayerKeyCommand.StylePhotoWall => PlayerStyle.PhotoWall,
            PlayerKeyCommand.StyleMemoryTable => PlayerStyle.MemoryTable,
            PlayerKeyCommand.StyleClassic => PlayerStyle.Classic,
            _ => null,
        };
    }

    /// <summary>
    /// One input path watching every window, rather than the window each key happened to
    /// be delivered to.
    /// </summary>
    public static class PlayerKeyRouter
    {
        private static bool _registered;
        private static Action<PlayerKeyCommand>? _onCommand;

        public static void Install(Action<PlayerKeyCommand> onCommand)
        {
            // Replaced on every call, so the handler always reaches the latest callback, while
            // registration happens only once.
            _onCommand = onCommand;
            if (_registered) return;
            _registered = true;

            // A class handler sees keys on every Window, including ones created later, such as
            // collage walls.
            EventManager.RegisterClassHandler(
                typeof(Window),
                UIElement.PreviewKeyDownEvent,
                new KeyEventHandler((_, e) =>
                {
                    // A key already handled by a control is left alone.
                    if (e.Handled) return;
                    if (Route(e.Key, e.SystemKey, Keyboard.Modifiers, _onCommand)) e.Handled = true;
                }));
        }

        public static bool Route(Key key, Key systemKey, ModifierKeys modifiers, Action<PlayerKeyCommand>? onCommand)
        {
            var command = PlayerKeyMap.CommandFor(key, systemKey, modifiers);
            if (command == PlayerKeyCommand.None || onCommand == null) return false;
            onCommand(command);
            return true;
        }
    }
}
