/*
 * Finds KNX interfaces and opens bus connections over them. Discovery yields IP interfaces from
 * UDP search responses and USB interfaces from the local HID list; the open methods wrap a
 * CKnxMediaIp or CKnxMediaWiredUsb medium in a CBus that follows the medium's closed event. A
 * device descriptor read checks that an address answers before a CDevice is made.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace NKnxUpdateV4Lib
{
    public class CBus
    {
        private static log4net.ILog mLogger = log4net.LogManager.GetLogger(typeof(CBus));

        // Hersteller-IDs (USB) bekannter KNX USB Schnittstellen
        private static readonly Int32[] aKnxUsbVendorIds = { 0x0E77, 0x135E, 0x145C, 0x147B, 0x16D0 };

        public CKnxMedium mcMedium { get; }
        public String mzConnectionState { get; private set; } = "Open";
        public event EventHandler? mEventBusStateChanged;
        public List<String> maTunnelAddresses { get; }

        private CBus(CKnxMedium cMedium, List<String> aTunnelAddresses)
        {
            mcMedium = cMedium;
            maTunnelAddresses = aTunnelAddresses;
            // Only a close reported by the medium raises mEventBusStateChanged; xfnDispose sets
            // Closed without raising it.
            mcMedium.mEventClosed += (sender, e) =>
            {
                mzConnectionState = "Closed";
                mEventBusStateChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        // KNXnet/IP SEARCH an 224.0.23.12:3671 oder an den Endpunkt in KNX_SEARCH_ENDPOINT
        public static async IAsyncEnumerable<CIpInterface> xfnDiscoverIpInterfaces()
        {
            String? zEndpoint = Environment.GetEnvironmentVariable("KNX_SEARCH_ENDPOINT");
            // The variable can replace the multicast target with any endpoint IPEndPoint.Parse
            // accepts, e.g. one gateway's address and port.
            IPEndPoint cTarget = String.IsNullOrEmpty(zEndpoint) ? new IPEndPoint(IPAddress.Parse("224.0.23.12"), 3671) : IPEndPoint.Parse(zEndpoint);

            using UdpClient cUdp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            using CancellationTokenSource cTimeout = new CancellationTokenSource(3000);
            await cUdp.SendAsync(CKnxMediaIp.afnFrame(0x0201, CKnxMediaIp.afnHpai()), cTarget);

            while (true)
            {
                UdpReceiveResult cResult;
                try
                {
                    cResult = await cUdp.ReceiveAsync(cTimeout.Token);
                }
                catch (OperationCanceledException)
                {
                    yield break;
                }

                byte[] aFrame = cResult.Buffer;
                // 14 bytes cover header and HPAI; shorter frames and other services are skipped.
                if (aFrame.Length < 14 || CKnxMediaIp.ufnService(aFrame) != 0x0202)
                {
                    continue;
                }

                IPAddress cAddress = new IPAddress(aFrame[8..12]);
                IPEndPoint cControl = cAddress.Equals(IPAddress.Any) ? cResult.RemoteEndPoint : new IPEndPoint(cAddress, aFrame[12] << 8 | aFrame[13]);
                (CIpInterface cInterface, IPAddress cMulticast, _) = CKnxMediaIp.tfnParseDibs(aFrame, 14);
                cInterface.mcGatewayEndpoint = cControl;
                // Routing interfaces are reached at the multicast address from the device DIB,
                // tunnelling ones at the control address.
                cInterface.mcIpAddress = cInterface.meProtocolType == IPROTOCOLTYPE.IPROUTING_UDP ? cMulticast : cControl.Address;
                yield return cInterface;
            }
        }

        public static async IAsyncEnumerable<CUsbInterface> xfnDiscoverUsbInterfaces()
        {
            await Task.Yield();
            foreach (HidDevice cDevice in DeviceList.Local.GetHidDevices().Where(d => aKnxUsbVendorIds.Contains(d.VendorID) && d.GetMaxOutputReportLength() == 64))
            {
                yield return new CUsbInterface(cDevice);
            }
        }

        public static async Task<CBus> xfnOpenBusKnxIp(CKnxInterface cInterface, CSecureSettings? cSecureSettings)
        {
            // Routing needs no connect handshake and has no tunnel addresses.
            if (cInterface is CIpInterface { meProtocolType: IPROTOCOLTYPE.IPROUTING_UDP })
            {
                return new CBus(CKnxMediaIp.cfnOpenRouting(cInterface.mcIpAddress!), new List<String>());
            }

            // Interfaces other than CIpInterface are cast to CManualInterface to get the typed
            // port.
            IPEndPoint cGateway = cInterface is CIpInterface cIpInterface ? cIpInterface.mcGatewayEndpoint : new IPEndPoint(cInterface.mcIpAddress!, ((CManualInterface)cInterface).muPort);
            List<String> aTunnelAddresses = new();
            // The medium fills aTunnelAddresses while connecting, and the CBus keeps that same
            // list.
            return new CBus(await CKnxMediaIp.xfnConnect(cGateway, cSecureSettings, cInterface is CManualInterface, aTunnelAddresses), aTunnelAddresses);
        }

        public static async Task<CBus> xfnOpenBusUsb(CUsbInterface cUsbInterface, bool bExclusive, bool bResetInterface)
        {
            OpenConfiguration cConfiguration = new OpenConfiguration();
            cConfiguration.SetOption(OpenOption.Exclusive, bExclusive);

            CBus cBus = new CBus(await CKnxMediaWiredUsb.xfnOpen(cUsbInterface.mcHidDevice.Open(cConfiguration), bResetInterface), new List<String>());
            // The individual address is only known after the medium has opened.
            cUsbInterface.mzIndividualAddress = cBus.mcMedium.zDeviceAddress;
            return cBus;
        }

        // A_DeviceDescriptor_Read verbindungslos; die Antwort-TPDU oder null
        internal Task<byte[]?> xfnReadDeviceDescriptor(UInt16 uAddress)
        {
            // The answer is matched with the APCI masked by 0x3C0, so its lower six bits don't
            // affect the match.
            return mcMedium.xfnRequest(uAddress, new byte[] { 0x03, 0x00 }, a => (CKnxMedium.ufnApci(a) & 0x3C0) == 0x340);
        }

        // Läuft synchron, damit Ausnahmen unverpackt beim Aufrufer ankommen
        public Task<CDevice> xfnOpenConnectionless(String zAddress, CancellationToken cCancellationToken)
        {
            // GetResult blocks until the request completes; a null result is reported as
            // ConnectFailedNoResponse.
            if (xfnReadDeviceDescriptor(new CIndividualAddress(zAddress).muValue).GetAwaiter().GetResult() is null)
            {
                throw new Exception("ConnectFailedNoResponse");
            }

            return Task.FromResult(new CDevice(this, zAddress));
        }

        public Task<CNetwork> xfnGetNetwork()
        {
            return Task.FromResult(new CNetwork(this));
        }

        public async Task xfnDispose()
        {
            mLogger.Debug("Busverbindung wird geschlossen");
            // Set before closing, so readers see Closed even while the medium shuts down.
            mzConnectionState = "Closed";
            await mcMedium.xfnClose();
        }
    }
}
