/*
 * Outpaint expansion amounts, labelled with literal percentage strings instead of localized
 * resources.
 */
using System.ComponentModel.DataAnnotations;

namespace Galvolia.NodeGraph.Generative;

public enum AiOutpaintExpansion
{
    [Display(Name = "10%")]
    Percent10,
    [Display(Name = "25%")]
    Percent25,
    [Display(Name = "50%")]
    Percent50
}
