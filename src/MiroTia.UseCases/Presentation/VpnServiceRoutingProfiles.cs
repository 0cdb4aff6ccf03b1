/*
 * Holds a fixed list of routing profiles, each a server address, port and protocol label, and
 * finds one by id.
 */
namespace MiroTia.UseCases.Presentation;

public sealed record VpnServiceRoutingProfile(
    string Id,
    string Name,
    string ServerAddress,
    int ServerPort,
    string Protocol);

public static class VpnServiceRoutingProfileCatalog
{
    /// <summary>
    /// Matching ignores case; returns null when no profile matches.
    /// </summary>
    public static VpnServiceRoutingProfile? Find(string id) =>
        Available.FirstOrDefault(profile => string.Equals(profile.Id, id, StringComparison.OrdinalIgnoreCase));

    public static IReadOnlyList<VpnServiceRoutingProfile> Available { get; } =
    [
        new(
            "vpn-nl-02",
            "Torterel VPN NL-02",
            "203.0.113.10",
            51820,
            "WireGuard · UDP/51820")
    ];
}
