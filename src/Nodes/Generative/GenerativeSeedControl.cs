/*
 * Seed control choices for generative nodes: Fixed, Increment, Randomize and ModelDefault. Each is
 * labelled through a NodeGraphStrings resource key in its Display attribute.
 */
using System.ComponentModel.DataAnnotations;

using Galvolia.Language;

namespace Galvolia.NodeGraph.Nodes.Generative;

/// <summary>
/// Fixed is the zero value, so an unset field of this type defaults to it.
/// </summary>
public enum GenerativeSeedControl
{
    [Display(Name = nameof(NodeGraphStrings.SeedControl_Fixed), ResourceType = typeof(NodeGraphStrings))]
    Fixed,
    [Display(Name = nameof(NodeGraphStrings.SeedControl_Increment), ResourceType = typeof(NodeGraphStrings))]
    Increment,
    [Display(Name = nameof(NodeGraphStrings.SeedControl_Randomize), ResourceType = typeof(NodeGraphStrings))]
    Randomize,
    [Display(Name = nameof(NodeGraphStrings.SeedControl_ModelDefault), ResourceType = typeof(NodeGraphStrings))]
    ModelDefault
}
