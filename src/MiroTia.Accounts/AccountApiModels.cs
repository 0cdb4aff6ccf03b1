/*
 * Immutable records hold admin panel data: plain counters, plus a business summary that nests a
 * revenue list and one load record per node. Positional records give value equality and
 * construction by position.
 */
namespace MiroTia.Accounts;

// Admin panel counters.
public sealed record AdminDashboard(
    int TotalAccounts,
    int ActiveSubscriptions,
    int OpenConversations,
    int PendingSubscriptionRequests);

// Admin business dashboard — revenue, usage and retention.
public sealed record AdminBusinessSummary(
    DateTimeOffset GeneratedAtUtc,
    int VpnOnline,
    int SignedInAccounts,
    int NewAccounts7d,
    int ActiveSubscriptions,
    int ExpiringIn3Days,
    IReadOnlyList<AdminRevenue> Revenue30d,
    int TrialsTotal,
    int TrialsActive,
    int ReferralsInvited,
    int ReferralsRewarded,
    IReadOnlyList<AdminNodeLoad> Nodes);

/// <summary>
/// State and LastHeartbeatUtc are nullable, so a node may have neither value set.
/// </summary>
public sealed record AdminNodeLoad(
    string Id,
    string Country,
    string? State,
    int OnlinePeers,
    int MaxPeers,
    double EgressMbps,
    int CapacityMbps,
    DateTimeOffset? LastHeartbeatUtc);
