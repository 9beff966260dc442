/*
 * Two AI motion quality levels, Standard and Pro, each given a localized label through its Display
 * attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvolia.NodeGraph.Generative;

public enum AiMotionQuality
{
    [Display(Name = nameof(Galvolia.Language.Strings.AiMotionStandard), ResourceType = typeof(Galvolia.Language.Strings))]
    Standard,
    [Display(Name = nameof(Galvolia.Language.Strings.AiMotionPro), ResourceType = typeof(Galvolia.Language.Strings))]
    Pro
}
