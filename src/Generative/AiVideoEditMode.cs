/*
 * AI video edit modes Edit, Extend and Motion, each shown with a localized label; the Edit
 * member's label uses the AiVideoEditing resource key.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvolia.NodeGraph.Generative;

public enum AiVideoEditMode
{
    [Display(Name = nameof(Galvolia.Language.Strings.AiVideoEditing), ResourceType = typeof(Galvolia.Language.Strings))]
    Edit,
    [Display(Name = nameof(Galvolia.Language.Strings.AiVideoExtend), ResourceType = typeof(Galvolia.Language.Strings))]
    Extend,
    [Display(Name = nameof(Galvolia.Language.Strings.AiVideoMotion), ResourceType = typeof(Galvolia.Language.Strings))]
    Motion
}
