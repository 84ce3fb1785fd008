using CommunityToolkit.Mvvm.ComponentModel;

namespace Fennotec.DisplayEngine.ViewModels;

/// <summary>One slideshow window's state: its pool, the photo on screen, pause, zoom and the transition under way.</summary>
public partial class SlideshowViewModel : ObservableObject
{
}
