/*
 * Lists the AI image edit tasks. Each member's Display attribute names a property on the localized
 * Strings resource, which supplies that member's label.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvolia.NodeGraph.Generative;

/// <summary>
/// Members are numbered from zero in declared order, so reordering them changes their underlying
/// values.
/// </summary>
public enum AiImageEditTask
{
    [Display(Name = nameof(Galvolia.Language.Strings.AiEditRemoveBackground), ResourceType = typeof(Galvolia.Language.Strings))]
    RemoveBackground,
    [Display(Name = nameof(Galvolia.Language.Strings.AiEditUpscale), ResourceType = typeof(Galvolia.Language.Strings))]
    Upscale,
    [Display(Name = nameof(Galvolia.Language.Strings.AiEditRestyle), ResourceType = typeof(Galvolia.Language.Strings))]
    Restyle,
    [Display(Name = nameof(Galvolia.Language.Strings.AiEditRemoveObject), ResourceType = typeof(Galvolia.Language.Strings))]
    RemoveObject,
    [Display(Name = nameof(Galvolia.Language.Strings.AiEditOutpaint), ResourceType = typeof(Galvolia.Language.Strings))]
    Outpaint
}
