/*
 * Holds the DisplayAttribute labels for ports that many node types share. A node passes one of
 * them as the display argument when adding a port, as FilterEffectNode does with Input and Output.
 * Each property is initialised once and returns the same instance every time. All ports using a
 * label therefore share one object, and changing its Name would rename every one of them.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvolia.NodeGraph;

/// <summary>
/// Labels of the ports that many nodes share.
/// </summary>
public static class NodePortDisplays
{
    /// <summary>
    /// Only Name is set. Description, GroupName, Order and the other DisplayAttribute fields keep
    /// their defaults.
    /// </summary>
    public static DisplayAttribute Depth { get; } = new() { Name = "Depth" };
    public static DisplayAttribute Error { get; } = new() { Name = "Error" };
    public static DisplayAttribute Height { get; } = new() { Name = "Height" };
    public static DisplayAttribute Input { get; } = new() { Name = "Input" };
    public static DisplayAttribute Maximum { get; } = new() { Name = "Maximum" };
    public static DisplayAttribute Minimum { get; } = new() { Name = "Minimum" };
    public static DisplayAttribute Output { get; } = new() { Name = "Output" };
    public static DisplayAttribute Rect { get; } = new() { Name = "Rect" };
    /// <summary>
    /// Name is the text shown to the user, so multi-word labels carry a space, as in "Relative
    /// point".
    /// </summary>
    public static DisplayAttribute RelativePoint { get; } = new() { Name = "Relative point" };
    public static DisplayAttribute RelativeRect { get; } = new() { Name = "Relative rect" };
    public static DisplayAttribute Size { get; } = new() { Name = "Size" };
    public static DisplayAttribute Time { get; } = new() { Name = "Time" };
    public static DisplayAttribute TopLeft { get; } = new() { Name = "Top left" };
    public static DisplayAttribute Unit { get; } = new() { Name = "Unit" };
    public static DisplayAttribute Value { get; } = new() { Name = "Value" };
    public static DisplayAttribute Width { get; } = new() { Name = "Width" };
    public static DisplayAttribute X { get; } = new() { Name = "X" };
    public static DisplayAttribute Y { get; } = new() { Name = "Y" };

    // The value, matrix, switch and expression nodes.
    public static DisplayAttribute Arguments { get; } = new() { Name = "Arguments" };
    public static DisplayAttribute Condition { get; } = new() { Name = "Condition" };
    public static DisplayAttribute Expression { get; } = new() { Name = "Expression" };
    /// <summary>
    /// False and True show as "If false" and "If true", not as the bare words.
    /// </summary>
    public static DisplayAttribute False { get; } = new() { Name = "If false" };
    public static DisplayAttribute Point { get; } = new() { Name = "Point" };
    public static DisplayAttribute Rotation { get; } = new() { Name = "Rotation" };
    public static DisplayAttribute RotationX { get; } = new() { Name = "Rotation X" };
    public static DisplayAttribute RotationY { get; } = new() { Name = "Rotation Y" };
    public static DisplayAttribute RotationZ { get; } = new() { Name = "Rotation Z" };
    /// <summary>
    /// Any new shared label follows the same pattern: one static instance with Name set.
    /// </summary>
    public static DisplayAttribute True { get; } = new() { Name = "If true" };
}
