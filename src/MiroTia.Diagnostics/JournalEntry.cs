/*
 * A parsed journal record that renders as one bracketed header line, followed on a new line by its
 * exception text when there is any.
 */
namespace MiroTia.Diagnostics;

public sealed record JournalEntry(
    DateTimeOffset Timestamp,
    JournalLevel Level,
    string Module,
    string Event,
    string Description,
    string? Exception = null)
{
    /// <summary>
    /// Time is shown to the second only, so text searches never see milliseconds or offsets.
    /// </summary>
    public string ToFullText()
        => $"[{Timestamp:yyyy-MM-dd}] [{Timestamp:HH:mm:ss}] [{Level.ToString().ToUpperInvariant()}] [{Module}] [{Event}] {Description}" +
            (string.IsNullOrWhiteSpace(Exception) ? string.Empty : Environment.NewLine + Exception);

    public override string ToString()
        => ToFullText();
}
