/*
 * Holds one shared DisplayAttribute per port label. Each is created once by a static initializer
 * and handed to the nodes' AddInput, AddOutput and AddChoiceInput calls, so every port with the
 * same label refers to the same instance. Only Name is set on each.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvolia.NodeGraph.Nodes.Generative;

/// <summary>
/// Labels of the AI nodes' ports.
/// </summary>
internal static class GenerativePortDisplays
{
    /// <summary>
    /// DisplayAttribute properties are settable, and these instances are shared. Changing one of
    /// them here alters the label of every port that uses it.
    /// </summary>
    public static DisplayAttribute AspectRatio { get; } = new() { Name = "Aspect ratio" };
    public static DisplayAttribute Background { get; } = new() { Name = "Background" };
    public static DisplayAttribute CharacterImage { get; } = new() { Name = "Character image" };
    public static DisplayAttribute Duration { get; } = new() { Name = "Duration" };
    public static DisplayAttribute Expansion { get; } = new() { Name = "Expansion" };
    public static DisplayAttribute Image { get; } = new() { Name = "Image" };
    public static DisplayAttribute Mode { get; } = new() { Name = "Mode" };
    public static DisplayAttribute Model { get; } = new() { Name = "Model" };
    public static DisplayAttribute Operation { get; } = new() { Name = "Operation" };
    public static DisplayAttribute Orientation { get; } = new() { Name = "Orientation" };
    public static DisplayAttribute Prompt { get; } = new() { Name = "Prompt" };
    public static DisplayAttribute Quality { get; } = new() { Name = "Quality" };
    public static DisplayAttribute Resolution { get; } = new() { Name = "Resolution" };
    public static DisplayAttribute Seed { get; } = new() { Name = "Seed" };
    public static DisplayAttribute SeedControl { get; } = new() { Name = "Seed control" };
    public static DisplayAttribute SourceVideo { get; } = new() { Name = "Source video" };
    public static DisplayAttribute StartFrame { get; } = new() { Name = "Start frame" };
    public static DisplayAttribute Task { get; } = new() { Name = "Task" };
    public static DisplayAttribute Text { get; } = new() { Name = "Text" };
    public static DisplayAttribute Video { get; } = new() { Name = "Video" };
}
