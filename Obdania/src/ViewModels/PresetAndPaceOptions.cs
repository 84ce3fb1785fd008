/*
 * Wraps display presets and named pace values in seconds as selectable list items, each with an
 * IsSelected flag that notifies bound views when it changes.
 */
using System.Windows;
using Microsoft.Win32;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Obdania.Presets;

using Forms = System.Windows.Forms;

namespace Obdania.ViewModels;

public partial class PresetOption : ObservableObject
{
    public PresetOption(DisplayPreset preset) => Preset = preset;
    public DisplayPreset Preset { get; }
    /// <summary>
    /// Name and Description read through to the wrapped preset on each access instead of holding
    /// their own values.
    /// </summary>
    public string Name => Preset.Name;
    public string Description => Preset.Description;

    [ObservableProperty] private bool _isSelected;
}

public partial class PaceOption : ObservableObject
{
    public PaceOption(string name, double seconds)
    {
        Name = name;
        Seconds = seconds;
    }

    public string Name { get; }
    public double Seconds { get; }

    [ObservableProperty] private bool _isSelected;
}
