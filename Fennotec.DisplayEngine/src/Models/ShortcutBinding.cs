/*
 * Holds a WPF key plus modifier flags and turns them into a readable shortcut label. Description
 * rebuilds the label from the current Key and Modifiers on every read, so changing either property
 * changes the next label.
 */
using System.Windows.Input;

namespace Fennotec.DisplayEngine.Models
{
    public class ShortcutBinding
    {
        public Key Key { get; set; }
        public ModifierKeys Modifiers { get; set; }

        public ShortcutBinding(Key key, ModifierKeys modifiers = ModifierKeys.None)
        {
            Key = key;
            Modifiers = modifiers;
        }

        public string Description
        {
            get
            {
                // Key.None marks an unassigned binding, and any modifiers are ignored then, so
                // Ctrl with no key still reads as the unset label.
                if (Key == Key.None) return "Not Set";

                // Modifiers are listed in the fixed order Ctrl, Alt, Shift, Win; for example,
                // Control|Shift with Key.A gives "Ctrl+Shift+A".
                var parts = new System.Collections.Generic.List<string>();
                if (Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
                if (Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
                if (Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
                if (Modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");

                // Only the listed keys get custom names or arrow glyphs, and every other key uses
                // its enum name, so the digit key 1 shows as "D1".
                string keyName = Key switch
                {
                    Key.Space => "Space",
                    Key.Return => "Enter",
                    Key.Tab => "Tab",
                    Key.Delete => "Delete",
                    Key.Escape => "Escape",
                    Key.Right => "→",
                    Key.Left => "←",
                    Key.Up => "↑",
                    Key.Down => "↓",
                    _ => Key.ToString()
                };

                parts.Add(keyName);
                return string.Join("+", parts);
            }
        }
    }
}
