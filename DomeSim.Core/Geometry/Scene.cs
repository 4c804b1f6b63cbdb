using DomeSim.Core.Configuration;
using DomeSim.Core.Numerics;

namespace DomeSim.Core.Geometry;

/// <summary>A mesh as flat lists: index triples for triangles, index pairs for edges.</summary>
public sealed class Mesh
{
    public List<Vec3> Vertices { get; } = new();
    public List<int> Triangles { get; } = new();
    public List<int> Edges { get; } = new();
}

/// <summary>A mesh drawn in the style of the part it belongs to.</summary>
public sealed record SceneObject(Mesh Mesh, StyleConfig Style);

/// <summary>Text drawn at a world point.</summary>
public sealed record SceneLabel(Vec3 Position, string Text, StyleConfig Style, double SizeDip);

/// <summary>What the viewport draws.</summary>
public sealed class Scene
{
    public List<SceneObject> Objects { get; } = new();
    public List<SceneLabel> Labels { get; } = new();
}
