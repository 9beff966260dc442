/*
 * Two AI motion orientation choices, Video and Image, each shown with a localized label from the
 * Strings resource.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvolia.NodeGraph.Generative;

public enum AiMotionOrientation
{
    [Display(Name = nameof(Galvolia.Language.Strings.AiSourceVideo), ResourceType = typeof(Galvolia.Language.Strings))]
    Video,
    [Display(Name = nameof(Galvolia.Language.Strings.AiCharacterImage), ResourceType = typeof(Galvolia.Language.Strings))]
    Image
}
