/*
 * Common base for KNX connections. A subclass supplies xfnSend and xfnClose, sets the own address,
 * and feeds each received cEMI frame to bfnDispatch. Callers register a match predicate with
 * xfnExpect before sending; bfnDispatch hands each frame to the first matching waiter, while a
 * timer ends unmatched waiters with null. xfnRequest builds on this to send an L_Data.req and wait
 * for its confirmation and, if asked, for a response TPDU. The static helpers build and parse
 * L_Data frames, whose field offsets shift by the additional-information length in byte 1.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NKnxUpdateV4Lib
{
    public abstract class CKnxMedium
    {
        /// <summary>
        /// Stays 0 until a subclass sets it; xfnRequest sends it as the source address.
        /// </summary>
        public CIndividualAddress cDeviceAddress { get; protected set; } = new CIndividualAddress(0);

        public String zDeviceAddress
        {
            get => cDeviceAddress.ToString();
        }

        public event EventHandler? mEventClosed;

        /// <summary>
        /// Shared by sending callers and the receive thread, so every access is under a lock on the
        /// list.
        /// </summary>
        private readonly List<(Func<byte[], bool> bfnMatch, TaskCompletionSource<byte[]?> cResult)> maWaiters = new();

        protected abstract Task xfnSend(byte[] aCemi);

        public abstract Task xfnClose();

        protected void vfnClosed()
        {
            mEventClosed?.Invoke(this, EventArgs.Empty);
        }

        // Meldet einen erwarteten Rahmen an, bevor die Anfrage gesendet wird; null nach iTimeout ms
        protected Task<byte[]?> xfnExpect(Func<byte[], bool> bfnMatch, Int32 iTimeout)
        {
            (Func<byte[], bool>, TaskCompletionSource<byte[]?> cResult) cWaiter = (bfnMatch, new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously));
            lock (maWaiters)
            {
                maWaiters.Add(cWaiter);
            }

            // Dispatch and timeout race, and TrySetResult makes the later one a no-op; removing
            // the waiter keeps an expired waiter from taking a frame. A timeout of 0 ends the
            // waiter almost at once.
            _ = Task.Delay(iTimeout).ContinueWith(_ =>
            {
                lock (maWaiters)
                {
                    maWaiters.Remove(cWaiter);
                }
                cWaiter.cResult.TrySetResult(null);
            });
            return cWaiter.cResult.Task;
        }

        protected bool bfnDispatch(byte[] aFrame)
        {
            lock (maWaiters)
            {
                // One frame completes at most one waiter, the earliest registered match, so two
                // equal outstanding requests are answered in order.
                Int32 iIndex = maWaiters.FindIndex(w => w.bfnMatch(aFrame));
                if (iIndex < 0)
                {
                    return false;
                }

                // The completion source was created with RunContinuationsAsynchronously, so the
                // awaiting code does not run on the receive thread inside this lock.
                maWaiters[iIndex].cResult.TrySetResult(aFrame);
                maWaiters.RemoveAt(iIndex);
                return true;
            }
        }

        // L_Data.req an uDestination: "Failed to connect to" ohne positive L_Data.con, sonst die passende Antwort-TPDU oder null
        public async Task<byte[]?> xfnRequest(UInt16 uDestination, byte[] aTpdu, Func<byte[], bool>? bfnAnswer)
        {
            Task<byte[]?> cConfirm = xfnExpect(a => a[0] == 0x2E && ufnDestination(a) == uDestination, 3000);
            // Without bfnAnswer the predicate never matches and the 0 ms timeout discards the
            // waiter.
            Task<byte[]?> cAnswer = xfnExpect(a => a[0] == 0x29 && bfnAnswer is not null && ufnSource(a) == uDestination && bfnAnswer(afnTpdu(a)), bfnAnswer is null ? 0 : 3000);

            await xfnSend(afnLData(0x11, cDeviceAddress.muValue, uDestination, aTpdu));

            byte[]? aConfirm = await cConfirm;
            // The byte after the additional information is control field 1. Bit 0 set marks a
            // failed confirmation, which is treated like a missing one.
            if (aConfirm is null || (aConfirm[2 + aConfirm[1]] & 0x01) != 0)
            {
                throw new Exception("Failed to connect to");
            }

            // Without bfnAnswer the caller gets the whole confirmation frame; otherwise it gets
            // the response TPDU, or null after 3 s.
            return bfnAnswer is null ? aConfirm : await cAnswer is byte[] aAnswer ? afnTpdu(aAnswer) : null;
        }

        public static byte[] afnLData(byte uMessageCode, UInt16 uSource, UInt16 uDestination, byte[] aTpdu)
        {
            byte[] aFrame = new byte[9 + aTpdu.Length];
            aFrame[0] = uMessageCode;
            // Bit 7 of control field 1 is cleared (0x3C) for TPDUs over 16 bytes, whose length
            // value would exceed 15; byte 1, the additional-information length, stays 0.
            aFrame[2] = (byte)(aTpdu.Length > 16 ? 0x3C : 0xBC);
            // Control field 2: individual destination address, hop count 6.
            aFrame[3] = 0x60;
            aFrame[4] = (byte)(uSource >> 8);
            aFrame[5] = (byte)uSource;
            aFrame[6] = (byte)(uDestination >> 8);
            aFrame[7] = (byte)uDestination;
            // The length excludes the TPCI byte: the two-byte TPDU {0x03, 0x80} gives 1.
            aFrame[8] = (byte)(aTpdu.Length - 1);
            aTpdu.CopyTo(aFrame, 9);
            return aFrame;
        }

        /// <summary>
        /// With byte 1 = 0 the source is at bytes 4–5, the destination at bytes 6–7, and the TPDU
        /// starts at byte 9.
        /// </summary>
        public static UInt16 ufnSource(byte[] aCemi) => (UInt16)(aCemi[4 + aCemi[1]] << 8 | aCemi[5 + aCemi[1]]);

        public static UInt16 ufnDestination(byte[] aCemi) => (UInt16)(aCemi[6 + aCemi[1]] << 8 | aCemi[7 + aCemi[1]]);

        public static byte[] afnTpdu(byte[] aCemi) => aCemi[(9 + aCemi[1])..];

        /// <summary>
        /// Builds a ten-bit APCI from the low two bits of byte 0 and all of byte 1: {0x03, 0x80}
        /// gives 0x380.
        /// </summary>
        public static UInt16 ufnApci(byte[] aTpdu) => (UInt16)((aTpdu[0] & 0x03) << 8 | aTpdu[1]);
    }
}
