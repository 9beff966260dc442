using System.Buffers;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using Galvolia.Graphics.Backend;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;
using Galvolia.NodeGraph.Composition;

namespace Galvolia.NodeGraph.Nodes.Shaders;

public abstract partial class ShaderPassNode : ShaderDynamicNode, IShaderPictureOwner
{
	// A port is named by its direction and the shader's own name, so ports are found by prefix.
	private const string InputPrefix = "In.";
	private const string OutputPrefix = "Out.";

	private readonly ShaderErrorReports _errors;

	protected ShaderPassNode()
	{
		Padding = this.CreateInput<float>("Padding", ShaderPortDisplays.Get("Padding"));
		ResolutionScale = this.CreateInput<float>("ResolutionScale", ShaderPortDisplays.Get("ResolutionScale"));
		// A scale of 1 keeps allocated images at the reference image's resolution.
		ResolutionScale.Property?.SetValue(1.0f);
		Settings = new ListInputPort<ShaderPassConfiguration>
		{
			Name = { Value = "Settings" },
			Display = { Value = ShaderPortDisplays.Get("Settings") }
		};
		Error = new NodeMonitor<string>
		{
			Name = { Value = "Error" },
			Display = { Value = NodePortDisplays.Error },
			ContentKind = NodeMonitorContentKind.Text
		};
		_errors = new ShaderErrorReports(Error);
	}

	public override double EditorWidth => 380;

	public InputPort<float> Padding { get; }
	public InputPort<float> ResolutionScale { get; }
	public ListInputPort<ShaderPassConfiguration> Settings { get; }
	public NodeMonitor<string> Error { get; }

	private protected abstract string PassLabel { get; }

	// Whether the sampled images are aligned to the image the pass writes.
	private protected virtual bool ReadsAcrossItsOutput => true;

	private protected abstract IReadOnlyList<(ShaderStage Stage, string Source)> GetStages();

	private protected abstract ShaderProgram CreateProgram(IReadOnlyList<(ShaderStage Stage, string Source)> stages);

	private protected abstract void RecordPass(
		ShaderGraphBuilder builder, string name, ShaderProgram program, Action<ShaderPassBuilder> record);

	private protected abstract void RecordDefaultWork(ShaderPassBuilder pass, ShaderImage workImage);

	private void OnCodeChanged()
	{
		// Ports are not refreshed while the node is being restored.
		if (!IsRestoring)
			RefreshPorts();
	}

	private protected void AddCodeInput(IProperty<string> code)
	{
		this.AddInput(this, code);
		code.ValueChanged += (_, _) => OnCodeChanged();
	}

	// Adds the ports every pass has; the given members go right before Settings.
	private protected void AddFixedPorts(params ReadOnlySpan<INodeMember> beforeSettings)
	{
		Items.Add(Error);
		Items.Add(Padding);
		Items.Add(ResolutionScale);
		foreach (var member in beforeSettings)
			Items.Add(member);
		Items.Add(Settings);
		SealFixedPorts(Error);
	}

	// Image outputs go first, image inputs right after Error.
	private protected void InsertDefaultPorts(ReadOnlySpan<string> outputs, ReadOnlySpan<string> inputs)
	{
		for (int i = 0; i < outputs.Length; i++)
		{
			// Outputs are inserted at the front, in the order given.
			Items.Insert(i, this.CreateOutput<ShaderGraphValue<ShaderImage>>(
				OutputPrefix + outputs[i], Label(outputs[i])));
		}

		// Error must already be in Items; otherwise IndexOf returns -1 and inputs go to the front.
		int index = Items.IndexOf(Error) + 1;
		foreach (var name in inputs)
		{
			Items.Insert(index++, this.CreateInput<ShaderGraphValue<ShaderImage>>(
				InputPrefix + name, Label(name)));
		}
	}

	internal bool RefreshPorts()
	{
		// A pass that does not compile keeps its ports, and the reason is reported instead.
		ShaderPassReflection reflection;
		try
		{
			var stages = GetStages();
			reflection = ShaderPassReflection.Compile(stages);
			// The program is created only so that its errors appear here; it is discarded, and the
			// resource creates its own.
			CreateProgram(stages);
		}
		catch (Exception ex)
		{
			ReportError(ex.Message);
			return false;
		}

		_errors.ReportPicture(null, null);
		ReportError(null);

		SyncPorts(CreatePortSpecs(reflection));
		return true;
	}

	internal void ReportError(string? message) => _errors.ReportOwn(message);

