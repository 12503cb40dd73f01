// Stands in for the design tool: the open model, as model.json beside the host describes it.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyritor.Models;
using Cyritor.Shared.Descriptors;

namespace Cyritor.Host;

public class HostModel
{
    private static readonly JsonSerializerOptions s_options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public string ProjectName { get; set; } = string.Empty;

    public List<RevitDocInfo> Documents { get; set; } = new();

    public List<HostComponent> Components { get; set; } = new();

    public List<string> Selection { get; set; } = new();

    public HostCamera Camera { get; set; } = new();

    public List<IfcConfigInfo> IfcSetups { get; set; } = new();

    public static HostModel Load(string path)
    {
        return JsonSerializer.Deserialize<HostModel>(File.ReadAllText(path), s_options)
               ?? throw new InvalidDataException($"{path} holds no model.");
    }
}

public class HostComponent
{
    public string IfcGuid { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public override string ToString()
    {
        return $"{Name} ({IfcGuid})";
    }
}

public class HostCamera
{
    public double[] Position { get; set; } = { 0, 0, 0 };

    public float[] Direction { get; set; } = { 0, 1, 0 };

    public float[] Up { get; set; } = { 0, 0, 1 };

    /// <summary>
    /// Field of view for a perspective camera, view-to-world scale for an orthogonal one.
    /// </summary>
    public double Factor { get; set; }

    public CameraType Type { get; set; }

    public override string ToString()
    {
        return $"{Type} at ({Position[0]:0.##}, {Position[1]:0.##}, {Position[2]:0.##}), " +
               $"looking ({Direction[0]:0.##}, {Direction[1]:0.##}, {Direction[2]:0.##}), factor {Factor:0.##}";
    }
}
