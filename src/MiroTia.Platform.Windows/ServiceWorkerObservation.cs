/*
 * Positional record with value equality grouping five observed values; Sequence and ElapsedMs may
 * be null.
 */
using System.Text.Json;

namespace MiroTia.Platform.Windows;

internal sealed record ServiceWorkerObservation(
    string Operation,
    string UdpFamily,
    string SocketError,
    long? Sequence,
    long? ElapsedMs);
