using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvolia.Serialization;

public interface ICoreSerializationContext
{
    T? GetValue<T>(string name);
}

/// <summary>
/// Reads the values of an object saved as a JSON object; a JsonNode asked for is handed out as it is.
/// </summary>
public sealed class JsonSerializationContext(JsonObject json) : ICoreSerializationContext
{
    public JsonObject Json { get; } = json;

    public T? GetValue<T>(string name)
    {
        JsonNode? node = Json[name];
        if (node is null) return default;
        if (node is T self) return self;
        return node.Deserialize<T>(CoreSerializer.Options);
    }
}

public static class CoreSerializer
{
    public static JsonSerializerOptions Options { get; } = new() { IncludeFields = true };

    /// <summary>
    /// Creates the object of the type saved under "$type" (else of the given type) and lets it read
    /// its values.
    /// </summary>
    public static object? DeserializeFromJsonObject(JsonObject json, Type type)
    {
        Type actual = json["$type"]?.GetValue<string>() is { } typeName
            ? Type.GetType(typeName) ?? throw new JsonException($"Unknown type '{typeName}'.")
            : type;
        if (!type.IsAssignableFrom(actual) || actual.IsAbstract)
            return null;

        object instance = Activator.CreateInstance(actual)!;
        if (instance is Engine.EngineObject engineObject)
            engineObject.Deserialize(new JsonSerializationContext(json));
        return instance;
    }
}
