/*
 * Pairs a Wi-Fi SSID with a list of MAC addresses. Every constructor creates a fresh list, and the
 * two copying constructors rebuild each address from its bytes, so the new instance shares neither
 * the list nor its entries with the source.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace FtdiCommunication
{
    public class MasterWifiNetworkConfiguration
    {
        #region -------private instances-------

        string _SSID;
        List<PhysicalAddress> _macAdressTable;
        #endregion -------private instances-------
        #region -------constructors-------
        public MasterWifiNetworkConfiguration()
        {
            _macAdressTable = new List<PhysicalAddress>();
        }

        public MasterWifiNetworkConfiguration(string ssid)
        {
            _macAdressTable = new List<PhysicalAddress>();
            SSID = ssid;
        }
        public MasterWifiNetworkConfiguration(string ssid, List<PhysicalAddress> macAddressTable)
        {
            _macAdressTable = new List<PhysicalAddress>();
            SSID = ssid;
            // A null list, or a null entry in it, throws here during enumeration or at the
            // GetAddressBytes call.
            foreach (PhysicalAddress macAddress in macAddressTable)
            {
                MacAddressTable.Add(new PhysicalAddress(macAddress.GetAddressBytes()));
            }
        }
        public MasterWifiNetworkConfiguration(MasterWifiNetworkConfiguration other)
        {
            _macAdressTable = new List<PhysicalAddress>();

            SSID = other.SSID;
            foreach (PhysicalAddress macAddress in other.MacAddressTable)
            {
                MacAddressTable.Add(new PhysicalAddress(macAddress.GetAddressBytes()));
            }

        }




        #endregion -------constructors-------
        #region -------public properties-------
        public string SSID { get => _SSID; set => _SSID = value; }
        /// <summary>
        /// The setter stores the given list itself, without the copying the constructors do.
        /// </summary>
        public List<PhysicalAddress> MacAddressTable { get => _macAdressTable; set => _macAdressTable = value; }





        #endregion -------public properties-------


    }
}
