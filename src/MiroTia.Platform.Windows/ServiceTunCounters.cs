/*
 * Immutable record holding one interface's byte, packet and error counts, both inbound and
 * outbound.
 */
using System.Net.NetworkInformation;
using MiroTia.Diagnostics;

namespace MiroTia.Platform.Windows;

internal sealed record ServiceTunCounters(
    string InterfaceId,
    long BytesIn,
    long BytesOut,
    long PacketsIn,
    long PacketsOut,
    long ErrorsIn,
    long ErrorsOut);
