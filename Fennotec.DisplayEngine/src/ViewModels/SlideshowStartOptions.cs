/*
 * Carries the inputs for starting a slideshow as plain settable properties. Images starts as an
 * empty list; every other reference property starts as null, and the two flags start false.
 */
using System.Collections.Generic;
using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.ViewModels;

public class SlideshowStartOptions
{
    public List<ImageItem> Images { get; set; } = new List<ImageItem>();
    public List<ImageItem>? AllFolderImages { get; set; }
    public ImageItem? StartingImage { get; set; }
    public SortMode? OverrideSortMode { get; set; }
    public bool StartPaused { get; set; }
    public Tag? Tag { get; set; }
    public bool IsFolderSubselection { get; set; }
    public List<ImageItem>? OriginalSelection { get; set; }
    public List<ImageItem>? OriginalFolder { get; set; }
    public SortMode? OriginalSortMode { get; set; }
}
