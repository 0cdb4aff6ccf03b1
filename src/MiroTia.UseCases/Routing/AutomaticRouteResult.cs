using MiroTia.Core;

namespace MiroTia.UseCases.Routing;

/// <summary>
/// The server chosen for automatic routing with its measured latency and download speed.
/// </summary>
public sealed record AutomaticRouteResult(
    string ServerId,
    string ServerName,
    double? LatencyMs,
    double? DownloadMbps);
