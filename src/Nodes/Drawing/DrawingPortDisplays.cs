/*
 * Holds the shared port labels of the drawing, geometry, effect, brush and input nodes, such as
 * the Brush label FactoryNode gives its output. The class is internal, so only this assembly uses
 * it. Each label is one instance, made once and shared by every port that names it.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvolia.NodeGraph.Nodes;

/// <summary>
/// Labels of the ports of the drawing, geometry, effect, brush and input nodes.
/// </summary>
internal static class DrawingPortDisplays
{
    public static DisplayAttribute Brush { get; } = new() { Name = "Brush" };
    public static DisplayAttribute Fill { get; } = new() { Name = "Fill" };
    /// <summary>
    /// Multi-word labels carry a space, as in "Font family", because Name is the displayed text.
    /// </summary>
    public static DisplayAttribute FontFamily { get; } = new() { Name = "Font family" };
    public static DisplayAttribute FontSize { get; } = new() { Name = "Font size" };
    public static DisplayAttribute Geometry { get; } = new() { Name = "Geometry" };
    public static DisplayAttribute Matrix { get; } = new() { Name = "Matrix" };
    public static DisplayAttribute Preview { get; } = new() { Name = "Preview" };
    public static DisplayAttribute Scene { get; } = new() { Name = "Scene" };
    public static DisplayAttribute Source { get; } = new() { Name = "Source" };
    public static DisplayAttribute Stroke { get; } = new() { Name = "Stroke" };
    public static DisplayAttribute StrokeThickness { get; } = new() { Name = "Stroke thickness" };
    public static DisplayAttribute Text { get; } = new() { Name = "Text" };
}
