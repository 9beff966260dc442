using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;

namespace Galvolia.NodeGraph.Nodes.Shaders;

/// <summary>
/// Checks a recorded shader graph before it is published. The builder checks each call on its
/// own; only the whole recording shows an image or buffer that is read before anything has
/// written it, or an output that nothing draws, whose contents would be undefined when it runs.
/// </summary>
internal static class ShaderGraphPreflight
{
    public static void Validate(ShaderGraphDescription description)
    {
        ArgumentNullException.ThrowIfNull(description);

        // A view shares the storage of the image it shows, so both are tracked as that image.
        var storage = new Dictionary<ShaderImage, ShaderImage>(ReferenceEqualityComparer.Instance);
        // The graph's pictures arrive filled; everything else holds something once it is written.
        var written = new HashSet<object>(ReferenceEqualityComparer.Instance) { description.Source };

        foreach (var command in description.Commands)
        {
            string user = $"{command.GetType().Name} '{command.Name}'";
            switch (command)
            {
                case ShaderGraphCommand.ExternalImage c:
                    written.Add(c.Image);
                    break;
                case ShaderGraphCommand.View c:
                    storage[c.Result] = Storage(c.Image);
                    break;
                case ShaderGraphCommand.BufferDeclaration { Data: not null } c:
                    written.Add(c.Result);
                    break;
                case ShaderGraphCommand.ClearImage c:
                    Write(c.Image);
                    break;
                case ShaderGraphCommand.ClearDepth c:
                    Write(c.Image);
                    break;
                case ShaderGraphCommand.ClearBuffer c:
                    written.Add(c.Buffer);
                    break;
                case ShaderGraphCommand.CopyImage c:
                    Read(user, c.Source);
                    Write(c.Destination);
                    break;
                case ShaderGraphCommand.CopyBuffer c:
                    Read(user, c.Source);
                    written.Add(c.Destination);
                    break;
                case ShaderGraphCommand.GenerateMipmaps c:
                    // The smaller mips are made from the first, which must hold something.
                    Read(user, c.Image);
                    break;
                case ShaderGraphCommand.ConvertColor c:
                    Read(user, c.Image);
                    Write(c.Result);
                    break;
                case ShaderGraphCommand.Pass c:
                    CheckPass(c);
                    break;
                case ShaderGraphCommand.Output c:
                    if (!written.Contains(Storage(c.Image)))
                        throw new InvalidOperationException($"The shader graph outputs image '{c.Image.Name}', which nothing draws into.");
                    break;
            }
        }

        // A pass reads what was there before it runs, then writes; its own writes do not count
        // for its reads.
        void CheckPass(ShaderGraphCommand.Pass pass)
        {
            string user = $"Pass '{pass.Name}'";
            var writes = new List<object>();
            foreach (var command in pass.Commands)
            {
                switch (command)
                {
                    case ShaderPassCommand.SampledImage c:
                        Read(user, c.Image);
                        break;
                    case ShaderPassCommand.StorageImage c:
                        if (c.Access.HasFlag(ResourceAccess.Read)) Read(user, c.Image);
                        if (c.Access.HasFlag(ResourceAccess.Write)) writes.Add(Storage(c.Image));
                        break;
                    case ShaderPassCommand.StorageBuffer c:
                        if (c.Access.HasFlag(ResourceAccess.Read)) Read(user, c.Buffer);
                        if (c.Access.HasFlag(ResourceAccess.Write)) writes.Add(c.Buffer);
                        break;
                    case ShaderPassCommand.ColorAttachment c:
                        if (c.Load == AttachmentLoadOp.Load) Read(user, c.Image);
                        writes.Add(Storage(c.Image));
                        break;
                    case ShaderPassCommand.DepthAttachment c:
                        if (c.Load == AttachmentLoadOp.Load) Read(user, c.Image);
                        writes.Add(Storage(c.Image));
                        break;
                    case ShaderPassCommand.UniformBuffer c: Read(user, c.Buffer); break;
                    case ShaderPassCommand.VertexBuffer c: Read(user, c.Buffer); break;
                    case ShaderPassCommand.IndexBuffer c: Read(user, c.Buffer); break;
                    case ShaderPassCommand.DrawIndirect c: Read(user, c.Buffer); break;
                    case ShaderPassCommand.DrawIndexedIndirect c: Read(user, c.Buffer); break;
                    case ShaderPassCommand.DispatchIndirect c: Read(user, c.Buffer); break;
                }
            }

            written.UnionWith(writes);
        }

        ShaderImage Storage(ShaderImage image) => storage.GetValueOrDefault(image, image);

        void Write(ShaderImage image) => written.Add(Storage(image));

        void Read(string user, object resource)
        {
            object read = resource is ShaderImage image ? Storage(image) : resource;
            if (!written.Contains(read))
            {
                string kind = resource is ShaderImage ? "image" : "buffer";
                throw new InvalidOperationException($"{user} reads {kind} '{resource}' before anything has written it.");
            }
        }
    }
}
