/*
 * Adds to the abstract shader pass node a helper that prepares code properties, and gives its
 * Resource typed access to the Padding and ResolutionScale port values. ScanCode gives a string
 * property the Code data type and the label ShaderPortDisplays holds for the name. It builds the
 * property's validator from those attributes and makes the node its owner. The Resource's
 * BindNodePortValues finds both ports in ItemIndexMap and keeps their ItemValues; while a port is
 * unbound, its property reads 0 and writes are dropped.
 */
using System.ComponentModel.DataAnnotations;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public abstract partial class ShaderPassNode
{
    /// <summary>
    /// Each concrete pass node builds and reconciles its own Resource.
    /// </summary>
    public abstract override Resource ToResource(CompositionContext context);

    /// <summary>
    /// Names a code property and gives it its attributes, as a type's own property scan does; the
    /// port AddCodeInput makes is named after the property.
    /// </summary>
    private protected IProperty<string> ScanCode(IProperty<string> code, string name)
    {
        // One array feeds both the validator and the attributes, so both see the same Code data
        // type and label.
        Attribute[] attributes = [new DataTypeAttribute("Code"), ShaderPortDisplays.Get(name)];
        code.SetValidator(code.CreateValidator(attributes));
        code.SetAttributes(name, attributes);
        code.SetOwnerObject(this);
        return code;
    }

    public new abstract partial class Resource
    {
        private ItemValue<float>? _padding_ItemValue;
        private ItemValue<float>? _resolutionScale_ItemValue;

        public float Padding
        {
            get => _padding_ItemValue?.Value ?? default;
            set
            {
                if (_padding_ItemValue is not null)
                    _padding_ItemValue.Value = value;
            }
        }

        public float ResolutionScale
        {
            get => _resolutionScale_ItemValue?.Value ?? default;
            set
            {
                if (_resolutionScale_ItemValue is not null)
                    _resolutionScale_ItemValue.Value = value;
            }
        }

        public new ShaderPassNode GetOriginal() => (ShaderPassNode)base.GetOriginal();

        public new ShaderPassNode RequireOriginal() => (ShaderPassNode)base.RequireOriginal();

        public override void BindNodePortValues()
        {
            // The dynamic ports are read by name; only the fixed value ports are bound here.
            base.BindNodePortValues();
            var original = RequireOriginal();
            // Each cast expects a float ItemValue at the found index and throws
            // InvalidCastException otherwise.
            if (ItemIndexMap.TryGetValue(original.Padding, out int paddingIndex))
                _padding_ItemValue = (ItemValue<float>)ItemValues[paddingIndex];
            if (ItemIndexMap.TryGetValue(original.ResolutionScale, out int scaleIndex))
                _resolutionScale_ItemValue = (ItemValue<float>)ItemValues[scaleIndex];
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
