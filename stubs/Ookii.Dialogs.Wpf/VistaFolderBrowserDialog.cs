// Stand-in for the Ookii.Dialogs.Wpf package, which the package registry does not serve.
// It holds only the one class the shell uses and hands the work on to WPF's own
// Microsoft.Win32.OpenFolderDialog.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf;

/// <summary>A folder picker: the members the shell calls, over <see cref="OpenFolderDialog"/>.</summary>
public class VistaFolderBrowserDialog
{
    public string Description { get; set; } = string.Empty;

    public bool UseDescriptionForTitle { get; set; }

    public bool Multiselect { get; set; }

    /// <summary>The chosen folder; a path set beforehand is the folder the picker opens in.</summary>
    public string SelectedPath { get; set; } = string.Empty;

    public bool? ShowDialog()
    {
        var dialog = new OpenFolderDialog
        {
            Multiselect = Multiselect,
            Title = UseDescriptionForTitle ? Description : string.Empty
        };
        if (!string.IsNullOrWhiteSpace(SelectedPath))
            dialog.InitialDirectory = SelectedPath;

        var result = dialog.ShowDialog();
        if (result == true)
            SelectedPath = dialog.FolderName;
        return result;
    }
}
