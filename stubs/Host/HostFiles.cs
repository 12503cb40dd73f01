// Stands in for the design tool: the files it writes (snapshot and plan images, and plain IFC, DXF and DWG files).
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cyritor.Host;

internal static class HostFiles
{
    /// <summary>
    /// A white PNG image of the given size.
    /// </summary>
    public static void WritePng(string path, int width, int height)
    {
        int stride = width * 3;
        var pixels = new byte[stride * height];
        Array.Fill(pixels, (byte)0xFF);
        var image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr24, null, pixels, stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// A plain file of the asked format and name; the panel reads only its name and extension.
    /// </summary>
    public static void WriteFile(string path)
    {
        File.WriteAllText(path, $"{Path.GetExtension(path)} file of the design tool's stand-in");
    }
}
