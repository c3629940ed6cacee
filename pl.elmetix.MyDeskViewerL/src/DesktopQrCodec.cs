/*
 * Turns a machine id, password and name into a PNG QR image and reads an uploaded image back into
 * an AccessQrPayload. Both directions go through AccessQrPayload, so codes produced here parse
 * with its TryParse. Decoding first buffers the stream under a size cap, then checks the
 * dimensions from the header before decoding any pixels. It scans only for QR codes and clears the
 * pixel buffer afterwards.
 */
using System;
using System.IO;
using QRCoder;
using StbImageSharp;
using ZXing;
using ZXing.Common;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerL;

internal static class DesktopQrCodec
{
    internal static byte[] CreatePng(string machineId, string password, string name)
    {
        string payload = AccessQrPayload.CreateLink(machineId, password, name);
        using QRCodeGenerator generator = new();
        using QRCodeData data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        using PngByteQRCode png = new(data);
        // ECC level M, 10 pixels per module, with the quiet-zone border drawn.
        return png.GetGraphic(10, drawQuietZones: true);
    }

    internal static AccessQrPayload Decode(Stream source)
    {
        using MemoryStream buffer = new();
        byte[] chunk = new byte[65536];
        int read;
        while ((read = source.Read(chunk, 0, chunk.Length)) > 0)
        {
            // The check runs before writing, so the buffer never grows past 20 MiB (20,971,520
            // bytes).
            if (buffer.Length + read > 20L * 1024 * 1024)
                throw new InvalidDataException("QR image too large.");

            buffer.Write(chunk, 0, read);
        }

        buffer.Position = 0;
        ImageInfo? info = ImageInfo.FromStream(buffer);
        // Only the header is read here. Sides under 48 px or over 25,000,000 pixels are rejected:
        // 5000×5000 passes, 5001×5000 fails. The long cast keeps the product from overflowing.
        if (info is not { Width: >= 48, Height: >= 48 } || (long)info.Value.Width * info.Value.Height > 25_000_000L)
            throw new InvalidDataException("Invalid QR image dimensions.");

        // Rewound because the header probe advanced the stream.
        buffer.Position = 0;
        // RedGreenBlue gives 3 bytes per pixel, which matches the RGB24 format passed to the
        // reader.
        ImageResult image = ImageResult.FromStream(buffer, ColorComponents.RedGreenBlue);
        try
        {
            BarcodeReaderGeneric reader = new()
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    TryHarder = true,
                    PossibleFormats = new[] { BarcodeFormat.QR_CODE },
                },
            };
            Result? decoded = reader.Decode(
                image.Data,
                image.Width,
                image.Height,
                RGBLuminanceSource.BitmapFormat.RGB24);
            // Undetected codes and unparsable text raise the same error.
            if (decoded == null || !AccessQrPayload.TryParse(decoded.Text, out AccessQrPayload? payload) || payload == null)
                throw new InvalidDataException("Invalid MyDeskViewer QR code.");

            return payload;
        }
        finally
        {
            // Runs on success and on exceptions alike, wiping the decoded pixels.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(image.Data);
        }
    }

    /// <summary>
    /// Example: "HOST / alice".
    /// </summary>
    internal static string LocalName => Environment.MachineName + " / " + Environment.UserName;
}
