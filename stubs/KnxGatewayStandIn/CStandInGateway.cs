// Stand-in für ein KNXnet/IP Gateway (Hardware, die es hier nicht gibt) auf 127.0.0.1: Search, Description,
// Tunnelling zur Linie des Stand-ins, Heartbeat, Disconnect beim Beenden, optional KNX IP Secure.
using NKnxUpdateV4Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NKnxGatewayStandIn
{
    public class CStandInGateway : IDisposable
    {
        private class CSession
        {
            public UInt16 uId;
            public byte[] aKey = [];
            public byte[] aXor = [];
            public bool bAuthenticated;
            public Int64 iSequence = -1;
        }

        private class CTunnel
        {
            public IPEndPoint cClient = new IPEndPoint(IPAddress.Loopback, 0);
            public UInt16 uAddress;
            public CSession? cSession;
            public byte uSequence;
        }

        private readonly CStandInLine mcLine;
        private readonly UdpClient mcUdp;
        private readonly IPEndPoint mcEndpoint;
        private readonly byte[] maSerialNumber;
        private readonly byte[]? maUserPasswordHash;
        private readonly byte[]? maDeviceAuthenticationHash;
        private readonly UInt16 muAddress = 0x11FA;
        private readonly UInt16[] maTunnelAddresses = { 0x11FB, 0x11FC };
        private readonly Dictionary<byte, CTunnel> maTunnels = new();
        private readonly Dictionary<UInt16, CSession> maSessions = new();
        private byte muNextChannel = 1;

        public Int32 miPort
        {
            get => mcEndpoint.Port;
        }

        public CStandInGateway(CStandInLine cLine, Int32 iPort, String zSerialNumber = "00A612345678", String? zUserPassword = null, String? zDeviceAuthenticationCode = null)
        {
            mcLine = cLine;
            maSerialNumber = Convert.FromHexString(zSerialNumber);
            if (zUserPassword is not null && zDeviceAuthenticationCode is not null)
            {
                maUserPasswordHash = CKnxSecure.afnPasswordHash(zUserPassword, CKnxSecure.zUserPasswordSalt);
                maDeviceAuthenticationHash = CKnxSecure.afnPasswordHash(zDeviceAuthenticationCode, CKnxSecure.zDeviceAuthenticationSalt);
            }

            mcUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, iPort));
            mcEndpoint = (IPEndPoint)mcUdp.Client.LocalEndPoint!;
            _ = xfnReceive();
        }

        private async Task xfnReceive()
        {
            while (true)
            {
                UdpReceiveResult cResult;
                try
                {
                    cResult = await mcUdp.ReceiveAsync();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    vfnHandle(cResult.Buffer, cResult.RemoteEndPoint);
                }
                catch (Exception cException)
                {
                    Console.WriteLine("Rahmen verworfen: " + cException.Message);
                }
            }
        }

        private void vfnHandle(byte[] aFrame, IPEndPoint cClient)
        {
            UInt16 uService = CKnxMediaIp.ufnService(aFrame);
            CSession? cSession = null;
            if (uService == 0x0950)
            {
                if (!maSessions.TryGetValue((UInt16)(aFrame[6] << 8 | aFrame[7]), out cSession) || CKnxSecure.afnUnwrap(cSession.aKey, aFrame) is not byte[] aPlain)
                {
                    return;
                }
                aFrame = aPlain;
                uService = CKnxMediaIp.ufnService(aFrame);
            }
            else if (maUserPasswordHash is not null && uService is 0x0205 or 0x0207 or 0x0209 or 0x0420 or 0x0953)
            {
                // Ein Secure Gateway nimmt diese Dienste nur im SECURE_WRAPPER an
                return;
            }

            switch (uService)
            {
                case 0x0201:
                    vfnSend(cClient, null, 0x0202, CKnxMediaIp.afnHpai(mcEndpoint), afnDeviceDib(), afnFamiliesDib());
                    break;
                case 0x0203:
                    vfnSend(cClient, null, 0x0204, afnDeviceDib(), afnFamiliesDib(), afnTunnelsDib());
                    break;
                case 0x0951 when maDeviceAuthenticationHash is not null:
                    (var cPrivate, byte[] aPublic) = CKnxSecure.tfnNewKeyPair();
                    byte[] aClientPublic = aFrame[14..46];
                    CSession cNew = new CSession() { uId = (UInt16)(maSessions.Count + 1), aKey = CKnxSecure.afnSessionKey(cPrivate, aClientPublic), aXor = CKnxSecure.afnXor(aClientPublic, aPublic) };
                    maSessions[cNew.uId] = cNew;
                    byte[] aId = { (byte)(cNew.uId >> 8), (byte)cNew.uId };
                    vfnSend(cClient, null, 0x0952, aId, aPublic, CKnxSecure.afnHandshakeMac(maDeviceAuthenticationHash, [0x06, 0x10, 0x09, 0x52, 0x00, 0x38, .. aId, .. cNew.aXor]));
                    break;
                case 0x0953 when cSession is not null:
                    cSession.bAuthenticated = CKnxSecure.afnHandshakeMac(maUserPasswordHash!, [0x06, 0x10, 0x09, 0x53, 0x00, 0x18, 0x00, aFrame[7], .. cSession.aXor]).SequenceEqual(aFrame[8..24]);
                    vfnSend(cClient, cSession, 0x0954, new byte[] { (byte)(cSession.bAuthenticated ? 0x00 : 0x01), 0x00 });
                    break;
                case 0x0205 when cSession is null || cSession.bAuthenticated:
                    UInt16 uFree = maTunnelAddresses.FirstOrDefault(t => !maTunnels.Values.Any(c => c.uAddress == t));
                    if (uFree == 0)
                    {
                        vfnSend(cClient, cSession, 0x0206, new byte[] { 0x00, 0x24 });
                        break;
                    }
                    byte uChannel = muNextChannel++;
                    maTunnels[uChannel] = new CTunnel() { cClient = cClient, uAddress = uFree, cSession = cSession };
                    vfnSend(cClient, cSession, 0x0206, new byte[] { uChannel, 0x00 }, CKnxMediaIp.afnHpai(mcEndpoint), new byte[] { 0x04, 0x04, (byte)(uFree >> 8), (byte)uFree });
                    break;
                case 0x0207:
                    vfnSend(cClient, cSession, 0x0208, new byte[] { aFrame[6], (byte)(maTunnels.ContainsKey(aFrame[6]) ? 0x00 : 0x21) });
                    break;
                case 0x0209:
                    maTunnels.Remove(aFrame[6]);
                    vfnSend(cClient, cSession, 0x020A, new byte[] { aFrame[6], 0x00 });
                    break;
                case 0x0420 when maTunnels.TryGetValue(aFrame[7], out CTunnel? cTunnel):
                    // Every TUNNELLING_REQUEST on a known channel is acknowledged with status 0
                    // and passed to the line whatever its sequence counter. A KNXnet/IP tunnelling
                    // server checks the counter and does not forward repeated or out-of-order
                    // requests.
                    vfnSend(cClient, cSession, 0x0421, new byte[] { 0x04, aFrame[7], aFrame[8], 0x00 });
                    foreach (byte[] aCemi in mcLine.afnHandle(aFrame[10..], cTunnel.uAddress))
                    {
                        // Frames to the client are sent once, without waiting for a
                        // TUNNELLING_ACK. A KNXnet/IP server waits for the acknowledgement and
                        // repeats the request once.
                        vfnSend(cTunnel.cClient, cTunnel.cSession, 0x0420, new byte[] { 0x04, aFrame[7], cTunnel.uSequence++, 0x00 }, aCemi);
                    }
                    break;
            }
        }

        private void vfnSend(IPEndPoint cClient, CSession? cSession, UInt16 uService, params byte[][] aParts)
        {
            byte[] aFrame = CKnxMediaIp.afnFrame(uService, aParts);
            if (cSession is not null)
            {
                aFrame = CKnxSecure.afnWrap(cSession.aKey, cSession.uId, (UInt64)Interlocked.Increment(ref cSession.iSequence), maSerialNumber, aFrame);
            }
            mcUdp.Send(aFrame, cClient);
        }

        private byte[] afnDeviceDib()
        {
            byte[] aDib = new byte[54];
            aDib[0] = 54;
            aDib[1] = 0x01;
            aDib[2] = 0x02;
            aDib[4] = (byte)(muAddress >> 8);
            aDib[5] = (byte)muAddress;
            maSerialNumber.CopyTo(aDib, 8);
            new byte[] { 224, 0, 23, 12 }.CopyTo(aDib, 14);
            Encoding.ASCII.GetBytes("KNX IP Stand-in").CopyTo(aDib, 24);
            return aDib;
        }

        // Core, Tunnelling und bei Secure 0x09
        private byte[] afnFamiliesDib() => maUserPasswordHash is null ? new byte[] { 6, 0x02, 0x02, 0x02, 0x04, 0x02 } : new byte[] { 8, 0x02, 0x02, 0x02, 0x04, 0x02, 0x09, 0x01 };

        private byte[] afnTunnelsDib() => [(byte)(4 + 4 * maTunnelAddresses.Length), 0x07, 0x00, 0xFE, .. maTunnelAddresses.SelectMany(t => new byte[] { (byte)(t >> 8), (byte)t, 0x00, (byte)(maTunnels.Values.Any(c => c.uAddress == t) ? 0x06 : 0x07) })];

        // Beenden: jede Tunnelverbindung bekommt ein DISCONNECT_REQUEST
        public void Dispose()
        {
            foreach ((byte uChannel, CTunnel cTunnel) in maTunnels.ToArray())
            {
                vfnSend(cTunnel.cClient, cTunnel.cSession, 0x0209, new byte[] { uChannel, 0x00 }, CKnxMediaIp.afnHpai(mcEndpoint));
            }
            mcUdp.Dispose();
        }
    }
}
