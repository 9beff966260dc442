/*
 * Runs the generative nodes end to end. Each test builds a TestGraph and adds image or video
 * generation and edit nodes. It runs them with RunAsync against a TestRunHost and the shared
 * service object, then checks the returned records, the requests the node sent, its status and
 * what graph evaluation outputs. TestRunHost runs render and UI callbacks inline, so every effect
 * of a run is visible right after its await. xUnit constructs a new GenerativeTests for each test
 * case, so _host's History and Unsaved counts only reflect that one test's runs. TestPromptLibrary
 * keeps recorded and saved prompts in one list tagged with their operation.
 */
using Galvolia.Graphics.Rendering;
using Galvolia.Media;
using Galvolia.Media.Decoding;
using Galvolia.Media.Source;
using Galvolia.NodeGraph.Generative;
using Galvolia.NodeGraph.Nodes.Generative;
using Galvolia.NodeGraph.Nodes.Group;

namespace Galvolia.NodeGraph.Tests;

public class GenerativeTests
{
    private readonly TestRunHost _host = new();
    private readonly GenerativeServiceStandIn _service = new();

    /// <summary>
    /// Returns the node already added to the graph, with its inputs set through the ports'
    /// properties. The defaults, seed 7 and prompt "a red fox", are the values the tests below
    /// assert against; for example, Increment after one run expects 8.
    /// </summary>
    private static AiImageGenerationNode AddImageNode(TestGraph graph, GenerativeSeedControl control, int seed = 7, string prompt = "a red fox")
    {
        var node = graph.Add(new AiImageGenerationNode());
        node.Prompt.Property!.SetValue(prompt);
        node.Seed.Property!.SetValue(seed);
        node.SeedControl.Property!.SetValue(control);
        return node;
    }

    /// <summary>
    /// Returns the raw bitmap bytes of the record's picture. The null-forgiving access means it
    /// only suits records that hold an image, not video records.
    /// </summary>
    private static byte[] Pixels(GenerationRecord record) => record.Image.Value!.Bitmap.Pixels;

    /// <summary>
    /// Fixed reruns with seed 7 again and Increment moves on to 8; secondSeed is what the second
    /// record must carry.
    /// </summary>
    [Theory]
    [InlineData(GenerativeSeedControl.Fixed, 7)]
    [InlineData(GenerativeSeedControl.Increment, 8)]
    public async Task SeedControlGivesTheSeedOfTheNextRun(GenerativeSeedControl control, int secondSeed)
    {
        using var graph = new TestGraph();
        var node = AddImageNode(graph, control);

        // Assert.Single checks that a plain run yields exactly one record, and also unwraps it.
        GenerationRecord first = Assert.Single(await node.RunAsync(_host, _service));
        GenerationRecord second = Assert.Single(await node.RunAsync(_host, _service));

        // Records keeps every run's record in order, so the seeds read 7 and then secondSeed.
        Assert.Equal(new int?[] { 7, secondSeed }, node.Records.Select(r => r.Seed.Value));
        // Pixels and fingerprints match exactly when the seeds match. The same inputs and seed
        // reproduce the same picture, while 7 against 8 must give a different one.
        Assert.Equal(secondSeed == 7, Pixels(first).SequenceEqual(Pixels(second)));
        Assert.Equal(secondSeed == 7, first.Fingerprint.Value == second.Fingerprint.Value);
        Assert.Equal("standin-image", first.ModelId.Value);
        Assert.Equal((16, 16), (first.Image.Value!.Width, first.Image.Value.Height));
        Assert.Contains("seed 7", first.Summary.Value);
        Assert.NotEqual(default, first.CreatedAt.Value);
        // Records are children of the node that made them, and the selection follows the newest
        // run.
        Assert.Same(node, first.HierarchicalParent);
        Assert.Same(second, node.SelectedRecord.Value);
        Assert.Equal(GenerativeNodeStatus.Idle, node.Status.Value);
        // Each successful run commits one history entry and marks the node unsaved once, so two
        // runs give 2 of each.
        Assert.Equal(2, _host.History.Count);
        Assert.Equal(2, _host.Unsaved);
    }

