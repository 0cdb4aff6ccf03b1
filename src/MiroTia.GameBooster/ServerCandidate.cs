namespace MiroTia.GameBooster;

/// <summary>
/// A VPN server candidate for route optimisation.
/// Represents a node that can be used as an exit for game traffic.
/// </summary>
public sealed record ServerCandidate(
    string Id,
    string Name,
    string ProbeHost
);
