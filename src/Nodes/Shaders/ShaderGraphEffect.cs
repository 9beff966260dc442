/*
 * A filter effect that carries an optional shader graph description and turns it into a
 * composition resource. ToResource creates a fresh resource and reconciles it against this effect
 * once. Reconcile first updates the base state and then copies the current Description into the
 * resource through ResourceReconciler. When the filter is applied, the resource hands the
 * description to the context's ShaderGraph call, but only if one is set.
 */
using System.ComponentModel.DataAnnotations;
using Galvolia.Animation;
using Galvolia.Composition;
using Galvolia.Engine;
using Galvolia.Graphics;
using Galvolia.Graphics.Effects;
using Galvolia.Graphics.Rendering;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.Media;
using Galvolia.NodeGraph.Nodes.Group;
using Galvolia.Validation;

namespace Galvolia.NodeGraph.Nodes.Shaders;

internal sealed partial class ShaderGraphEffect : FilterEffect
{
    public ShaderGraphEffect()
    {
        ScanProperties<ShaderGraphEffect>();
    }

    [NotAutoSerialized]
    public IProperty<ShaderGraphDescription?> Description { get; } = new ValueOnlyProperty<ShaderGraphDescription?>(null, null);

    public override Resource ToResource(CompositionContext context)
    {
        var resource = new Resource();
        bool versionBumped = true;
        // If reconciling throws, the new resource is disposed before the exception is rethrown, so
        // the caller never receives a half-built resource.
        try
        {
            resource.Reconcile(this, context, ref versionBumped);
            return resource;
        }
        catch
        {
            resource.Dispose();
            throw;
        }
    }

    public new class Resource : FilterEffect.Resource
    {
        private ShaderGraphDescription? _description;

        protected override void ApplyTo(Galvolia.Graphics.Effects.FilterEffectContext context)
        {
            // With no description, nothing is applied to the context.
            if (Description is { } description)
            {
                context.ShaderGraph(description);
            }
        }

        public ShaderGraphDescription? Description
        {
            get => _description; set => _description = value;
        }

        public new ShaderGraphEffect GetOriginal() => (ShaderGraphEffect)base.GetOriginal();

        public new ShaderGraphEffect RequireOriginal() => (ShaderGraphEffect)base.RequireOriginal();

        public override void Reconcile(EngineObject obj, CompositionContext context, ref bool versionBumped)
        {
            base.Reconcile(obj, context, ref versionBumped);
            // Base state is reconciled first. Then the effect's current Description is compared
            // into _description, with versionBumped passed on by reference.
            ResourceReconciler.ReconcileValue(
                this, context, ((ShaderGraphEffect)obj).Description, ref _description, ref versionBumped);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
