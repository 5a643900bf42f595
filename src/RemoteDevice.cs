/*
 * Holds a networked controller's capture interface and hardware address. The address is
 * precomputed as bytes and as a hyphenated hex string so that filters can match either form.
 * connected and busy are plain flags that other code sets.
 */
using System;
using System.Net.NetworkInformation;
using SharpPcap;

namespace PathMaster
{
    /// <summary>
    /// Contains data about the network interface of the CNC
    /// Receives the mac address from the CNC
    /// </summary>
    public class RemoteDevice
    {
        public ILiveDevice network_interface; // interface data about the hard reset slave 
        public PhysicalAddress mac_address; // MAC address to filter
        public string mac_address_string; // the above as xx-xx-xx-... string 
        public byte[] mac_address_bytes;  // the above as byte array
        public bool connected;
        public bool busy;

        /// <summary>
        /// connected is left false here, and busy stays false unless the caller passes true.
        /// </summary>
        public RemoteDevice(ILiveDevice net_if, PhysicalAddress mac, bool busy_now = false)
        {
            network_interface = net_if;
            mac_address = mac;
            mac_address_bytes = mac.GetAddressBytes();
            mac_address_string = BitConverter.ToString(mac_address_bytes);
            busy = busy_now;
        }
    }
}
