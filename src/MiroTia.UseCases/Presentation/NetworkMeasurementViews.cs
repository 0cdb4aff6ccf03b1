/*
 * Immutable records carry network measurements, speed-test results and progress, and per-service
 * route settings to the presentation layer. Nullable members mark values that may be absent.
 */
using System.Net.NetworkInformation;
using System.Security;
using MiroTia.Diagnostics;
using MiroTia.NetworkDiagnostics;

namespace MiroTia.UseCases.Presentation;

public sealed record NetworkMeasurementView(string Host, double? AverageLatencyMs, double? JitterMs, double? PacketLossPercent, int Samples);
public sealed record SpeedTestResultView(bool InternetReachable, double? DownloadMbps, NetworkMeasurementView Connection, double? MaximumDownloadMbps = null);
/// <summary>
/// Unlike the final result, progress may not have a connection measurement yet, so Connection
/// defaults to null.
/// </summary>
public sealed record SpeedTestProgressView(bool InternetReachable, TimeSpan Elapsed, TimeSpan Duration, long DownloadedBytes, double? DownloadMbps, NetworkMeasurementView? Connection = null, double? MaximumDownloadMbps = null);
public sealed record VpnServiceRouteSetting(string ServiceId, bool Enabled, string RouteId, string? EndpointAddress = null, int? EndpointPort = null, string? CustomEndpoints = null, bool? IncludePublicEndpointDirectory = null);
