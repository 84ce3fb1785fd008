namespace Obdania.ViewModels;

/// <summary>
/// One candidate removable drive for USB import, with a label that names it.
/// </summary>
public sealed class RemovableDriveOption
{
    public RemovableDriveOption(string rootPath, string label)
    {
        RootPath = rootPath;
        Label = label;
    }

    public string RootPath { get; }

    /// <summary>Names the kind of removable drive (never just a letter, e.g. "Removable disk").</summary>
    public string Label { get; }

    /// <summary>
    /// Returning the label lets a list that shows the object directly display the drive's name and
    /// not the type name.
    /// </summary>
    public override string ToString() => Label;
}