	void IShaderPictureOwner.ReportPictureFailure(object picture, string message)
		=> _errors.ReportPicture(picture, message);

	void IShaderPictureOwner.WithdrawPictureFailure(object picture) => _errors.WithdrawPicture(picture);

	// One port for each color output, descriptor, block or push constant member, and specialization
	// constant, each named by what it is called in the shader.
	private static IReadOnlyList<ShaderPortSpec> CreatePortSpecs(ShaderPassReflection reflection)
	{
		List<ShaderPortSpec> outputs = [], inputs = [];

		foreach (var output in reflection.ColorOutputs)
		{
			outputs.Add(new ShaderPortSpec(
				OutputPrefix + output.Name, typeof(ShaderGraphValue<ShaderImage>), true,
				Label(output.Name)));
		}

		foreach (var descriptor in reflection.Descriptors)
		{
			// Every descriptor that is not a buffer is treated as an image.
			Type type = descriptor.Type is DescriptorType.UniformBuffer or DescriptorType.StorageBuffer
				? typeof(ShaderGraphValue<ShaderBuffer>)
				: typeof(ShaderGraphValue<ShaderImage>);

			inputs.Add(new ShaderPortSpec(
				InputPrefix + descriptor.Name, type, false, Label(descriptor.Name)));

			// A uniform block can also be bound member by member; a member's port is named after its
			// block, so members with the same name in different blocks never collide.
			if (descriptor.Type == DescriptorType.UniformBuffer)
			{
				foreach (var member in descriptor.Members)
					inputs.Add(MemberPort(descriptor.Name, member));
			}
			else if (descriptor.Access.HasFlag(ResourceAccess.Write))
			{
				outputs.Add(new ShaderPortSpec(
					OutputPrefix + descriptor.Name, type, true, Label(descriptor.Name)));
			}
		}

		foreach (var member in reflection.PushConstants)
			inputs.Add(MemberPort(reflection.PushConstantName ?? "", member));

		// A constant whose scalar kind and width have no port type gets no port and always uses
		// its default.
		foreach (var (scalar, _) in reflection.Specializations)
		{
			var type = ShaderParameterPacking.ScalarType(scalar.ScalarKind, scalar.BitWidth);
			if (type is not null)
			{
				inputs.Add(new ShaderPortSpec(
					InputPrefix + scalar.Name, type, false, Label(scalar.Name),
					ShaderParameterPacking.DefaultValue(scalar)));
			}
		}

		// Output ports come before input ports.
		return [.. outputs, .. inputs];
	}

	private static ShaderPortSpec MemberPort(string block, ShaderValueLayout member) => new(
		MemberName(block, member), ShaderParameterPacking.PortType(member), false, Label(member.Name),
		ShaderParameterPacking.DefaultValue(member));

	/// <summary>
	/// Block "Params" and member "Gain" give "In.Params.Gain"; push constants without a name give
	/// "In..Gain".
	/// </summary>
	private static string MemberName(string block, ShaderValueLayout member) => InputPrefix + block + "." + member.Name;

	private static DisplayAttribute Label(string name) => new() { Name = name };

	// A port's name carries the direction prefix, which the label must not show.
	private protected override DisplayAttribute DisplayOf(string portName)
		=> Label(portName[(portName.LastIndexOf('.') + 1)..]);

	protected override IEnumerable<IProperty> ScanPropertiesCore<T>()
	{
		// When T is ShaderPassNode itself, no properties are scanned.
		if (typeof(T) != typeof(ShaderPassNode))
		{
			foreach (var property in base.ScanPropertiesCore<T>())
			{
				yield return property;
			}
		}
	}