    [Fact]
    public async Task RandomizeDrawsTheSeedOfTheNextRun()
    {
        using var graph = new TestGraph();
        var node = AddImageNode(graph, GenerativeSeedControl.Randomize);

        GenerationRecord first = Assert.Single(await node.RunAsync(_host, _service));
        // This is read between the runs. With Randomize, the first run used the seed that was set
        // (7) and then replaced it with a drawn one, which the second run must use.
        int drawn = node.Seed.Property!.GetValue();
        GenerationRecord second = Assert.Single(await node.RunAsync(_host, _service));

        Assert.Equal(7, first.Seed.Value);
        // The drawn seed must differ from 7, and so must the second picture from the first.
        Assert.NotEqual(7, drawn);
        Assert.Equal(drawn, second.Seed.Value);
        Assert.False(Pixels(first).SequenceEqual(Pixels(second)));
    }

    [Fact]
    public async Task ModelDefaultSendsNoSeed()
    {
        using var graph = new TestGraph();
        var node = AddImageNode(graph, GenerativeSeedControl.ModelDefault);

        GenerationRecord record = Assert.Single(await node.RunAsync(_host, _service));

        // With ModelDefault the request carries no seed at all, the record stores none and its
        // summary leaves the word out. The node's own seed stays 7, untouched for later runs in
        // other modes.
        Assert.Null(Assert.Single(node.LastRequests).Seed);
        Assert.Null(record.Seed.Value);
        Assert.DoesNotContain("seed", record.Summary.Value);
        Assert.Equal(7, node.Seed.Property!.GetValue());
    }

    [Fact]
    public async Task VariationsOfOneRunTakeTheFollowingSeedsWithTheirOwnFingerprints()
    {
        using var graph = new TestGraph();
        var node = AddImageNode(graph, GenerativeSeedControl.Fixed);

        // Three variations in one run take seeds 7, 8 and 9 counted from the starting seed, each
        // with distinct parameter and result fingerprints. The first one becomes the selection,
        // and Fixed leaves the node's seed at 7.
        IReadOnlyList<GenerationRecord> records = await node.RunAsync(_host, _service, variations: 3);

        Assert.Equal(new int?[] { 7, 8, 9 }, records.Select(r => r.Seed.Value));
        Assert.Equal(3, records.Select(r => r.ParameterFingerprint.Value).Distinct().Count());
        Assert.Equal(3, records.Select(r => r.Fingerprint.Value).Distinct().Count());
        Assert.Same(records[0], node.SelectedRecord.Value);
        Assert.Equal(7, node.Seed.Property!.GetValue());

        // A variation is what a run with its seed gives.
        node.Seed.Property.SetValue(9);
        // Rerunning alone with seed 9 reproduces the third variation's parameter fingerprint and
        // pixels exactly.
        GenerationRecord single = Assert.Single(await node.RunAsync(_host, _service));
        Assert.Equal(records[2].ParameterFingerprint.Value, single.ParameterFingerprint.Value);
        Assert.Equal(Pixels(records[2]), Pixels(single));
    }

    [Fact]
    public async Task TheNodeOutputsTheChosenRecordAndAppliesItsInputsBack()
    {
        using var graph = new TestGraph();
        var node = AddImageNode(graph, GenerativeSeedControl.Increment);
        graph.Evaluate();
        // Before any run there is no record to output, so the resource's Output is null.
        Assert.Null(graph.Resource<AiImageGenerationNode.Resource>(node).Output);

        IReadOnlyList<GenerationRecord> records = await node.RunAsync(_host, _service, variations: 2);
        graph.Evaluate();
        // After two Increment variations (seeds 7 and 8), the output shows the first record's
        // bitmap. The node's seed has moved past both, to 9.
        var picture = Assert.IsType<ImageRenderNode>(graph.Resource<AiImageGenerationNode.Resource>(node).Output);
        Assert.Same(records[0].Image.Value!.Bitmap, picture.Bitmap);
        Assert.Equal(9, node.Seed.Property!.GetValue());

        // Choose switches the output to records[1]. With applyInputs it also writes that record's
        // seed 8 and its model back into the node's inputs. The picture object from the earlier
        // evaluation is reused and now holds the new bitmap.
        node.Choose(records[1], applyInputs: true);
        graph.Evaluate();
        Assert.Same(records[1].Image.Value!.Bitmap, picture.Bitmap);
        Assert.Equal(8, node.Seed.Property.GetValue());
        Assert.Equal("standin-image", node.Model.Property!.GetValue());

        node.Prompt.Property!.SetValue("something else");
        // ApplyInputs takes a request directly. The first request of the earlier run restores seed
        // 7 and overwrites the edited prompt.
        node.ApplyInputs(node.LastRequests[0]);
        Assert.Equal(7, node.Seed.Property.GetValue());
        Assert.Equal("a red fox", node.Prompt.Property.GetValue());
    }

