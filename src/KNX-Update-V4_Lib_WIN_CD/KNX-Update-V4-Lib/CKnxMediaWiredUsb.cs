/*
 * Carries cEMI frames over a KNX USB HID interface. xfnOpen is the only way to create the medium.
 * The constructor starts a background thread that reads reports; xfnOpen then optionally sends a
 * reset message, switches the interface's active EMI to cEMI with a feature-service frame, and
 * reads PIDs 57 and 58 to build the own individual address. Sending goes through vfnWrite, which
 * uses afnReports to split one transfer frame into reports while holding a lock on the stream. The
 * receive thread joins reports with afnCollect and passes the cEMI part of each complete tunnel
 * frame to the base class's bfnDispatch, where waiters registered with xfnExpect pick it up.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NKnxUpdateV4Lib
{
    // KNX USB (HID): 64-Byte-Reports mit Report-ID 1, Paketinfo und Länge; im ersten Paket der Transfer-Protokoll-Header, dann cEMI
    public class CKnxMediaWiredUsb : CKnxMedium
    {
        private static log4net.ILog mLogger = log4net.LogManager.GetLogger(typeof(CKnxMediaWiredUsb));

        /// <summary>
        /// Protocol identifiers go into byte 4 of the transfer header; vfnReceive dispatches only
        /// frames with uProtocolKnxTunnel, so feature-service answers are dropped.
        /// </summary>
        public const byte uProtocolKnxTunnel = 0x01;
        public const byte uProtocolFeatureService = 0x0F;
        public const byte uEmiCemi = 0x03;

        private readonly HidStream mcStream;
        private bool mbClosed;

        private CKnxMediaWiredUsb(HidStream cStream)
        {
            mcStream = cStream;
            // Read must block without a limit, because any exception from Read ends the receive
            // loop and reports the medium as closed, so a read timeout would close an idle
            // connection.
            mcStream.ReadTimeout = Timeout.Infinite;
            // Runs from construction on, before xfnOpen sends anything, so no answer can arrive
            // unread; as a background thread a blocked Read does not keep the process alive.
            new Thread(vfnReceive) { IsBackground = true }.Start();
        }

        public static async Task<CKnxMediaWiredUsb> xfnOpen(HidStream cStream, bool bResetInterface)
        {
            CKnxMediaWiredUsb cMedium = new CKnxMediaWiredUsb(cStream);
            if (bResetInterface)
            {
                // Sent through the tunnel protocol as a one-byte cEMI message; nothing waits for
                // an answer to it.
                await cMedium.xfnSend(new byte[] { 0xF1 });
            }

            // Device Feature Set: aktives EMI (Feature 0x05) auf cEMI
            cMedium.vfnWrite(uProtocolFeatureService, 0x03, new byte[] { 0x05, uEmiCemi });

            // Eigene Adresse: M_PropRead Geräteobjekt PID 57 (Bereich/Linie) und 58 (Gerät)
            byte[] aSubnet = await cMedium.xfnReadProperty(57);
            byte[] aDevice = await cMedium.xfnReadProperty(58);
            // Only the last byte of each answer counts, the subnet as high byte and the device as
            // low byte: answers ending in 0x11 and 0xFA give 0x11FA. A missing answer has already
            // thrown in xfnReadProperty, so opening fails.
            cMedium.cDeviceAddress = new CIndividualAddress((UInt16)(aSubnet[^1] << 8 | aDevice[^1]));

            mLogger.Info("USB Schnittstelle mit Adresse " + cMedium.zDeviceAddress + " geöffnet");
            return cMedium;
        }

        private async Task<byte[]> xfnReadProperty(byte uPid)
        {
            // Accepts an answer with message code 0xFB, at least 8 bytes and the requested PID at
            // byte 4, the same position as in the request below, which asks for one element from
            // index 1 of instance 1.
            Task<byte[]?> cAnswer = xfnExpect(a => a[0] == 0xFB && a.Length > 7 && a[4] == uPid, 3000);
            await xfnSend(new byte[] { 0xFC, 0x00, 0x00, 0x01, uPid, 0x10, 0x01 });
            // After 3000 ms without an answer the waiter yields null, and this throws "Failed to
            // connect to", the message that CNetwork tests for.
            return await cAnswer ?? throw new Exception("Failed to connect to");
        }

        protected override Task xfnSend(byte[] aCemi)
        {
            vfnWrite(uProtocolKnxTunnel, uEmiCemi, aCemi);
            // The reports are written synchronously before this returns, so the task is already
            // complete.
            return Task.CompletedTask;
        }

        private void vfnWrite(byte uProtocol, byte uEmi, byte[] aBody)
        {
            // Keeps the reports of one frame consecutive when several threads send at once, since
            // the receiver rebuilds frames from consecutive reports.
            lock (mcStream)
            {
                foreach (byte[] aReport in afnReports(uProtocol, uEmi, aBody))
                {
                    mcStream.Write(aReport);
                }
            }
        }

        private void vfnReceive()
        {
            List<byte> aBuffer = new();
            try
            {
                while (true)
                {
                    // afnCollect returns null until the end report of a frame; byte 4 of the
                    // 8-byte transfer header is the protocol, and everything after the header is
                    // the cEMI frame.
                    if (afnCollect(aBuffer, mcStream.Read()) is byte[] aFrame && aFrame[4] == uProtocolKnxTunnel)
                    {
                        bfnDispatch(aFrame[8..]);
                    }
                }
            }
            catch (Exception cException)
            {
                mLogger.Debug("USB Empfang beendet: " + cException.Message);
                // mbClosed keeps the event from firing after xfnClose, which sets it before
                // disposing the stream.
                if (!mbClosed)
                {
                    mbClosed = true;
                    vfnClosed();
                }
            }
        }

        public override Task xfnClose()
        {
            mbClosed = true;
            mcStream.Dispose();
            return Task.CompletedTask;
        }

        // Teilt Header und Body auf Reports zu je 61 Datenbytes; Pakettyp: Bit 0 Start, Bit 1 Ende, Bit 2 Teil
        public static IEnumerable<byte[]> afnReports(byte uProtocol, byte uEmi, byte[] aBody)
        {
            // The 8-byte transfer header (two fixed bytes, body length big endian, protocol, EMI,
            // two zero bytes) is split together with the body.
            byte[] aData = [0x00, 0x08, (byte)(aBody.Length >> 8), (byte)aBody.Length, uProtocol, uEmi, 0x00, 0x00, .. aBody];
            for (Int32 iOffset = 0, iSequence = 1; iOffset < aData.Length; iOffset += 61, iSequence++)
            {
                Int32 iCount = Math.Min(61, aData.Length - iOffset);
                bool bStart = iOffset == 0;
                bool bEnd = iOffset + iCount == aData.Length;
                byte[] aReport = new byte[64];
                aReport[0] = 0x01;
                // Example: a 10-byte body makes 18 bytes in one report of type start|end, byte
                // 0x13. A 70-byte body makes 78 bytes: 61 in the first report with 0x15 (sequence
                // 1, start, part) and 17 in the second with 0x26 (sequence 2, end, part).
                aReport[1] = (byte)(iSequence << 4 | (bStart ? 1 : 0) | (bEnd ? 2 : 0) | (bStart && bEnd ? 0 : 4));
                aReport[2] = (byte)iCount;
                Array.Copy(aData, iOffset, aReport, 3, iCount);
                yield return aReport;
            }
        }

        // Sammelt Reports; liefert den ganzen Transferrahmen (Header und Body) mit dem Endpaket
        public static byte[]? afnCollect(List<byte> aBuffer, byte[] aReport)
        {
            if ((aReport[1] & 0x01) != 0)
            {
                // A start report discards whatever an unfinished earlier frame left in the buffer.
                aBuffer.Clear();
            }

            // Only the data bytes counted in byte 2 are appended, so the zero padding of each
            // report is skipped.
            aBuffer.AddRange(aReport[3..(3 + aReport[2])]);
            // The buffer is not cleared on return; the next start report clears it. An end report
            // with fewer than 8 collected bytes yields null.
            return (aReport[1] & 0x02) != 0 && aBuffer.Count >= 8 ? aBuffer.ToArray() : null;
        }
    }
}
