/*
 * Shared serializer settings: names are written in camelCase and matched case-insensitively when
 * read, and Read treats a null document as an error.
 */
using System.Text.Json;
namespace VelmeVel.Player;
public static class Json
{
    public static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);
    public static T Read<T>(string text) => JsonSerializer.Deserialize<T>(text, Options) ?? throw new JsonException("Empty JSON document");
}
