using System.Text.Json.Nodes;

namespace App.Core.Extensions;

public static class JsonNodeExtensions
{
    /// <summary>
    /// Mutates and returns target when both nodes are objects. Otherwise a copy of source is
    /// returned. Arrays and scalars replace existing values.
    /// </summary>
    public static JsonNode Merge(this JsonNode target, JsonNode source)
    {
        if (target is not JsonObject targetObject || source is not JsonObject sourceObject)
        {
            return source.DeepClone();
        }

        foreach (var (key, value) in sourceObject)
        {
            if (targetObject[key] is JsonObject existing && value is JsonObject)
            {
                existing.Merge(value);
            }
            else
            {
                targetObject[key] = value?.DeepClone();
            }
        }

        return targetObject;
    }
}
