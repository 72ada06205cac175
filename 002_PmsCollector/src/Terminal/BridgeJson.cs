using System.Text.Json;
using System.Text.Json.Serialization;

namespace PmsCollector.Terminal;

/// <summary>
/// The one place that fixes how messages are spelled on the wire.
///
/// Property names are camelCase — <c>orderId</c>, <c>southPaise</c>, the way the Vue side writes
/// them — so the web client never translates. The serializer writes them that way itself; no
/// attributes are needed, which keeps this readable as a schema rather than a pile of annotations.
/// </summary>
internal static class BridgeJson
{
    /// <summary>
    /// The shape version both ends must agree on; changing a message shape means raising it.
    /// </summary>
    public const int ContractVersion = 1;

    /// <summary>
    /// Leaving out nulls means an absent field and a null field read the same to the web client.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        // Web defaults: camelCase names, case-insensitive reads. Null values are left out of
        // the written message.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
