/*
 * Declares what a host must supply to run a GenerativeNode: time, fonts, decoders,
 * render/UI-thread dispatch and history commits. MarkUnsaved has an empty default body.
 */
using Galvolia.Media;
using Galvolia.Media.Decoding;

namespace Galvolia.NodeGraph.Generative;

/// <summary>
/// <see cref="GenerativeNode"/> を実行するホストに要求するサービス。
/// </summary>
public interface IGenerativeRunHost
{
    MediaTime CurrentTime { get; }

    FontManager Fonts { get; }

    DecoderRegistry Decoders { get; }

    Task<T> InvokeOnRenderThreadAsync<T>(Func<T> func);

    Task InvokeOnUIThreadAsync(Action action);

    void CommitHistory(string name);

    void MarkUnsaved(GenerativeNode node)
    {
    }
}