    [Fact]
    public async Task ARunThatCannotBeMadeIsBlockedOneTheServiceRefusesFailsAndOneCalledOffIsCanceled()
    {
        using var graph = new TestGraph();
        var noPrompt = AddImageNode(graph, GenerativeSeedControl.Fixed, prompt: "  ");
        var noPicture = graph.Add(new AiImageEditNode());
        var unknownModel = AddImageNode(graph, GenerativeSeedControl.Fixed);
        unknownModel.Model.Property!.SetValue("no-such-model");
        var canceled = AddImageNode(graph, GenerativeSeedControl.Fixed);

        // Covers four ways a run ends without a record. A blank prompt and an edit node with no
        // picture end Blocked. An unknown model makes the service fail, with a message naming the
        // model. An already canceled token ends as Canceled. None of these adds a record or a
        // history entry.
        Assert.Empty(await noPrompt.RunAsync(_host, _service));
        Assert.Empty(await noPicture.RunAsync(_host, _service));
        Assert.Empty(await unknownModel.RunAsync(_host, _service));
        Assert.Empty(await canceled.RunAsync(_host, _service, cancellationToken: new CancellationToken(canceled: true)));

        Assert.Equal(GenerativeNodeStatus.Blocked, noPrompt.Status.Value);
        Assert.Equal(GenerativeNodeStatus.Blocked, noPicture.Status.Value);
        Assert.Equal(GenerativeNodeStatus.Failed, unknownModel.Status.Value);
        Assert.Contains("no-such-model", unknownModel.StatusMessage.Value);
        Assert.Equal(GenerativeNodeStatus.Canceled, canceled.Status.Value);
        Assert.All(new GenerativeNode[] { noPrompt, noPicture, unknownModel, canceled }, n => Assert.Empty(n.Records));
        Assert.Empty(_host.History);
    }

    /// <summary>
    /// size is the expected side of the 16×16 input after the edit: Upscale doubles it to 32,
    /// Outpaint grows it to 24, and the other tasks keep 16.
    /// </summary>
    [Theory]
    [InlineData(AiImageEditTask.RemoveBackground, 16)]
    [InlineData(AiImageEditTask.Upscale, 32)]
    [InlineData(AiImageEditTask.Restyle, 16)]
    [InlineData(AiImageEditTask.RemoveObject, 16)]
    [InlineData(AiImageEditTask.Outpaint, 24)]
    public async Task ImageEditWorksOnTheConnectedPicture(AiImageEditTask task, int size)
    {
        using var graph = new TestGraph();
        var source = AddImageNode(graph, GenerativeSeedControl.Increment);
        // The edit sits in a group; its picture enters through the group's boundary.
        var group = graph.Add(new GroupNode());
        var edit = new AiImageEditNode();
        var boundary = new GroupInput();
        group.Group.Value.Nodes.Add(edit);
        group.Group.Value.Nodes.Add(boundary);
        // AddNodePort exposes edit.Image on the group's boundary. It then appears among the
        // group's items as its only input port, which is what the Connect call below looks up.
        boundary.AddNodePort(edit.Image, out _);
        edit.EditTask.Property!.SetValue(task);
        edit.Prompt.Property!.SetValue("as a watercolour");
        edit.SeedControl.Property!.SetValue(GenerativeSeedControl.Fixed);
        graph.Connect(source.Output, (INodePort)group.Items.Single(m => m is IInputPort));
        // The source must run first; without a picture at its input the edit would end Blocked.
        await source.RunAsync(_host, _service);

        GenerationRecord record = Assert.Single(await edit.RunAsync(_host, _service));
        GenerativeRequest request = Assert.Single(edit.LastRequests);
        // The request carries the connected 16×16 picture from outside the group.
        Assert.Equal((16, 16), (request.Image!.Width, request.Image.Height));
        Assert.Equal((size, size), (record.Image.Value!.Width, record.Image.Value.Height));
        Assert.Equal("standin-edit", record.ModelId.Value);

        // Another picture at the input gives another result.
        await source.RunAsync(_host, _service);
        // The source uses Increment, so its second run has seed 8 and a different picture, and the
        // edit result changes with it.
        GenerationRecord again = Assert.Single(await edit.RunAsync(_host, _service));
        Assert.False(Pixels(record).SequenceEqual(Pixels(again)));
    }

