/*
 * Describes the interfaces a bus can be opened over: IP interfaces found by discovery, IP
 * interfaces typed by the user and USB HID devices, all with a name, individual address and
 * optional IP address.
 */
using HidSharp;
using System;
using System.Net;

namespace NKnxUpdateV4Lib
{
    public enum IPROTOCOLTYPE { IPTUNNELING_UDP, IPROUTING_UDP }

    public abstract class CKnxInterface
    {
        public String mzName { get; set; } = "";
        public String mzIndividualAddress { get; set; } = "";
        public IPAddress? mcIpAddress { get; set; }
    }

    // Per Discovery gefundene KNXnet/IP Schnittstelle; beim Routing ist mcIpAddress die Multicast-Adresse
    public class CIpInterface : CKnxInterface
    {
        public IPROTOCOLTYPE meProtocolType { get; set; }
        public IPEndPoint mcGatewayEndpoint { get; set; } = new IPEndPoint(IPAddress.Any, 3671);
        public String mzSerialNumber { get; set; } = "";
        public bool mbIsSecure { get; set; }
    }

    // Vom Benutzer eingegebene KNXnet/IP Schnittstelle
    public class CManualInterface : CKnxInterface
    {
        public UInt16 muPort { get; set; } = 3671;
    }

    public class CUsbInterface : CKnxInterface
    {
        public HidDevice mcHidDevice { get; }

        public CUsbInterface(HidDevice cHidDevice)
        {
            mcHidDevice = cHidDevice;
            mzName = cHidDevice.GetFriendlyName();
        }
    }
}
