using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
sealed class NetworkAddressHelper
{

    #region -------------------------------------------------- CONSTRUCTOR --------------------------------------------------
    public NetworkAddressHelper()
    {
    }

    #endregion ----------------------------------------------------- CONSTRUCTOR -----------------------------------------------------
    #region ---------------------------------------------------- USER METHODS ----------------------------------------------------

    /// <summary>
    /// Returns the physical address of the connectedNetwork interface
    /// </summary>
    /// <param name="remoteIpAddress">address of the remote host to which we wish to connect</param>
    public static PhysicalAddress GetLocalMacAddress(String remoteIpAddress)
    {
        TcpClient socket = new TcpClient();
        // Only the first resolved address is used, always on port 80. Connecting makes the OS pick
        // the local interface that routes to that host.
        socket.Client.Connect(new IPEndPoint(Dns.GetHostAddresses(remoteIpAddress)[0], 80));
        while (!socket.Connected)
        {
            System.Threading.Thread.Sleep(500);
        }

        // The local address the OS chose for this route.
        IPAddress ipLocal = ((IPEndPoint)socket.Client.LocalEndPoint).Address;
            //The localip address which has connected to the internet

        socket.Client.Disconnect(false);

        // Returns an array of network Interfaces currently mounted on the system
        NetworkInterface[] networkInterface = NetworkInterface.GetAllNetworkInterfaces();

        socket.Close();
        // With no interfaces on the machine, null is returned.
        if (networkInterface.Length == 0)
        {
            return null;
        }
        else
        // Iterate through all the network Interfaces to find out the one which has the the assigned Ipaddress
        // which was returned by the Socket
        // We compare the assigned unicast addresses to the IpAddress provided. If we don't find a network
        // interface to which the IpAddress matches we return 'null'
        {
            foreach (NetworkInterface adapter in networkInterface)
            {
                IPInterfaceProperties network = adapter.GetIPProperties();

                // Retrieving the collection of assigned IpAddresses for the Network Interface, if no IpAddress is
                // assinged ignore this Network Interface and move to the next one
                UnicastIPAddressInformationCollection uniCast = network.UnicastAddresses;

                if (uniCast == null || uniCast.Count <= 0)
                {
                    continue;
                }
                else
                {
                    for(int i = 0; i < uniCast.Count; i++)
                    {
                        // The first adapter holding the address wins, and its physical address is
                        // returned.
                        if (uniCast[i].Address.Equals(ipLocal))
                        {
                            return adapter.GetPhysicalAddress();
                        }
                    }
                }
            }
            // Null when no adapter owns the local address.
            return null;
        }
    }

    /// <summary>
    /// Returns the local IP address used to connect to the remote host
    /// </summary>
    /// <param name="remoteIpAddress">address of the remote host to which we wish to connect</param>
    public static string GetLocalIpAddress(String remoteIpAddress)
    {
        TcpClient socket = new TcpClient();
        string physicalOsName = string.Empty;
        // Any failure, whether resolving, connecting or reading the endpoint, is swallowed, and
        // the empty string is returned.
        try
        {
            socket.Client.Connect(new IPEndPoint(Dns.GetHostAddresses(remoteIpAddress)[0], 80));
            while (!socket.Connected)
            {
                System.Threading.Thread.Sleep(500);
            }

            IPAddress ipLocal = ((IPEndPoint)socket.Client.LocalEndPoint).Address;
            physicalOsName = ipLocal.ToString();
        }
        catch(Exception)
        {
        }
        finally
        {
            // Runs whether or not the connection succeeded.
            socket.Close();
        }

        return physicalOsName;
    }
    #endregion --------------------------------------------------- USER METHODS ------------------------------------------------------
}