    [Fact]
    public async Task VideoGenerationOutputsTheFrameAtTheGraphsTime()
    {
        using var graph = new TestGraph();
        var node = graph.Add(new AiVideoGenerationNode());
        node.Prompt.Property!.SetValue("waves on a beach");
        // A 2s duration yields 8 frames, four per second, so evaluating at 0.5 seconds selects
        // frame 0.5 × 4 = 2.
        node.Duration.Property!.SetValue("2s");

        GenerationRecord record = Assert.Single(await node.RunAsync(_host, _service));
        graph.Evaluate(0.5);

        VideoSource video = record.Video.Value!;
        // A video record carries no still image. The resource exposes the video itself, and the
        // current frame as a picture.
        Assert.Null(record.Image.Value);
        Assert.Equal(8, video.Frames.Count);
        Assert.Equal((16, 9), (video.Width, video.Height));
        var resource = graph.Resource<AiVideoGenerationNode.Resource>(node);
        Assert.Same(video, resource.Video);
        Assert.Same(video.Frames[2], Assert.IsType<ImageRenderNode>(resource.Output).Bitmap);
    }

    /// <summary>
    /// frames is the expected frame count of the result: 16 for Extend, 8 for Edit and Motion.
    /// </summary>
    [Theory]
    [InlineData(AiVideoEditMode.Edit, 8)]
    [InlineData(AiVideoEditMode.Extend, 16)]
    [InlineData(AiVideoEditMode.Motion, 8)]
    public async Task VideoEditModesWorkOnTheConnectedVideo(AiVideoEditMode mode, int frames)
    {
        using var graph = new TestGraph();
        var character = AddImageNode(graph, GenerativeSeedControl.Fixed);
        var video = graph.Add(new AiVideoGenerationNode());
        video.Prompt.Property!.SetValue("a person dancing");
        var edit = graph.Add(new AiVideoEditNode());
        edit.Mode.Property!.SetValue(mode);
        edit.Prompt.Property!.SetValue("make it rain");
        edit.Duration.Property!.SetValue("2s");
        // The character picture feeds both the video's start frame and the edit's character input.
        // The runs go character, video, edit, so each node finds its input already produced.
        graph.Connect(character.Output, video.StartFrame);
        graph.Connect(character.Output, edit.CharacterImage);
        graph.Connect(video.Video, edit.Source);
        await character.RunAsync(_host, _service);
        await video.RunAsync(_host, _service);

        GenerationRecord record = Assert.Single(await edit.RunAsync(_host, _service));

        GenerativeRequest request = Assert.Single(edit.LastRequests);
        Assert.NotNull(Assert.Single(video.LastRequests).Image);
        // The edit sends the selected record's video as it is. It adds the character picture only
        // in Motion mode.
        Assert.Same(video.SelectedRecord.Value!.Video.Value, request.Video);
        Assert.Equal(mode == AiVideoEditMode.Motion, request.Image is not null);
        Assert.Equal(frames, record.Video.Value!.Frames.Count);
    }

    [Fact]
    public async Task AConnectedPromptWinsOverTheLocalOne()
    {
        using var graph = new TestGraph();
        var library = new TestPromptLibrary();
        var prompt = graph.Add(new AiPromptNode());
        prompt.Prompt.Property!.SetValue("  a lighthouse at dusk ");
        var node = AddImageNode(graph, GenerativeSeedControl.Fixed);
        IPromptLibraryTarget target = node;
        // While its prompt port is unconnected, the node accepts a prompt applied from the
        // library.
        Assert.True(target.CanApplyPrompt);

        graph.Connect(prompt.Text, node.Prompt);
        // The run records the prompt it used in the library passed here.
        await node.RunAsync(_host, _service, prompts: library);

        // Once the prompt port is connected, applying from the library is refused and the request
        // sends the connected text, trimmed. ComposePrompt still returns the local prompt.
        Assert.False(target.CanApplyPrompt);
        Assert.Equal("a lighthouse at dusk", Assert.Single(node.LastRequests).Prompt);
        Assert.Equal("a red fox", target.ComposePrompt());
        Assert.Equal("a lighthouse at dusk", Assert.Single(library.GetEntries(GenerativeOperation.ImageGeneration)).Prompt);
    }

