using System.Text;
using System.Text.Json;

namespace IxvaNo.Rmm.Agent;

public static class PrivacyContract
{
    /// <summary>
    /// Write and Read in ProtectedState allow 32_768 and 65_536 bytes more than this limit.
    /// </summary>
    public const int MaxPayloadBytes = 2093056;
    private static readonly JsonElement Schema = Load();
    private static JsonElement Load()
    {
        var assembly = typeof(PrivacyContract).Assembly;
        // Single throws when no resource or several match; because this runs in static
        // initialization, the first use of PrivacyContract then fails.
        using var stream = assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n => n.EndsWith("inventory-contract.json")));
        using var document = JsonDocument.Parse(stream!); return document.RootElement.Clone();
    }
    public static void Validate(JsonElement payload)
    {
        // Measured in UTF-8 bytes of the serialized payload.
        if (Encoding.UTF8.GetByteCount(payload.GetRawText()) > MaxPayloadBytes) throw new InvalidDataException("inventory_too_large");
        Check(payload, Schema);
    }
    private static void Check(JsonElement value, JsonElement schema)
    {
        // A number counts as "integer" only when it fits in Int64; "1.0" does not. An integer is
        // also accepted where "number" is allowed.
        var kind = value.ValueKind switch { JsonValueKind.Object => "object", JsonValueKind.Array => "array", JsonValueKind.String => "string", JsonValueKind.Number => value.TryGetInt64(out _) ? "integer" : "number", JsonValueKind.True or JsonValueKind.False => "boolean", JsonValueKind.Null => "null", _ => "invalid" };
        var types = schema.GetProperty("type").ValueKind == JsonValueKind.Array ? schema.GetProperty("type").EnumerateArray().Select(t => t.GetString()!).ToArray() : new[] { schema.GetProperty("type").GetString()! };
        if (!types.Contains(kind) && !(kind == "integer" && types.Contains("number"))) Fail();
        // Compares raw text, so 1 and 1.0 differ.
        if (schema.TryGetProperty("const", out var constant) && value.GetRawText() != constant.GetRawText()) Fail();
        if (kind == "object")
        {
            // Every object schema must declare properties; a missing entry throws
            // KeyNotFoundException instead of a contract rejection.
            var properties = schema.GetProperty("properties");
            if (schema.TryGetProperty("required", out var required))
                foreach (var name in required.EnumerateArray()) if (!value.TryGetProperty(name.GetString()!, out _)) Fail();
            var seen = new HashSet<string>();
            foreach (var property in value.EnumerateObject())
            {
                // Duplicate names, which JsonElement keeps, and names missing from the schema are
                // both rejected.
                if (!seen.Add(property.Name) || !properties.TryGetProperty(property.Name, out var item)) { Fail(); continue; }
                Check(property.Value, item);
            }
            return;
        }
        if (kind == "array")
        {
            var count = value.GetArrayLength();
            // Every array schema must declare maxItems and items.
            if (count > schema.GetProperty("maxItems").GetInt32()) Fail();
            foreach (var item in value.EnumerateArray()) Check(item, schema.GetProperty("items"));
            return;
        }
        // maxLength counts UTF-16 characters.
        if (kind == "string" && value.GetString()!.Length > schema.GetProperty("maxLength").GetInt32()) Fail();
        if ((kind == "number" || kind == "integer") && schema.TryGetProperty("minimum", out var minimum) && value.GetDouble() < minimum.GetDouble()) Fail();
    }
    private static void Fail() { throw new InvalidDataException("inventory_privacy_contract_rejected"); }
}
