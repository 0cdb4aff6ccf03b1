namespace MiroTia.App;

/// <summary>What the app head runs on, written to the journal at start.</summary>
public sealed record TorterelPlatformInfo(string StartupDescription);