    [Fact]
    public void PromptsPassBetweenNodesThroughTheLibrary()
    {
        var library = new TestPromptLibrary();
        var image = new AiImageGenerationNode();
        var prompt = new AiPromptNode();
        image.Prompt.Property!.SetValue("  neon city at night ");
        prompt.Target.Property!.SetValue(GenerativeOperation.VideoEdit);
        IPromptLibraryTarget from = image;
        IPromptLibraryTarget[] targets = [new AiImageEditNode(), new AiVideoGenerationNode(), new AiVideoEditNode(), prompt];

        // ComposePrompt trims the local prompt. The template is saved under the source node's
        // operation, ImageGeneration.
        string id = library.SaveTemplate(from.PromptOperation, "City", from.ComposePrompt());
        GenerativePromptEntry entry = Assert.Single(library.GetEntries(GenerativeOperation.ImageGeneration), e => e.Id == id);
        foreach (IPromptLibraryTarget target in targets)
            target.ApplyPrompt(entry.Prompt);

        Assert.Equal("neon city at night", entry.Prompt);
        Assert.All(targets, t => Assert.Equal("neon city at night", t.ComposePrompt()));
        // Each target reports its own operation. The prompt node reports its Target setting, which
        // is VideoEdit here.
        Assert.Equal(
            [GenerativeOperation.ImageEdit, GenerativeOperation.VideoGeneration, GenerativeOperation.VideoEdit, GenerativeOperation.VideoEdit],
            targets.Select(t => t.PromptOperation));
    }

    [Fact]
    public async Task ChoicePortsAreRegisteredAndOfferWhatTheServiceLists()
    {
        var image = new AiImageGenerationNode();
        var video = new AiVideoGenerationNode();
        // GenerativeChoices maps a choice property back to its node and kind. The free-text prompt
        // property is not registered.
        Assert.True(GenerativeChoices.TryGet(image.AspectRatio.Property!, out GenerativeChoice? choice));
        Assert.Equal(new GenerativeChoice(image, GenerativeChoiceKind.AspectRatio), choice);
        Assert.True(GenerativeChoices.TryGet(video.Duration.Property!, out GenerativeChoice? duration));
        Assert.False(GenerativeChoices.TryGet(image.Prompt.Property!, out _));

        // Choices come from the service, per kind. Switching the model to the mini one narrows the
        // aspect ratios to 1:1.
        Assert.Equal(["standin-image", "standin-image-mini"], await image.GetChoicesAsync(_service, GenerativeChoiceKind.Model));
        Assert.Contains("16:9", await choice.Node.GetChoicesAsync(_service, choice.Kind));
        Assert.Equal(["2s", "4s"], await duration.Node.GetChoicesAsync(_service, duration.Kind));
        image.Model.Property!.SetValue("standin-image-mini");
        Assert.Equal(["1:1"], await image.GetChoicesAsync(_service, GenerativeChoiceKind.AspectRatio));
    }
}

/// <summary>
/// The host's part for a run: everything on the calling thread, answers decoded as the stand-in
/// writes them.
/// </summary>
internal sealed class TestRunHost : IGenerativeRunHost
{
    public MediaTime CurrentTime { get; set; }

    public FontManager Fonts { get; } = new();

    public DecoderRegistry Decoders { get; } = new(new PamDecoder());

    public List<string> History { get; } = [];

    /// <summary>
    /// Counts MarkUnsaved calls; the node argument is ignored.
    /// </summary>
    public int Unsaved { get; private set; }

    /// <summary>
    /// Runs func at once on the calling thread. An exception escapes synchronously instead of
    /// faulting the returned task.
    /// </summary>
    public Task<T> InvokeOnRenderThreadAsync<T>(Func<T> func) => Task.FromResult(func());

    public Task InvokeOnUIThreadAsync(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds one entry per commit, in call order, under the given name.
    /// </summary>
    public void CommitHistory(string name) => History.Add(name);

    public void MarkUnsaved(GenerativeNode node) => Unsaved++;
}

internal sealed class TestPromptLibrary : IGenerativePromptLibrary
{
    /// <summary>
    /// History records and saved templates share this one list, each tagged with its operation, in
    /// insertion order.
    /// </summary>
    private readonly List<(GenerativeOperation Operation, GenerativePromptEntry Entry)> _entries = [];

    public IReadOnlyList<GenerativePromptEntry> GetEntries(GenerativeOperation operation)
        => _entries.Where(e => e.Operation == operation).Select(e => e.Entry).ToList();

    public void Record(GenerativeOperation operation, string prompt)
        => _entries.Add((operation, new GenerativePromptEntry($"history-{_entries.Count}", prompt, prompt, IsTemplate: false)));

    public string SaveTemplate(GenerativeOperation operation, string name, string prompt)
    {
        // Template ids share that counter across all operations, so ids stay unique while entries
        // are only ever added. A template saved after one history entry becomes "template-1".
        string id = $"template-{_entries.Count}";
        _entries.Add((operation, new GenerativePromptEntry(id, name, prompt, IsTemplate: true)));
        return id;
    }
}
