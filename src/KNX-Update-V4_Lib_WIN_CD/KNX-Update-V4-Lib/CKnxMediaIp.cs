/*
 * Implements the bus medium over KNXnet/IP UDP. The constructor binds a socket and starts the
 * receive loop; xfnConnect then reads the gateway description, opens a secure session if needed,
 * connects a tunnel and starts the heartbeat, while cfnOpenRouting only joins the multicast group.
 * Outgoing frames pass through xfnSendFrame, which wraps them once a session key exists; incoming
 * ones are unwrapped, acknowledged and sequence-checked before bfnDispatch. Requests call
 * xfnExpect before sending, and mbClosed together with mcStop ends all loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NKnxUpdateV4Lib
{
    // KNXnet/IP über UDP: Tunnelling (auch mit KNX IP Secure) und Routing
    public class CKnxMediaIp : CKnxMedium
    {
        private static log4net.ILog mLogger = log4net.LogManager.GetLogger(typeof(CKnxMediaIp));

        private readonly UdpClient mcUdp;
        private readonly IPEndPoint mcGateway;
        private readonly bool mbRouting;
        /// <summary>
        /// Lets only one tunnelling send wait for its ack at a time, so sequence numbers go out in
        /// order.
        /// </summary>
        private readonly SemaphoreSlim mcSendLock = new(1, 1);
        private readonly CancellationTokenSource mcStop = new();
        private byte muChannel;
        private byte muSendSequence;
        private byte muReceiveSequence;
        private byte[]? maSessionKey;
        private UInt16 muSessionId;
        /// <summary>
        /// Starts at -1 so the first Interlocked.Increment gives 0.
        /// </summary>
        private Int64 miSecureSequence = -1;
        private bool mbClosed;

        private CKnxMediaIp(IPEndPoint cGateway, bool bRouting)
        {
            mcGateway = cGateway;
            mbRouting = bRouting;
            mcUdp = new UdpClient();
            // Routing binds the multicast port and allows other sockets on it; tunnelling takes
            // any free port.
            mcUdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, bRouting);
            mcUdp.Client.Bind(new IPEndPoint(IPAddress.Any, bRouting ? cGateway.Port : 0));
            if (bRouting)
            {
                mcUdp.JoinMulticastGroup(cGateway.Address);
                // No gateway assigns an address in routing, so this medium sends as 15.15.255.
                cDeviceAddress = new CIndividualAddress("15.15.255");
            }

            // Receiving starts here, before xfnConnect sends its first request.
            _ = xfnReceive();
        }

        public static CKnxMediaIp cfnOpenRouting(IPAddress cMulticastAddress)
        {
            return new CKnxMediaIp(new IPEndPoint(cMulticastAddress, 3671), true);
        }

        public static async Task<CKnxMediaIp> xfnConnect(IPEndPoint cGateway, CSecureSettings? cSecureSettings, bool bManualInterface, List<String> aTunnelAddresses)
        {
            CKnxMediaIp cMedium = new CKnxMediaIp(cGateway, false);
            try
            {
                // Die Beschreibung nennt Secure-Unterstützung und Tunneladressen
                byte[] aDescription = await cMedium.xfnExchange(afnFrame(0x0203, afnHpai()), 0x0204) ?? throw new Exception("IP-Interface invalid or not responding");
                (CIpInterface cInfo, IPAddress _, List<String> aTunnels) = tfnParseDibs(aDescription, 6);
                if (aTunnels.Count == 0)
                {
                    throw new Exception("CouldNotReadTunnelAddresses");
                }
                aTunnelAddresses.AddRange(aTunnels);

                if (cInfo.mbIsSecure)
                {
                    if (cSecureSettings is null)
                    {
                        throw new Exception(bManualInterface ? "PasswordRequired" : "GatewayIsSecure");
                    }
                    // The session must exist before the connect request, because from then on
                    // xfnSendFrame wraps every frame.
                    await cMedium.xfnOpenSession(cSecureSettings.tfnGetCredentials(cInfo.mzSerialNumber));
                }

                byte[] aConnect = await cMedium.xfnExchange(afnFrame(0x0205, afnHpai(), afnHpai(), new byte[] { 0x04, 0x04, 0x02, 0x00 }), 0x0206) ?? throw new Exception("IP-Interface invalid or not responding");
                // Byte 7 is the connect status; any value other than 0 aborts, e.g. 0x22 gives
                // "busConnect: 0x22".
                if (aConnect[7] != 0)
                {
                    throw new Exception("busConnect: 0x" + aConnect[7].ToString("X2"));
                }

                // Byte 6 is the channel for all later tunnelling frames; bytes 18 and 19 hold the
                // assigned address, e.g. 0x11 0x05 gives 1.1.5.
                cMedium.muChannel = aConnect[6];
                cMedium.cDeviceAddress = new CIndividualAddress((UInt16)(aConnect[18] << 8 | aConnect[19]));
                _ = cMedium.xfnHeartbeat();

                mLogger.Info("Tunnelverbindung zu " + cGateway + " mit Adresse " + cMedium.zDeviceAddress + " hergestellt");
                return cMedium;
            }
            catch (Exception)
            {
                // A failed connect stops the receive loop and disposes the socket before
                // rethrowing.
                cMedium.vfnStop();
                throw;
            }
        }

        private async Task xfnOpenSession((byte uUserId, byte[] aUserPasswordHash, byte[]? aDeviceAuthenticationHash) tCredentials)
        {
            (var cPrivate, byte[] aPublic) = CKnxSecure.tfnNewKeyPair();
            byte[] aResponse = await xfnExchange(afnFrame(0x0951, afnHpai(), aPublic), 0x0952, 10000) ?? throw new Exception("IP-Interface invalid or not responding");
            // Bytes 8 to 39 are the gateway's public key; its XOR with ours feeds both MACs below.
            byte[] aXor = CKnxSecure.afnXor(aPublic, aResponse[8..40]);

            // Checked only when a device hash is given: the MAC over header, session id and XOR
            // must equal bytes 40 to 55.
            if (tCredentials.aDeviceAuthenticationHash is not null && !CKnxSecure.afnHandshakeMac(tCredentials.aDeviceAuthenticationHash, [.. aResponse[..8], .. aXor]).SequenceEqual(aResponse[40..56]))
            {
                mLogger.Warn("Geräteauthentifizierung des Gateways fehlgeschlagen");
                throw new Exception("Verify session failed: AccessDenied");
            }

            muSessionId = (UInt16)(aResponse[6] << 8 | aResponse[7]);
            maSessionKey = CKnxSecure.afnSessionKey(cPrivate, aResponse[8..40]);

            // The MAC covers the header of the authenticate frame, service 0x0953 with length 24,
            // then user id and XOR value.
            byte[] aMac = CKnxSecure.afnHandshakeMac(tCredentials.aUserPasswordHash, [0x06, 0x10, 0x09, 0x53, 0x00, 0x18, 0x00, tCredentials.uUserId, .. aXor]);
            // maSessionKey is already set, so this frame goes out wrapped.
            byte[]? aStatus = await xfnExchange(afnFrame(0x0953, new byte[] { 0x00, tCredentials.uUserId }, aMac), 0x0954, 10000);
            // No answer within 10 s or a status other than 0 rejects the session.
            if (aStatus is null || aStatus[6] != 0)
            {
                throw new Exception("Verify session failed: AccessDenied");
            }
        }

        private async Task xfnHeartbeat()
        {
            try
            {
                bool bAlive = true;
                while (bAlive)
                {
                    await Task.Delay(60000, mcStop.Token);

                    bAlive = false;
                    // Up to three tries of 10 s each; one answer with status 0 keeps the
                    // connection for another minute.
                    for (Int32 i = 0; i < 3 && !bAlive; i++)
                    {
                        bAlive = await xfnExchange(afnFrame(0x0207, new byte[] { muChannel, 0x00 }, afnHpai()), 0x0208, 10000) is byte[] aState && aState[7] == 0;
                    }
                }

                mLogger.Warn("Gateway antwortet nicht auf CONNECTIONSTATE_REQUEST");
                vfnSetClosed();
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task xfnReceive()
        {
            try
            {
                while (true)
                {
                    byte[] aFrame;
                    try
                    {
                        aFrame = (await mcUdp.ReceiveAsync(mcStop.Token)).Buffer;
                    }
                    catch (SocketException cException)
                    {
                        // z. B. ICMP "Port nicht erreichbar" auf eine frühere Sendung
                        mLogger.Debug("Empfangsfehler: " + cException.Message);
                        // Socket errors don't end the loop; only cancellation or disposal does.
                        continue;
                    }

                    if (maSessionKey is not null && ufnService(aFrame) == 0x0950)
                    {
                        // If unwrapping gives null, the frame is handled as received.
                        aFrame = CKnxSecure.afnUnwrap(maSessionKey, aFrame) ?? aFrame;
                    }

                    switch (ufnService(aFrame))
                    {
                        case 0x0420:
                            // Every tunnelling request is acked, repeats too, but only the
                            // expected sequence is dispatched; e.g. with muReceiveSequence 5 a
                            // repeated 4 is acked and dropped.
                            await xfnSendFrame(afnFrame(0x0421, new byte[] { 0x04, muChannel, aFrame[8], 0x00 }));
                            if (aFrame[8] == muReceiveSequence)
                            {
                                muReceiveSequence++;
                                // Offset 10 skips the header and the 4-byte connection header,
                                // leaving the cEMI frame.
                                bfnDispatch(aFrame[10..]);
                            }
                            break;
                        case 0x0530:
                            bfnDispatch(aFrame[6..]);
                            break;
                        case 0x0209:
                            await xfnSendFrame(afnFrame(0x020A, new byte[] { muChannel, 0x00 }));
                            mLogger.Info("Gateway hat die Verbindung getrennt");
                            vfnSetClosed();
                            break;
                        default:
                            // Acks and the responses that xfnExchange waits for arrive through
                            // this branch.
                            bfnDispatch(aFrame);
                            break;
                    }
                }
            }
            catch (Exception cException) when (cException is OperationCanceledException || cException is ObjectDisposedException)
            {
                mLogger.Debug("Empfang beendet: " + cException.Message);
            }
        }

        protected override async Task xfnSend(byte[] aCemi)
        {
            if (mbRouting)
            {
                // A copy gets message code 0x29 for sending, so the caller's array can be turned
                // into the local confirmation.
                byte[] aIndication = (byte[])aCemi.Clone();
                aIndication[0] = 0x29;
                await xfnSendFrame(afnFrame(0x0530, aIndication));

                // Routing kennt keine L_Data.con: gesendet gilt als bestätigt
                aCemi[0] = 0x2E;
                bfnDispatch(aCemi);
                return;
            }

            await mcSendLock.WaitAsync();
            try
            {
                // The same sequence is resent once after 1 s without ack; the counter advances
                // only on an ack.
                for (Int32 i = 0; i < 2; i++)
                {
                    byte uSequence = muSendSequence;
                    Task<byte[]?> cAck = xfnExpect(a => a[0] == 0x06 && ufnService(a) == 0x0421 && a[8] == uSequence, 1000);
                    await xfnSendFrame(afnFrame(0x0420, new byte[] { 0x04, muChannel, uSequence, 0x00 }, aCemi));
                    if (await cAck is not null)
                    {
                        muSendSequence++;
                        return;
                    }
                }
            }
            finally
            {
                mcSendLock.Release();
            }

            // Two unacknowledged tries close the medium through vfnSetClosed.
            mLogger.Warn("Gateway bestätigt TUNNELLING_REQUEST nicht");
            vfnSetClosed();
        }

        public override async Task xfnClose()
        {
            // Repeated calls and a close after a lost connection do nothing.
            if (mbClosed)
            {
                return;
            }

            mbClosed = true;
            if (!mbRouting)
            {
                // The disconnect waits at most 1 s, and its answer is ignored.
                await xfnExchange(afnFrame(0x0209, new byte[] { muChannel, 0x00 }, afnHpai()), 0x020A, 1000);
            }
            vfnStop();
        }

        /// <summary>
        /// Used for closes not started by xfnClose; raises vfnClosed at most once.
        /// </summary>
        private void vfnSetClosed()
        {
            if (!mbClosed)
            {
                mbClosed = true;
                vfnStop();
                vfnClosed();
            }
        }

        private void vfnStop()
        {
            mcStop.Cancel();
            mcUdp.Dispose();
        }

        private async Task<byte[]?> xfnExchange(byte[] aFrame, UInt16 uResponse, Int32 iTimeout = 3000)
        {
            // Matches by service type alone, e.g. a 0x0204 answer to a 0x0203 request.
            Task<byte[]?> cResponse = xfnExpect(a => a[0] == 0x06 && ufnService(a) == uResponse, iTimeout);
            await xfnSendFrame(aFrame);
            return await cResponse;
        }

        private async Task xfnSendFrame(byte[] aFrame)
        {
            if (maSessionKey is not null)
            {
                // Interlocked because the receive loop, heartbeat and sends can wrap frames
                // concurrently.
                aFrame = CKnxSecure.afnWrap(maSessionKey, muSessionId, (UInt64)Interlocked.Increment(ref miSecureSequence), new byte[6], aFrame);
            }
            await mcUdp.SendAsync(aFrame, mcGateway);
        }

        // DIBs einer SEARCH_RESPONSE oder DESCRIPTION_RESPONSE: Geräteinfo, Servicefamilien (0x09: Secure), Tunneladressen
        internal static (CIpInterface cInfo, IPAddress cMulticast, List<String> aTunnels) tfnParseDibs(byte[] aFrame, Int32 iOffset)
        {
            CIpInterface cInfo = new CIpInterface();
            IPAddress cMulticast = IPAddress.Any;
            List<String> aTunnels = new();
            List<byte> aFamilies = new();

            // Walks DIBs by their length byte; a length of 0 or the frame end stops the walk.
            for (Int32 i = iOffset; i + 1 < aFrame.Length && aFrame[i] > 0; i += aFrame[i])
            {
                if (aFrame[i + 1] == 0x01)
                {
                    // Device DIB: bytes 4 and 5 are the address, 8 to 13 the serial, 14 to 17 the
                    // multicast address and 24 to 53 the name.
                    cInfo.mzIndividualAddress = new CIndividualAddress((UInt16)(aFrame[i + 4] << 8 | aFrame[i + 5])).ToString();
                    cInfo.mzSerialNumber = Convert.ToHexString(aFrame, i + 8, 6);
                    cMulticast = new IPAddress(aFrame[(i + 14)..(i + 18)]);
                    cInfo.mzName = Encoding.Latin1.GetString(aFrame, i + 24, 30).TrimEnd('\0');
                }
                else if (aFrame[i + 1] == 0x02)
                {
                    // Each family is two bytes, id and version; only the id is kept.
                    for (Int32 j = i + 2; j < i + aFrame[i]; j += 2)
                    {
                        aFamilies.Add(aFrame[j]);
                    }
                }
                else if (aFrame[i + 1] == 0x07)
                {
                    // Entries are four bytes from offset 4, each starting with a big-endian
                    // address.
                    for (Int32 j = i + 4; j + 1 < i + aFrame[i]; j += 4)
                    {
                        aTunnels.Add(new CIndividualAddress((UInt16)(aFrame[j] << 8 | aFrame[j + 1])).ToString());
                    }
                }
            }

            cInfo.mbIsSecure = aFamilies.Contains(0x09);
            // Without the tunnelling family the interface counts as routing.
            cInfo.meProtocolType = aFamilies.Contains(0x04) ? IPROTOCOLTYPE.IPTUNNELING_UDP : IPROTOCOLTYPE.IPROUTING_UDP;
            return (cInfo, cMulticast, aTunnels);
        }

        public static UInt16 ufnService(byte[] aFrame) => (UInt16)(aFrame[2] << 8 | aFrame[3]);

        /// <summary>
        /// For example, service 0x0201 with an 8-byte HPAI gives 06 10 02 01 00 0E, total length
        /// 14.
        /// </summary>
        public static byte[] afnFrame(UInt16 uService, params byte[][] aParts)
        {
            Int32 iLength = 6 + aParts.Sum(a => a.Length);
            return [0x06, 0x10, (byte)(uService >> 8), (byte)uService, (byte)(iLength >> 8), (byte)iLength, .. aParts.SelectMany(a => a)];
        }

        // HPAI für UDP; ohne Endpunkt im NAT-Modus 0.0.0.0:0
        public static byte[] afnHpai(IPEndPoint? cEndpoint = null)
        {
            Int32 iPort = cEndpoint?.Port ?? 0;
            return [0x08, 0x01, .. cEndpoint?.Address.GetAddressBytes() ?? new byte[4], (byte)(iPort >> 8), (byte)iPort];
        }
    }
}
