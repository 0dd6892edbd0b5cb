/*
 * Holds operator-entered declaration fields in protected state until they are marked delivered.
 */
namespace IxvaNo.Rmm.Agent;

public static class Declaration
{
    public static readonly string[] Fields =
        ["employee", "company", "department", "location", "phone", "note"];

    public const string FileName = "declaration.bin";

    public static void Stage(ProtectedState state, Dictionary<string, string> metadata)
    {
        // Only the known field names are copied, and any other metadata keys are dropped.
        var incoming = Fields.Where(metadata.ContainsKey)
            .ToDictionary(field => field, field => metadata[field]);
        // Input with no known fields, or only blank values, writes nothing and leaves any earlier
        // staged file in place.
        if (incoming.Values.All(string.IsNullOrWhiteSpace)) return;
        state.Write(FileName, incoming);
    }

    public static Dictionary<string, string>? Pending(ProtectedState state) =>
        state.Read<Dictionary<string, string>>(FileName);

    public static void Delivered(ProtectedState state) => state.Delete(FileName);
}
