// Stands in for the design tool: the files it writes (snapshot and plan images, IFC, DXF and DWG files).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cyritor.Host;

internal static class HostFiles
{
    private const string IFC_GUID_CHARS = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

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
    /// An IFC4 file: the project, one site, and the components as building element proxies on that site.
    /// </summary>
    public static void WriteIfc(string path, string projectName, string setupName, IEnumerable<HostComponent> components)
    {
        var data = new List<string>
        {
            "IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.)",
            "IFCUNITASSIGNMENT((#1))",
            "IFCCARTESIANPOINT((0.,0.,0.))",
            "IFCAXIS2PLACEMENT3D(#3,$,$)",
            "IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#4,$)",
            $"IFCPROJECT({Step(NewIfcGuid())},$,{Step(projectName)},$,$,$,$,(#5),#2)",
            $"IFCSITE({Step(NewIfcGuid())},$,'Site',$,$,$,$,$,.ELEMENT.,$,$,$,$,$)",
            $"IFCRELAGGREGATES({Step(NewIfcGuid())},$,$,$,#6,(#7))"
        };
        var elements = new List<string>();
        foreach (var component in components)
        {
            data.Add($"IFCBUILDINGELEMENTPROXY({Step(component.IfcGuid)},$,{Step(component.Name)},$,$,$,$,$,$)");
            elements.Add($"#{data.Count}");
        }
        if (elements.Count > 0)
        {
            data.Add($"IFCRELCONTAINEDINSPATIALSTRUCTURE({Step(NewIfcGuid())},$,$,$,({string.Join(",", elements)}),#7)");
        }

        var text = new StringBuilder();
        text.AppendLine("ISO-10303-21;");
        text.AppendLine("HEADER;");
        text.AppendLine($"FILE_DESCRIPTION(({Step($"ViewDefinition [{setupName}]")}),'2;1');");
        text.AppendLine($"FILE_NAME({Step(Path.GetFileName(path))},'{DateTime.Now:yyyy-MM-ddTHH:mm:ss}',(''),(''),'Cyritor.Host','Cyritor.Host','');");
        text.AppendLine("FILE_SCHEMA(('IFC4'));");
        text.AppendLine("ENDSEC;");
        text.AppendLine("DATA;");
        for (int i = 0; i < data.Count; i++)
        {
            text.AppendLine($"#{i + 1}={data[i]};");
        }
        text.AppendLine("ENDSEC;");
        text.AppendLine("END-ISO-10303-21;");
        File.WriteAllText(path, text.ToString(), Encoding.ASCII);
    }

    /// <summary>
    /// A DXF drawing: the plan's outline and its name.
    /// </summary>
    public static void WriteDxf(string path, string name)
    {
        double[][] corners = { new[] { 0.0, 0.0 }, new[] { 20000.0, 0.0 }, new[] { 20000.0, 12000.0 }, new[] { 0.0, 12000.0 } };
        var text = new StringBuilder();
        Group(text, 0, "SECTION");
        Group(text, 2, "ENTITIES");
        for (int i = 0; i < corners.Length; i++)
        {
            var from = corners[i];
            var to = corners[(i + 1) % corners.Length];
            Group(text, 0, "LINE");
            Group(text, 8, "0");
            Group(text, 10, Number(from[0]));
            Group(text, 20, Number(from[1]));
            Group(text, 30, Number(0));
            Group(text, 11, Number(to[0]));
            Group(text, 21, Number(to[1]));
            Group(text, 31, Number(0));
        }
        Group(text, 0, "TEXT");
        Group(text, 8, "0");
        Group(text, 10, Number(0));
        Group(text, 20, Number(-1000));
        Group(text, 30, Number(0));
        Group(text, 40, Number(500));
        Group(text, 1, name);
        Group(text, 0, "ENDSEC");
        Group(text, 0, "EOF");
        File.WriteAllText(path, text.ToString(), Encoding.Latin1);
    }

    /// <summary>
    /// DWG is the CAD program's own binary format; the stand-in writes its version mark and an
    /// empty header, enough to be stored and uploaded.
    /// </summary>
    public static void WriteDwg(string path)
    {
        var bytes = new byte[128];
        Encoding.ASCII.GetBytes("AC1032").CopyTo(bytes, 0);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// A new GUID in the 22 characters of the IFC form.
    /// </summary>
    private static string NewIfcGuid()
    {
        UInt128 value = 0;
        foreach (var b in Guid.NewGuid().ToByteArray(true))
        {
            value = (value << 8) | b;
        }
        var chars = new char[22];
        for (int i = 0; i < chars.Length; i++)
        {
            chars[i] = IFC_GUID_CHARS[(int)((value >> (6 * (21 - i))) & 63)];
        }
        return new string(chars);
    }

    /// <summary>
    /// A STEP string literal; characters outside printable ASCII are written as \X2\ codes.
    /// </summary>
    private static string Step(string text)
    {
        var result = new StringBuilder("'");
        foreach (char c in text)
        {
            if (c == '\'')
            {
                result.Append("''");
            }
            else if (c == '\\')
            {
                result.Append(@"\\");
            }
            else if (c < 0x20 || c > 0x7E)
            {
                result.Append($@"\X2\{(int)c:X4}\X0\");
            }
            else
            {
                result.Append(c);
            }
        }
        return result.Append('\'').ToString();
    }

    private static void Group(StringBuilder text, int code, string value)
    {
        text.Append(code).Append('\n').Append(value).Append('\n');
    }

    private static string Number(double value)
    {
        return value.ToString("0.0###", CultureInfo.InvariantCulture);
    }
}
