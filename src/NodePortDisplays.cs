using System.ComponentModel.DataAnnotations;

namespace Galvolia.NodeGraph;

/// <summary>
/// Labels of the ports that many nodes share.
/// </summary>
public static class NodePortDisplays
{
    public static DisplayAttribute Depth { get; } = new() { Name = "Depth" };
    public static DisplayAttribute Error { get; } = new() { Name = "Error" };
    public static DisplayAttribute Height { get; } = new() { Name = "Height" };
    public static DisplayAttribute Input { get; } = new() { Name = "Input" };
    public static DisplayAttribute Maximum { get; } = new() { Name = "Maximum" };
    public static DisplayAttribute Minimum { get; } = new() { Name = "Minimum" };
    public static DisplayAttribute Output { get; } = new() { Name = "Output" };
    public static DisplayAttribute Rect { get; } = new() { Name = "Rect" };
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
}
