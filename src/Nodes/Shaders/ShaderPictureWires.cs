using System.Reflection;
using Galvolia.Graphics.Rendering;
using Galvolia.Graphics.Shaders;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

internal static class ShaderPictureWires
{
    /// <summary>
    /// Lets a picture feed an image input. The RenderNode is only recorded when the resulting value
    /// is evaluated.
    /// </summary>
    public static void AcceptPicture(this ItemValue<ShaderGraphValue<ShaderImage>> itemValue)
    {
        itemValue.RegisterReceiver(static (IItemValue source, out ShaderGraphValue<ShaderImage>? value) =>
        {
            object? boxed = source.GetBoxed();
            RenderNode? picture = boxed as RenderNode;
            value = picture is not null
                ? new ShaderGraphValue<ShaderImage>(recording => recording.Picture(picture)) // record later.
                : null;
            // Null is accepted and yields no value. Any other non-picture source is rejected.
            return boxed is null or RenderNode;
        });
    }

    /// <summary>
    /// A shader value fed back along a cycle of the graph is read when it is recorded, not copied
    /// from the last evaluation, so the recording meets the cycle instead of an ever longer chain.
    /// </summary>
    public static bool TryFeedBack(IItemValue source, IItemValue target)
    {
        // Decided from the item types: on the first evaluation the source holds no value yet.
        if (ShaderValueType(target) is not { } value || ShaderValueType(source) != value)
            return false;

        object deferred = typeof(ShaderPictureWires).GetMethod(nameof(Deferred), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(value.GetGenericArguments()[0]).Invoke(null, [source])!;
        return target.PropagateFrom(new ItemValue<object> { Value = deferred }) == PropagateResult.Success;
    }

    private static Type? ShaderValueType(IItemValue item)
        => item.GetType() is { IsGenericType: true } type && type.GetGenericArguments()[0] is { IsGenericType: true } value
           && value.GetGenericTypeDefinition() == typeof(ShaderGraphValue<>) ? value : null;

    private static ShaderGraphValue<T> Deferred<T>(IItemValue source)
        => new(recording => recording.Evaluate((ShaderGraphValue<T>)source.GetBoxed()!));
}
