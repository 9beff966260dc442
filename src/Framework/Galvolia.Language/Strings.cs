/*
 * Display labels for generative AI editing, video and motion options, held as fixed English
 * strings in read-only static properties; each is set once and the same string is returned on
 * every read.
 */
namespace Galvolia.Language;

/// <summary>General display strings for generative AI options.</summary>
public static class Strings
{
    public static string AiCharacterImage { get; } = "Character image";
    public static string AiEditOutpaint { get; } = "Outpaint";
    public static string AiEditRemoveBackground { get; } = "Remove background";
    public static string AiEditRemoveObject { get; } = "Remove object";
    public static string AiEditRestyle { get; } = "Restyle";
    public static string AiEditUpscale { get; } = "Upscale";
    public static string AiMotionPro { get; } = "Pro";
    public static string AiMotionStandard { get; } = "Standard";
    public static string AiSourceVideo { get; } = "Source video";
    public static string AiVideoEditing { get; } = "Video editing";
    public static string AiVideoExtend { get; } = "Extend video";
    public static string AiVideoMotion { get; } = "Motion transfer";
}
