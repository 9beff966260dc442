/*
 * Holds one generation result as a set of properties: the image or video, two hash strings, the
 * model id, the seed, a summary, the creation time and a pinned flag. The constructor calls
 * ScanProperties for this type, which reaches ScanPropertiesCore. For GenerationRecord that method
 * yields each property after Attach gives it a validator, its name and this object as owner.
 * Validators are kept in static fields, so every instance reuses the one built for each property.
 */
using System.ComponentModel.DataAnnotations;
using System.Numerics;
using System.Text.Json.Serialization;
using Galvolia.Graphics;
using Galvolia.Media;
using Galvolia.Media.Source;
using Galvolia.ProjectSystem;
using Galvolia.Validation;
using Microsoft.Extensions.Logging;

namespace Galvolia.NodeGraph.Generative;

/// <summary>
/// 1 生成の 1 結果。
/// </summary>
public sealed class GenerationRecord : Hierarchical
{
    /// <summary>
    /// Each field starts null and is filled on the first Attach for its property, through the ref
    /// parameter. Later instances find it set and reuse the same validator.
    /// </summary>
    private static IValidator? s_imageValidator;
    private static IValidator? s_videoValidator;
    private static IValidator? s_fingerprintValidator;
    private static IValidator? s_parameterFingerprintValidator;
    private static IValidator? s_modelIdValidator;
    private static IValidator? s_seedValidator;
    private static IValidator? s_summaryValidator;
    private static IValidator? s_createdAtValidator;
    private static IValidator? s_isPinnedValidator;

    /// <summary>生成された画像。</summary>
    public IProperty<ImageSource?> Image { get; } = new ValueOnlyProperty<ImageSource?>(null) { OwnsValue = false };

    /// <summary>生成された動画。</summary>
    public IProperty<VideoSource?> Video { get; } = new ValueOnlyProperty<VideoSource?>(null) { OwnsValue = false };

    /// <summary>入力ノード + 入力値 + モデル ID のハッシュ（キャッシュ用）。</summary>
    public IProperty<string> Fingerprint { get; } = Property.CreateValue<string>(string.Empty);

    /// <summary>モデル ID + プロバイダー設定のハッシュ（同設定競合検出用）。</summary>
    public IProperty<string> ParameterFingerprint { get; } = Property.CreateValue<string>(string.Empty);

    /// <summary>使用したモデルの識別子。</summary>
    public IProperty<string?> ModelId { get; } = Property.CreateValue<string?>(null);

    /// <summary>シード値。設定なしは null。</summary>
    public IProperty<int?> Seed { get; } = Property.CreateValue<int?>(null);

    /// <summary>設定要約。</summary>
    public IProperty<string?> Summary { get; } = Property.CreateValue<string?>(null);

    /// <summary>
    /// Stays at default(DateTimeOffset) until a caller assigns a real time.
    /// </summary>
    public IProperty<DateTimeOffset> CreatedAt { get; } = Property.CreateValue<DateTimeOffset>(default);

    public IProperty<bool> IsPinned { get; } = Property.CreateValue<bool>(false);

    public GenerationRecord()
    {
        // Property initializers have already run when the constructor body starts, so every
        // property passed to Attach is non-null.
        ScanProperties<GenerationRecord>();
    }

    protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
    {
        // The nine properties are listed only when T is exactly GenerationRecord. Any other T
        // falls through to the base scan.
        if (typeof(T) == typeof(GenerationRecord))
        {
            #pragma warning disable format
            yield return Attach(Image, nameof(Image), ref s_imageValidator);
            yield return Attach(Video, nameof(Video), ref s_videoValidator);
            yield return Attach(Fingerprint, nameof(Fingerprint), ref s_fingerprintValidator);
            yield return Attach(ParameterFingerprint, nameof(ParameterFingerprint), ref s_parameterFingerprintValidator);
            yield return Attach(ModelId, nameof(ModelId), ref s_modelIdValidator);
            yield return Attach(Seed, nameof(Seed), ref s_seedValidator);
            yield return Attach(Summary, nameof(Summary), ref s_summaryValidator);
            yield return Attach(CreatedAt, nameof(CreatedAt), ref s_createdAtValidator);
            yield return Attach(IsPinned, nameof(IsPinned), ref s_isPinnedValidator);
            #pragma warning restore format
        }
        else
        {
            foreach (IProperty property in base.ScanPropertiesCore<T>())
            {
                yield return property;
            }
        }
    }

    /// <summary>
    /// Builds the validator from an empty attribute array, so no data-annotation rules apply. The
    /// ??= creates it only when the cached field is still null. Returns the same property so the
    /// iterator can yield it directly.
    /// </summary>
    private IProperty Attach(IProperty property, string name, ref IValidator? validator)
    {
        Attribute[] attributes = Array.Empty<Attribute>();
        validator ??= property.CreateValidator(attributes);
        property.SetValidator(validator);
        property.SetAttributes(name, attributes);
        property.SetOwnerObject(this);
        return property;
    }
}
