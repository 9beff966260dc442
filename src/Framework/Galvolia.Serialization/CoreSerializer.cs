using System.Text.Json;
using System.Text.Json.Nodes;
using Galvolia.Engine;

namespace Galvolia.Serialization;

public interface ICoreSerializationContext
{
    T? GetValue<T>(string name);

    void SetValue<T>(string name, T value);
}

/// <summary>
/// Reads and writes the values of one object saved as a JSON object; a JsonNode is kept as it is.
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

    public void SetValue<T>(string name, T value)
        => Json[name] = value is JsonNode node ? node : JsonSerializer.SerializeToNode(value, CoreSerializer.Options);
}

public static class CoreSerializer
{
    public static JsonSerializerOptions Options { get; } = new() { IncludeFields = true };

    /// <summary>
    /// Saves an object with its type under "$type", so that it can be created again.
    /// </summary>
    public static JsonObject SerializeToJsonObject(EngineObject obj)
    {
        var json = new JsonObject { ["$type"] = TypeName(obj.GetType()) };
        obj.Serialize(new JsonSerializationContext(json));
        return json;
    }

    public static string TypeName(Type type) => $"{type.FullName}, {type.Assembly.GetName().Name}";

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
        if (instance is EngineObject engineObject)
            engineObject.Deserialize(new JsonSerializationContext(json));
        return instance;
    }
}
