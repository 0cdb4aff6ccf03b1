/*
 * Decides whether the operating system would send traffic for a synthetic IPv4 address through the
 * tunnel adapter. It compares the interface index Windows picks as the best route with the IPv4
 * index of the adapter named WindowsTunnelConfiguration.TunAdapterName. The result is
 * expected-tun, unexpected or unavailable.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace MiroTia.Platform.Windows;

internal static class WindowsServiceRoutingRouteInspector
{
    /// <summary>
    /// Explicit layout of a 16-byte IPv4 socket address: family at offset 0, address at offset 4,
    /// all other bytes left zero.
    /// </summary>
    [StructLayout(LayoutKind.Explicit,Size=16)]
    private struct SockAddrIn
    {
        [FieldOffset(0)]public ushort Family;
        [FieldOffset(4)]public uint Address;
    }

    [DllImport("iphlpapi.dll",ExactSpelling=true)]
    private static extern uint GetBestInterfaceEx(ref SockAddrIn destination,out uint bestInterfaceIndex);

    internal static Task<string> InspectAsync(IPAddress destination,CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Inspect(destination,ReadBestInterface,ReadTunInterface));
    }

    internal static string Inspect(
        IPAddress destination,
        Func<IPAddress,uint?> bestInterface,
        Func<uint?> tunInterface)
    {
        // A non-synthetic address, a missing or zero index on either side, or any exception all
        // yield unavailable.
        if(!WindowsServiceRoutingConnectivityProbe.IsSyntheticIpv4(destination))return "unavailable";
        try
        {
            var expected=tunInterface();var selected=bestInterface(destination);
            return expected is > 0&&selected is > 0
                ?(selected==expected?"expected-tun":"unexpected")
                :"unavailable";
        }
        catch(Exception){return "unavailable";}
    }

    private static uint? ReadTunInterface()
    {
        foreach(var network in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Only an Up adapter whose name matches case-insensitively counts; the first such
            // adapter with IPv4 properties wins.
            if(!string.Equals(network.Name,WindowsTunnelConfiguration.TunAdapterName,StringComparison.OrdinalIgnoreCase)||network.OperationalStatus!=OperationalStatus.Up)continue;
            var properties=network.GetIPProperties().GetIPv4Properties();
            if(properties!=null)return checked((uint)properties.Index);
        }
        return null;
    }

    private static uint? ReadBestInterface(IPAddress destination)
    {
        if(!OperatingSystem.IsWindows())return null;
        // BitConverter reads the address bytes in machine byte order and the struct stores them in
        // that same order, so the four bytes land in memory unchanged. A nonzero return from
        // GetBestInterfaceEx yields null.
        var address=new SockAddrIn{Family=2,Address=BitConverter.ToUInt32(destination.GetAddressBytes())};
        return GetBestInterfaceEx(ref address,out var interfaceIndex)==0
            ?interfaceIndex
            :null;
    }
}
