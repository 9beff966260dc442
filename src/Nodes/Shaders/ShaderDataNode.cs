/*
 * Turns typed text into a packed byte array. The node takes a multi-line Text input and a DataType
 * selector, and reports parse problems through an Error text monitor. On Update the Resource
 * parses the text, caches the result keyed on text and type, and writes the bytes to Output. Parse
 * splits the text into tokens and serializes each one through a BinaryWriter in the chosen format.
 */
using System.Globalization;
using System.IO;

using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public class ShaderDataNode : GraphNode
{
    public ShaderDataNode()
    {
        Output = this.AddOutput<byte[]>("Output", NodePortDisplays.Output);
        Text = this.AddInput<string>("Text", ShaderPortDisplays.Get("Text"));
        UseMultilineEditor(Text);
        DataType = this.AddInput<ShaderDataType>("DataType", ShaderPortDisplays.Get("DataType"));
        // Error is a monitor on the node itself, and the Resource writes to it through
        // RequireOriginal during Update.
        Error = AddTextMonitor("Error", NodePortDisplays.Error);
    }

    public OutputPort<byte[]> Output { get; }

    public InputPort<string> Text { get; }

    public InputPort<ShaderDataType> DataType { get; }

    public NodeMonitor<string> Error { get; }

    public override Resource ToResource(CompositionContext context)
    {
        Resource instance = new();
        bool versionBumped = true;

        try
        {
            instance.Reconcile(this, context, ref versionBumped);
            return instance;
        }
        catch
        {
            instance.Dispose();
            throw;
        }
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        if (typeof(T) != typeof(ShaderDataNode))
        {
            foreach (IProperty item in base.ScanPropertiesCore<T>())
            {
                yield return item;
            }
        }
    }

    public class Resource : GraphNode.Resource
    {
        /// <summary>
        /// Holds the last parse: the text and type it came from, the resulting bytes, and the error
        /// message or null. Result is null only before the first parse, which forces Update to
        /// parse at least once.
        /// </summary>
        private (string Text, ShaderDataType DataType, byte[] Result, string? Error) _parsed;
        private ItemValue<byte[]>? _output_ItemValue;
        private ItemValue<string>? _text_ItemValue;
        private ItemValue<ShaderDataType>? _dataType_ItemValue;

        public override void Update(GraphCompositionContext context)
        {
            ShaderDataNode original = RequireOriginal();
            // A null or unbound Text is treated as empty, which parses to an empty array with no
            // error.
            string text = Text ?? "";
            // Reparses only when the text or type differs from the cached pair. Unchanged input
            // reuses the cached bytes and error, including a cached failure.
            if (_parsed.Result == null || _parsed.Text != text || _parsed.DataType != DataType)
            {
                try
                {
                    _parsed = (text, DataType, Parse(text, DataType), null);
                }
                catch (Exception ex) when (ex is FormatException or OverflowException)
                {
                    _parsed = (text, DataType, [], ex.Message);
                }
            }

            // The monitor is assigned only when the message changes, which includes clearing it
            // back to null after a successful parse.
            if (original.Error.Value != _parsed.Error)
            {
                original.Error.Value = _parsed.Error;
            }

            Output = _parsed.Result;
        }

        private static byte[] Parse(string text, ShaderDataType type)
        {
            // Spaces, tabs, line breaks and commas all separate values, and empty entries are
            // dropped, so "1, 2\n3" yields three tokens.
            string[] parts = text.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            foreach (string part in parts)
            {
                // BinaryWriter writes fixed-width little-endian values. With Int32 the three
                // tokens above become 12 bytes, and with Float64 they become 24 bytes.
                switch (type)
                {
                    case ShaderDataType.Float32:
                        writer.Write(float.Parse(part, CultureInfo.InvariantCulture));
                        break;
                    case ShaderDataType.Int32:
                        writer.Write(int.Parse(part, CultureInfo.InvariantCulture));
                        break;
                    case ShaderDataType.UInt32:
                        writer.Write(uint.Parse(part, CultureInfo.InvariantCulture));
                        break;
                    case ShaderDataType.Float64:
                        writer.Write(double.Parse(part, CultureInfo.InvariantCulture));
                        break;
                    case ShaderDataType.Int64:
                        writer.Write(long.Parse(part, CultureInfo.InvariantCulture));
                        break;
                    case ShaderDataType.UInt64:
                        writer.Write(ulong.Parse(part, CultureInfo.InvariantCulture));
                        break;
                    case ShaderDataType.HexBytes:
                        // Each hex token contributes its raw bytes with no length prefix. A token
                        // with an odd number of digits or a non-hex character throws
                        // FormatException.
                        writer.Write(Convert.FromHexString(part));
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type));
                }
            }

            // Flushing before ToArray makes sure everything the writer holds has reached the
            // stream.
            writer.Flush();
            return stream.ToArray();
        }

        public byte[]? Output
        {
            get => _output_ItemValue?.Value;
            set { if (_output_ItemValue != null) _output_ItemValue.Value = value; }
        }

        public string? Text
        {
            get => _text_ItemValue?.Value;
            set { if (_text_ItemValue != null) _text_ItemValue.Value = value; }
        }

        public ShaderDataType DataType
        {
            // An unbound DataType reads as Float32, matching the first case of Parse.
            get => _dataType_ItemValue?.Value ?? ShaderDataType.Float32;
            set { if (_dataType_ItemValue != null) _dataType_ItemValue.Value = value; }
        }

        public new ShaderDataNode GetOriginal()
        {
            return (ShaderDataNode)base.GetOriginal();
        }

        public new ShaderDataNode RequireOriginal()
        {
            return (ShaderDataNode)base.RequireOriginal();
        }

        public override void BindNodePortValues()
        {
            base.BindNodePortValues();
            var original = RequireOriginal();
            {
                if (ItemIndexMap.TryGetValue(original.Output, out int index))
                    _output_ItemValue = (ItemValue<byte[]>)ItemValues[index];
            }
            {
                if (ItemIndexMap.TryGetValue(original.Text, out int index))
                    _text_ItemValue = (ItemValue<string>)ItemValues[index];
            }
            {
                if (ItemIndexMap.TryGetValue(original.DataType, out int index))
                    _dataType_ItemValue = (ItemValue<ShaderDataType>)ItemValues[index];
            }
        }

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
