using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Fennotec.DisplayEngine.Abstractions;
using Fennotec.DisplayEngine.Models;

namespace Fennotec.DisplayEngine.Services;

/// <summary>
/// Structured outcome of a host-side image operation: a success flag, an error kind, and the
/// title and message shown to the user. The message is surfaced through
/// <see cref="Notification"/> and <see cref="EngineServices.Shell"/>.
/// </summary>
public sealed class ImageOperationResult
{
    private ImageOperationResult(bool succeeded, ImageOperationError error, string title, string message)
    {
        Succeeded = succeeded;
        Error = error;
        Title = title;
        Message = message;
    }

    public bool Succeeded { get; }
    public ImageOperationError Error { get; }
    public string Title { get; }
    public string Message { get; }

    /// <summary>
    /// The result as an engine notification, or <c>null</c> when there is no message.
    /// A success with a message (only <c>ExportToDesktop</c> has one) reports as Success;
    /// a failure reports as Error.
    /// </summary>
    public HostNotification? Notification =>
        string.IsNullOrEmpty(Message)
            ? null
            : new HostNotification(
                Succeeded ? HostNotificationKind.Success : HostNotificationKind.Error,
                Title,
                Message);

    internal static ImageOperationResult Ok() =>
        new(true, ImageOperationError.None, string.Empty, string.Empty);

    internal static ImageOperationResult Ok(string title, string message) =>
        new(true, ImageOperationError.None, title, message);

    internal static ImageOperationResult Fail(ImageOperationError error, string message) =>
        new(false, error, "Error", message);
}

/// <summary>
/// Host-side image operations: open, reveal, copy and export. Each reports its notification
/// through the shell and returns a structured <see cref="ImageOperationResult"/> so the caller
/// can observe whether the operation succeeded.
/// </summary>
public static class ImageOperations
{
    public static ImageOperationResult OpenInDefaultViewer(ImageItem imageItem)
    {
        try
        {
            if (!File.Exists(imageItem.FilePath))
            {
                return Report(ImageOperationResult.Fail(
                    ImageOperationError.FileNotFound,
                    "Failed to open image: the file no longer exists."));
            }

            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = imageItem.FilePath,
                UseShellExecute = true
            };
            Process.Start(processStartInfo);
            return ImageOperationResult.Ok();
        }
        catch (Exception ex)
        {
            return Report(ImageOperationResult.Fail(
                ImageOperationError.OperationFailed,
                "Failed to open image: " + ex.Message));
        }
    }

    public static ImageOperationResult RevealInExplorer(ImageItem imageItem)
    {
        try
        {
            if (!File.Exists(imageItem.FilePath))
            {
                return Report(ImageOperationResult.Fail(
                    ImageOperationError.FileNotFound,
                    "Failed to reveal in Explorer: the file no longer exists."));
            }

            Process.Start("explorer.exe", "/select,\"" + imageItem.FilePath + "\"");
            return ImageOperationResult.Ok();
        }
        catch (Exception ex)
        {
            return Report(ImageOperationResult.Fail(
                ImageOperationError.OperationFailed,
                "Failed to reveal in Explorer: " + ex.Message));
        }
    }

    public static ImageOperationResult CopyToClipboard(ImageItem imageItem)
    {
        try
        {
            if (!File.Exists(imageItem.FilePath))
            {
                return Report(ImageOperationResult.Fail(
                    ImageOperationError.FileNotFound,
                    "Failed to copy image: the file no longer exists."));
            }

            // OnLoad reads the file in full, so it is not held open afterwards; any decode failure
            // is caught below and reported as OperationFailed.
            Clipboard.SetImage(BitmapFrame.Create(new Uri(imageItem.FilePath), BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            return ImageOperationResult.Ok();
        }
        catch (Exception ex)
        {
            return Report(ImageOperationResult.Fail(
                ImageOperationError.OperationFailed,
                "Failed to copy image: " + ex.Message));
        }
    }

    public static ImageOperationResult ExportToDesktop(ImageItem imageItem)
    {
        try
        {
            if (!File.Exists(imageItem.FilePath))
            {
                return Report(ImageOperationResult.Fail(
                    ImageOperationError.FileNotFound,
                    "Failed to export image: the file no longer exists."));
            }

            // Non-mutating export: conflicts get a " (n)" suffix rather than overwriting the
            // user's desktop file.
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string fileName = Path.GetFileName(imageItem.FilePath);
            string destinationPath = Path.Combine(folderPath, fileName);
            int suffix = 1;
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);
            while (File.Exists(destinationPath))
            {
                fileName = $"{fileNameWithoutExtension} ({suffix}){extension}";
                destinationPath = Path.Combine(folderPath, fileName);
                suffix++;
            }

            // If another file takes the chosen name between the check and the copy, File.Copy
            // throws instead of overwriting, and the error is reported below.
            File.Copy(imageItem.FilePath, destinationPath);
            return Report(ImageOperationResult.Ok(
                "Export Successful",
                "Image exported to Desktop as " + fileName));
        }
        catch (Exception ex)
        {
            return Report(ImageOperationResult.Fail(
                ImageOperationError.OperationFailed,
                "Failed to export image: " + ex.Message));
        }
    }

    /// <summary>
    /// Sends the result's notification, if any, to the <see cref="EngineServices.Shell"/>
    /// notifier and returns the result unchanged.
    /// </summary>
    private static ImageOperationResult Report(ImageOperationResult result)
    {
        // Results with an empty message, such as a plain Ok(), pass through without notifying the
        // shell.
        HostNotification? notification = result.Notification;
        if (notification is not null)
        {
            EngineServices.Shell.Notify(notification);
        }

        return result;
    }
}
