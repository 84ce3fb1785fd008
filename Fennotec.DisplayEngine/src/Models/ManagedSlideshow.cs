/*
 * Bundles one slideshow with its view model, its window (absent when built for defer-show), target
 * screen, creation time and the set of image Guids already shown on it. Identity is the Id alone,
 * shared by Equals, GetHashCode and the == and != operators. Two instances with the same Id
 * therefore compare equal even if their other members differ.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Fennotec.DisplayEngine.ViewModels;
using Fennotec.DisplayEngine.Views;

namespace Fennotec.DisplayEngine.Models;

public class ManagedSlideshow : IEquatable<ManagedSlideshow>
{
    public Guid Id { get; }
    public SlideshowViewModel ViewModel { get; }
    public SlideshowWindow Window { get; }
    public Screen Screen { get; set; }
    public DateTime CreatedAt { get; }
    /// <summary>
    /// HashSet.Add ignores repeats, so marking an image twice has no further effect.
    /// </summary>
    public HashSet<Guid> SeenImages { get; } = new();

    public ManagedSlideshow(Guid id, SlideshowViewModel viewModel, SlideshowWindow window, Screen screen = null)
    {
        Id = id;
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        Window = window ?? throw new ArgumentNullException(nameof(window));
        Screen = screen;
        // Local time at construction.
        CreatedAt = DateTime.Now;
    }

    public ManagedSlideshow(SlideshowViewModel viewModel, SlideshowWindow window, Screen screen = null)
        : this(Guid.NewGuid(), viewModel, window, screen)
    {
    }

    /// <summary>
    /// Creates a new ManagedSlideshow without a Window (for defer-show mode)
    /// </summary>
    internal ManagedSlideshow(Guid id, SlideshowViewModel viewModel)
    {
        Id = id;
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        // Window is get-only, so an instance made through this constructor never gains a window;
        // code reading Window must allow for null.
        Window = null;
        Screen = null;
        CreatedAt = DateTime.Now;
    }

    public void MarkImageAsSeen(Guid imageId)
    {
        SeenImages.Add(imageId);
    }

    public bool HasSeenImage(Guid imageId)
    {
        return SeenImages.Contains(imageId);
    }

    public void ClearSeenImages()
    {
        SeenImages.Clear();
    }

    public bool Equals(ManagedSlideshow other)
    {
        if (other is null)
            return false;

        return Id == other.Id;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as ManagedSlideshow);
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }

    public static bool operator ==(ManagedSlideshow left, ManagedSlideshow right)
    {
        // Handles null on either side: two nulls are equal, and a null right operand makes Equals
        // return false.
        if (left is null)
            return right is null;
        return left.Equals(right);
    }

    public static bool operator !=(ManagedSlideshow left, ManagedSlideshow right)
    {
        return !(left == right);
    }
}
