/*
 * Models one hop from a message's Received header trace. The init-only properties hold the sending
 * host, receiving host, protocol, source IP, the time and delay when known, and the raw header
 * text. ToString prints them as a single line.
 */
namespace Galvaza.Shared.Email.Models;

/// <summary>
/// Represents a single Received header trace hop passing through the internet.
/// </summary>
public sealed record EmailHop
{
    public int HopIndex { get; init; }
    public string FromHost { get; init; } = string.Empty;
    public string ByHost { get; init; } = string.Empty;
    public string Protocol { get; init; } = string.Empty;
    public string SourceIp { get; init; } = string.Empty;
    public DateTimeOffset? Timestamp { get; init; }
    public TimeSpan? TransitDelay { get; init; }
    public string RawReceivedHeader { get; init; } = string.Empty;

    public override string ToString()
    {
        // A missing Timestamp prints as "Unknown time". A missing TransitDelay drops the whole
        // delay segment rather than printing an empty bracket. A delay of 90 seconds prints as "
        // [Delay: 90.0s]".
        string timeStamp = Timestamp.HasValue ? Timestamp.Value.ToString("yyyy-MM-dd HH:mm:ss zzz") : "Unknown time";
        string delayStr = TransitDelay.HasValue ? $" [Delay: {TransitDelay.Value.TotalSeconds:F1}s]" : "";
        return $"Hop #{HopIndex}: From '{FromHost}' ({SourceIp}) -> By '{ByHost}' via {Protocol} at {timeStamp}{delayStr}";
    }
}