	public new abstract partial class Resource : ShaderDynamicNode.Resource
	{
		protected Resource()
		{
		}

		private protected ShaderGraphValue<ShaderPassResult> Result { get; private set; } = null!;

		private IReadOnlyList<(ShaderStage Stage, string Source)>? _stages;
		private ShaderPassReflection? _reflection;
		private string? _reflectionError;
		private ShaderProgram? _program;
		private ShaderPassReflection? _specialized;
		/// <summary>
		/// Starts empty, so the first comparison has an array to compare against.
		/// </summary>
		private ImmutableArray<SpecializationConstant> _constants = ImmutableArray<SpecializationConstant>.Empty;

		public override void Update(GraphCompositionContext context)
		{
			var node = RequireOriginal();

			// Reflection is done once per change of the source rather than once per frame; the
			// recording below only reads its results.
			var reflection = Reflect(node);
			string? failure = _reflectionError;
			ShaderPassCapture? capture = null;
			if (reflection is not null)
			{
				try
				{
					capture = Capture(node, context, reflection);
				}
				catch (Exception ex)
				{
					failure = ex.Message;
				}
			}

			if (capture is null)
			{
				// Only a failure of the code the node holds now is shown on the node.
				string? error = failure;
				// A resource that still holds stages the node no longer has must not overwrite the
				// error of the current code.
				if (ReadsCurrentCode(node))
					node.ReportError(error);
				// The error may be null here; the failure is raised only when something reads the
				// result.
				Result = new ShaderGraphValue<ShaderPassResult>(_ => throw new ShaderPassFailureException(error, null));
			}
			else
			{
				// Evaluated when the result is used.
				Result = new ShaderGraphValue<ShaderPassResult>(recording =>
				{
					try
					{
						var result = Record(node, recording, capture);
						if (ReadsCurrentCode(node))
							node.ReportError(null);
						return result;
					}
					catch (ShaderPassFailureException)
					{
						if (ReadsCurrentCode(node))
							node.ReportError(null);
						throw;
					}
					catch (Exception ex)
					{
						if (ReadsCurrentCode(node))
							node.ReportError(ex.Message);
						// Wrapping marks the failure as reported, so the nodes that read this
						// result pass it on without showing it again.
						throw new ShaderPassFailureException(ex.Message, ex);
					}
				});
			}

			// Each output port reads its resource by name out of the one pass result.
			var pass = Result;
			for (int i = 0; i < Members.Length; i++)
			{
				// Every member is assumed to have a name.
				string name = Members[i].Name.Value!;
				if (!name.StartsWith(OutputPrefix, StringComparison.Ordinal))
					continue;

				// A port that holds neither an image nor a buffer is left as it is.
				if (ItemValues[i] is ItemValue<ShaderGraphValue<ShaderImage>> image)
					image.Value = new ShaderGraphValue<ShaderImage>(recording => (ShaderImage)Resolve(recording, pass, name));
				else if (ItemValues[i] is ItemValue<ShaderGraphValue<ShaderBuffer>> buffer)
					buffer.Value = new ShaderGraphValue<ShaderBuffer>(recording => (ShaderBuffer)Resolve(recording, pass, name));
			}
		}

		private static object Resolve(ShaderGraphRecordingContext recording, ShaderGraphValue<ShaderPassResult> pass, string name)
		{
			var resources = recording.Evaluate(pass).Resources;
			if (!resources.TryGetValue(name, out var resource))
				throw new InvalidOperationException(string.Format(NodeGraphStrings.ShaderError_NotConnected, name));

			return resource;
		}

		// Whether the stages this resource compiled are still the node's.
		private bool ReadsCurrentCode(ShaderPassNode node)
			=> _stages is not null && node.GetStages().SequenceEqual(_stages);

		private ShaderPassReflection? Reflect(ShaderPassNode node)
		{
			var stages = node.GetStages();
			if (_stages is null || !stages.SequenceEqual(_stages))
			{
				_stages = stages;
				// Dropping the program forces Capture to create and specialize it again for the
				// new stages, even if the constants are unchanged.
				_program = null;
				_specialized = null;
				try
				{
					_reflection = ShaderPassReflection.Compile(stages);
					_reflectionError = null;
				}
				catch (Exception ex)
				{
					_reflection = null;
					_reflectionError = ex.Message;
				}
			}

			return _reflection;
		}

		private ShaderPassCapture Capture(
			ShaderPassNode node, GraphCompositionContext context, ShaderPassReflection reflection)
		{
			// Every input port whose name starts with "In." is a parameter of the shader.
			var inputs = new Dictionary<string, object>(StringComparer.Ordinal);
			for (int i = 0; i < Members.Length; i++)
			{
				// Only named input ports are collected; output ports share the member list and are
				// skipped.
				if (Members[i] is IInputPort { Name.Value: { } name } && name.StartsWith(InputPrefix, StringComparison.Ordinal))
					inputs[name] = ItemValues[i].GetBoxed();
			}

			// The program is created and specialized again only when it is missing or the constants change.
			var constants = ReadConstants(reflection, inputs);
			// The arrays are compared element by element, so an unchanged set of values does not
			// recreate the program.
			if (_program is null || !constants.AsSpan().SequenceEqual(_constants.AsSpan()))
			{
				// Reflect has set _stages before Capture runs, so it is not null here.
				var program = node.CreateProgram(_stages!);
				// With no constants, specialization is skipped and the program and reflection are
				// used as they are.
				_program = constants.IsEmpty ? program : program.Specialize(constants.AsSpan());
				_specialized = constants.IsEmpty ? reflection : reflection.Specialize(constants);
				_constants = constants;
			}

			var (format, targets) = ReadColorTargets(context);
			return new ShaderPassCapture(
				node.PassLabel, _program, _specialized!, inputs,
				context.CollectListInputValues(node.Settings), targets,
				format, Padding, ResolutionScale);
		}

		// The format of the pass's own images and the images it draws into; by default there are none,
		// so its color outputs are allocated.
		private protected virtual (TextureFormat Format, IReadOnlyList<ShaderGraphValue<ShaderImage>?> Targets) ReadColorTargets(
			GraphCompositionContext context) => (TextureFormat.R16G16B16A16Float, []);

		// Every specialization constant a pass declares is fixed into the program, whether or not
		// anything is connected to it.
		private static ImmutableArray<SpecializationConstant> ReadConstants(
			ShaderPassReflection reflection, IReadOnlyDictionary<string, object?> inputs)
		{
			if (reflection.Specializations.IsEmpty)
				return [];

			// A port without a value falls back to the default the shader declared.
			var builder = ImmutableArray.CreateBuilder<SpecializationConstant>(reflection.Specializations.Length);
			foreach (var (scalar, stage) in reflection.Specializations)
			{
				// A missing port and a port with a null value both fall back to the shader's
				// default.
				var value = inputs.GetValueOrDefault(InputPrefix + scalar.Name) ?? ShaderParameterPacking.DefaultValue(scalar);
				var constant = value switch
				{
					bool b => (SpecializationConstant?)SpecializationConstant.Create(scalar.ConstantId, b, stage),
					int i => SpecializationConstant.Create(scalar.ConstantId, i, stage),
					uint u => SpecializationConstant.Create(scalar.ConstantId, u, stage),
					float f => SpecializationConstant.Create(scalar.ConstantId, f, stage),
					long l => SpecializationConstant.Create(scalar.ConstantId, l, stage),
					ulong ul => SpecializationConstant.Create(scalar.ConstantId, ul, stage),
					double d => SpecializationConstant.Create(scalar.ConstantId, d, stage),
					_ => null,
				};

				if (constant is { } c)
					builder.Add(c);
			}

			return builder.ToImmutable();
		}

		private static ShaderPassResult Record(
			ShaderPassNode node, ShaderGraphRecordingContext recording, ShaderPassCapture capture)
		{
			// The reflection specialized for the captured constants.
			var reflection = capture.Reflection;

			var bindings = new List<Action<ShaderPassBuilder>>();
			// Every resource the pass writes, by the name of its output port.
			var outputs = new Dictionary<string, object>(StringComparer.Ordinal);
			ShaderImage? sourceImage = null;
			List<(ShaderDescriptorLayout Descriptor, ShaderImage Image, ShaderSampledImageValue? Options)> sampled = new();

			foreach (var descriptor in reflection.Descriptors)
			{
				if (descriptor.Type == DescriptorType.CombinedImageSampler)
				{
					var value = Input<ShaderImage>(descriptor.Name);
					// An unconnected sampler reads the graph's source image.
					var image = recording.Evaluate(value ?? ShaderGraphRecordingContext.SourceImage);
					if (image.Description is null)
						sourceImage ??= image;
					sampled.Add((descriptor, image, value as ShaderSampledImageValue));
				}
				else if (descriptor.Type == DescriptorType.StorageImage &&
					descriptor.Access == ResourceAccess.Read)
				{
					var value = Input<ShaderImage>(descriptor.Name);
					int binding = descriptor.Binding;
					var image = recording.Evaluate(value ?? ShaderGraphRecordingContext.SourceImage);
					// The first image without a description becomes the size reference for
					// allocated images.
					if (image.Description is null)
						sourceImage ??= image;
					bindings.Add(pass => pass.StorageImage(binding, image, ResourceAccess.Read));
				}
			}

			// Targets that are not set are skipped.
			var targets = new List<ShaderImage>(capture.Targets.Count);
			for (int i = 0; i < capture.Targets.Count; i++)
			{
				if (capture.Targets[i] is { } target)
					targets.Add(recording.Evaluate(target));
			}

			// New images are sized like the first target, else the first unconnected or
			// undescribed input image, else the graph's source.
			var like = targets.FirstOrDefault() ?? sourceImage ?? recording.Builder.Source;
			ShaderImage? firstWritten = null;

			foreach (var descriptor in reflection.Descriptors)
			{
				int binding = descriptor.Binding;
				switch (descriptor.Type)
				{
					// Images that are written, whether or not they are also read.
					case DescriptorType.StorageImage when descriptor.Access != ResourceAccess.Read:
					{
						ShaderImage image;
						if (Input<ShaderImage>(descriptor.Name) is { } value)
						{
							image = recording.Evaluate(value);
						}
						else if (descriptor.ImageKind == ImageKind.Texture2D && descriptor.ImageFormat is { } format)
						{
							// Only 2D images with a declared format can be allocated when nothing
							// is connected.
							image = Allocate(recording, capture, descriptor.Name, like, format);

							// An image of its own that the pass also reads starts cleared rather than
							// from whatever it held last.
							if (descriptor.Access.HasFlag(ResourceAccess.Read))
								ShaderImageContents.Clear(recording, image);
						}
						else
						{
							throw new InvalidOperationException(
								string.Format(NodeGraphStrings.ShaderError_NotConnected, descriptor.Name));
						}

						// The first written image is the canvas when there are no color outputs
						// and the image given to default work.
						firstWritten ??= image;
						outputs[OutputPrefix + descriptor.Name] = image;
						bindings.Add(pass => pass.StorageImage(binding, image, descriptor.Access));
						break;
					}

					case DescriptorType.StorageBuffer:
					{
						ShaderBuffer buffer;
						if (Input<ShaderBuffer>(descriptor.Name) is { } value)
						{
							buffer = recording.Evaluate(value);
						}
						else if (descriptor.Access.HasFlag(ResourceAccess.Write) && !descriptor.IsRuntimeSized)
						{
							// With nothing connected the pass is given a buffer of its own.
							string name = recording.UniqueName(capture.Label + "." + descriptor.Name);

							// Sized by the array stride, or as a single element where there is none.
							int stride = descriptor.ArrayStride > 0 ? descriptor.ArrayStride : descriptor.MinimumSize;
							buffer = recording.Builder.Buffer(name, descriptor.MinimumSize / stride, stride);

							// A buffer the pass also reads starts cleared each time the pass runs.
							if (descriptor.Access.HasFlag(ResourceAccess.Read))
								recording.Builder.Clear(recording.UniqueName(name + ".clear"), buffer);
						}
						else
						{
							throw new InvalidOperationException(
								string.Format(NodeGraphStrings.ShaderError_NotConnected, descriptor.Name));
						}

						// A buffer that is only read is not an output of the pass.
						if (descriptor.Access.HasFlag(ResourceAccess.Write))
							outputs[OutputPrefix + descriptor.Name] = buffer;
						bindings.Add(pass => pass.StorageBuffer(binding, buffer, descriptor.Access));
						break;
					}

					case DescriptorType.UniformBuffer:
					{
						// A block may be connected whole, as image parameters or as a buffer, or as its
						// own members, which are packed here into the struct the layout describes.
						var input = capture.Inputs.GetValueOrDefault(InputPrefix + descriptor.Name);

						// Image parameters take priority over a buffer; a block with neither is
						// packed from its member ports.
						if (input is ShaderImageParametersValue parameters)
						{
							var image = recording.Evaluate(parameters.Image);
							bindings.Add(pass => pass.ImageParameters(binding, image));
						}
						else if (input is ShaderGraphValue<ShaderBuffer> block)
						{
							var buffer = recording.Evaluate(block);
							bindings.Add(pass => pass.UniformBuffer(binding, buffer));
						}
						else
						{
							byte[] data = ShaderParameterPacking.Pack(
								descriptor.Members, descriptor.MinimumSize, member => capture.Inputs
								.GetValueOrDefault(MemberName(descriptor.Name, member)));
							var buffer = recording.Builder.Buffer(
								recording.UniqueName(capture.Label + "." + descriptor.Name), data, 1);
							bindings.Add(pass => pass.UniformBuffer(binding, buffer));
						}
						break;
					}
				}
			}

			// A pass without push constants binds none.
			if (reflection.PushConstantSize > 0)
			{
				byte[] constants = ShaderParameterPacking.Pack(
					reflection.PushConstants, reflection.PushConstantSize,
					member => capture.Inputs.GetValueOrDefault(MemberName(reflection.PushConstantName ?? "", member)));
				bindings.Add(pass => pass.PushConstants(constants));
			}

			// Each color output draws into the target at its location, or into an image allocated for it.
			var colors = new List<(int Location, ShaderImage Image)>();
			foreach (var output in reflection.ColorOutputs)
			{
				ShaderImage image;
				// Location indexes only the targets that are set; a location at or past their
				// count gets an image of its own.
				if (output.Location < targets.Count)
				{
					image = targets[output.Location];
				}
				else
				{
					image = Allocate(recording, capture, output.Name, like, FormatFor(output, capture.Format));

					// Where there are targets the attachments are loaded rather than cleared, so an
					// allocated one is cleared here.
					if (targets.Count > 0)
						ShaderImageContents.Clear(recording, image);
				}

				outputs[OutputPrefix + output.Name] = image;
				colors.Add((output.Location, image));
			}

			// Sampled images are aligned to the image the pass writes, unless the pass does not read
			// across its output or is bound to image parameters.
			ShaderImage? canvas = node.ReadsAcrossItsOutput &&
				!capture.Inputs.Values.Any(input => input is ShaderImageParametersValue)
				? colors.Count > 0 ? colors[0].Image : firstWritten
				: null;

			foreach (var (descriptor, image, options) in sampled)
			{
				int binding = descriptor.Binding;

				// An image that does not line up with the canvas is read through an aligned copy.
				var contents = canvas is not null && ShaderImageAlignment.IsNeeded(image, canvas)
					? ShaderImageAlignment.Align(recording, capture.Label + "." + descriptor.Name,
						image, canvas, options?.Sampler)
					: image;
				bindings.Add(pass =>
				{
					pass.SampledImage(binding, contents, options?.Sampler);
					if (options?.Region is { } region)
						pass.InputRegion(binding, region);
				});
			}

			// Settings are prepared here and applied inside the pass after its bindings.
			var settings = new List<Action<ShaderPassRecording>>(capture.Settings.Count);
			for (int i = 0; i < capture.Settings.Count; i++)
			{
				if (capture.Settings[i] is { } configuration)
					settings.Add(configuration.Prepare(recording));
			}

			ShaderImage? depth = null;
			node.RecordPass(recording.Builder, recording.UniqueName(capture.Label), capture.Program, pass =>
			{
				foreach (var bind in bindings)
					bind(pass);

				var recorded = new ShaderPassRecording(pass);
				foreach (var setting in settings)
					setting(recorded);

				// A setting can choose the load operation; otherwise existing targets are kept,
				// and images the pass owns start cleared.
				var load = recorded.Load ?? (targets.Count > 0
					? AttachmentLoadOp.Load
					: AttachmentLoadOp.Clear);
				foreach (var (location, image) in colors)
					pass.ColorAttachment(location, image, load);
				if (recorded.VertexBindings.Count > 0 || recorded.VertexAttributes.Count > 0)
				{
					pass.VertexInput(new VertexInputDescription
					{
						Bindings = [.. recorded.VertexBindings],
						Attributes = [.. recorded.VertexAttributes],
					});
				}

				// When no setting recorded a draw or dispatch, the subclass supplies one, sized by
				// the first written image or the reference image.
				if (!recorded.HasWork)
					node.RecordDefaultWork(pass, firstWritten ?? like);

				// The result reads depth after RecordPass returns, so it holds a value only if
				// this callback has run by then.
				depth = recorded.DepthAttachment;
			});

			return new ShaderPassResult(outputs, depth);

			ShaderGraphValue<T>? Input<T>(string name)
				=> capture.Inputs.GetValueOrDefault(InputPrefix + name) as ShaderGraphValue<T>;
		}

		private static ShaderImage Allocate(
			ShaderGraphRecordingContext recording, ShaderPassCapture capture,
			string name, ShaderImage like, TextureFormat format)
			=> ShaderImageContents.Declare(
				recording, capture.Label + "." + name, like, format, capture.Padding, capture.ResolutionScale);

		/// <summary>
		/// Integer color outputs need integer formats; every other kind uses the captured format.
		/// </summary>
		private static TextureFormat FormatFor(ShaderColorOutputLayout output, TextureFormat format) => output.ScalarKind switch
		{
			ShaderScalarKind.UnsignedInt => TextureFormat.R16G16B16A16UInt,
			ShaderScalarKind.SignedInt => TextureFormat.R16G16B16A16SInt,
			_ => format,
		};
	}
}
