/*
 * Lists the host's IPv4 addresses as strings. It walks every network interface that is up and
 * keeps each unicast address that is IPv4 and not loopback.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DragonDrop.Modules.Network;

public static class AddressUtils
{
    public static List<string> GetHostIpAddresses()
    {
        var ipAddressList = new List<string>();

        try
        {
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var networkInterface in networkInterfaces)
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    var ipProps = networkInterface.GetIPProperties();
                    foreach (var ip in ipProps.UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                        {
                            ipAddressList.Add(ip.Address.ToString());
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }

        // Any exception while enumerating is swallowed. The list then holds only the addresses
        // gathered before the failure, and may be empty.
        return ipAddressList;
    }
}
