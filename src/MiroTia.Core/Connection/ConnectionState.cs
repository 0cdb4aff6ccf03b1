/*
 * Lists the five states a VPN connection can be in, including Error.
 */
namespace MiroTia.Core.Connection;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error
}
