/*
 * Builds a modal window that previews the local machine's QR code and can save it as a PNG, and
 * opens an image file to decode a QR code from it. ShowAsync gets the PNG bytes from
 * DesktopQrCodec.CreatePng for the machine id, password and local name. The same array feeds both
 * the on-screen bitmap and any save, so the array is kept until the dialog closes. PickAsync lets
 * the user choose one image file and passes its stream to DesktopQrCodec.Decode. Both methods take
 * a tr callback that turns each UI string into its displayed text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerL;

internal static class AvaloniaQrDialog
{
    /// <summary>
    /// Shows the local machine's code in a modal window. The PNG bytes back both the preview and
    /// the save, and are wiped once the window closes.
    /// </summary>
    internal static async Task ShowAsync(Window owner, string machineId, string password, Func<string, string> tr)
    {
        byte[] png = DesktopQrCodec.CreatePng(
            machineId,
            password,
            DesktopQrCodec.LocalName);
        using MemoryStream stream = new(png, writable: false);
        using Bitmap bitmap = new(stream);
        // The window has a fixed size and cannot be resized, and the image inside it is fixed at
        // 290 by 290.
        Window dialog = new()
        {
            Title = tr("Share QR"),
            Width = 370,
            Height = 495,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        Image image = new()
        {
            Source = bitmap,
            Width = 290,
            Height = 290,
            Stretch = Stretch.Uniform,
        };

        Button save = new()
        {
            Content = tr("Save QR as PNG"),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // This stays hidden until a save fails, and each new save attempt hides it again.
        TextBlock saveError = new()
        {
            Foreground = Brushes.Firebrick,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            IsVisible = false,
        };
        // The handler writes the same png array that the finally block at the end of ShowAsync
        // zeroes. That happens only after the dialog has closed and its button can no longer be
        // clicked.
        save.Click += async (_, _) =>
        {
            // Disabled while the picker and the write run, so clicks cannot start overlapping
            // saves.
            save.IsEnabled = false;
            saveError.IsVisible = false;
            try
            {
                IStorageFile? file = await dialog.StorageProvider.SaveFilePickerAsync(
                    new FilePickerSaveOptions
                    {
                        Title = tr("Save QR as PNG"),
                        SuggestedFileName = "MyDeskViewer-QR.png",
                        DefaultExtension = "png",
                        FileTypeChoices = new[]
                        {
                            new FilePickerFileType("PNG")
                            {
                                Patterns = new[] { "*.png" },
                            },
                        },
                    });
                // A null file means the picker was cancelled, so nothing is written and no error
                // is shown.
                if (file != null)
                {
                    await using Stream output = await file.OpenWriteAsync();
                    // Truncates an existing file so a longer old file leaves no trailing bytes
                    // after the PNG.
                    output.SetLength(0);
                    await output.WriteAsync(png);
                }
            }
            catch (Exception ex)
            {
                // Failures from the picker, from opening the file or from the write are all shown
                // under the button, and the dialog stays open.
                saveError.Text = "The QR code was not saved: " + ex.Message;
                saveError.IsVisible = true;
            }
            finally
            {
                // The button is re-enabled after a save, a cancel or a failure.
                save.IsEnabled = true;
            }
        };

        Button close = new()
        {
            Content = tr("Close"),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Closing the window lets the awaited ShowDialog below complete.
        close.Click += (_, _) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    // CreatePng also receives LocalName, so this caption shows the same name that
                    // is encoded in the code.
                    Text = DesktopQrCodec.LocalName,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                },
                image,
                new TextBlock
                {
                    Text = tr("Access password"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                save,
                saveError,
                close,
            },
        };

        try
        {
            // ShowDialog completes when the window closes, whether by the Close button or by the
            // window frame.
            await dialog.ShowDialog(owner);
        }
        finally
        {
            // The preview is detached before its backing bytes are zeroed.
            image.Source = null;
            // This runs even if ShowDialog throws. The bitmap and the stream are disposed after
            // it, at the end of the method's scope.
            CryptographicOperations.ZeroMemory(png);
        }
    }

    /// <summary>
    /// Returns null when the picker is cancelled; unreadable or foreign codes surface as
    /// InvalidDataException from Decode.
    /// </summary>
    internal static async Task<AccessQrPayload?> PickAsync(Window owner, Func<string, string> tr)
    {
        // Because AllowMultiple is false, the picker returns at most one file.
        IReadOnlyList<IStorageFile> files = await owner.StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = tr("Scan QR"),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("QR images")
                    {
                        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" },
                    },
                },
            });
        // An empty list means the user cancelled the picker.
        if (files.Count == 0)
            return null;

        Stream input = await files[0].OpenReadAsync();
        try
        {
            // Decoding runs off the UI thread; the stream is disposed only after it finishes.
            return await Task.Run(() => DesktopQrCodec.Decode(input));
        }
        finally
        {
            // The stream is disposed whether Decode returns or throws, and any exception from
            // Decode still reaches the caller.
            await input.DisposeAsync();
        }
    }
}
