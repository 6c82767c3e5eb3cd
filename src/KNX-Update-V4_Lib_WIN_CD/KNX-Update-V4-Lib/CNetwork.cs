/*
 * Probes an inclusive range of individual addresses one at a time by reading each device
 * descriptor over the bus. Each address that answers is yielded as soon as it is found, and
 * progress is reported after every probe.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace NKnxUpdateV4Lib
{
    public class CNetwork
    {
        private readonly CBus mcBus;

        public CNetwork(CBus cBus)
        {
            mcBus = cBus;
        }

        // Liefert jede Adresse des Bereichs, die den Gerätedeskriptor beantwortet; Fortschritt in Prozent
        public async IAsyncEnumerable<String> xfnScanIndividualAddressRange(String zStart, String zEnd, IProgress<Int32> cProgress, [EnumeratorCancellation] CancellationToken cCancellationToken)
        {
            Int32 iStart = new CIndividualAddress(zStart).muValue;
            Int32 iEnd = new CIndividualAddress(zEnd).muValue;

            for (Int32 i = iStart; i <= iEnd; i++)
            {
                // Checked before each probe, so cancelling stops between addresses, not during
                // one.
                if (cCancellationToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }

                bool bFound;
                try
                {
                    bFound = await mcBus.xfnReadDeviceDescriptor((UInt16)i) is not null;
                }
                catch (Exception cException) when (cException.Message == "Failed to connect to")
                {
                    bFound = false;
                }

                // Example: the range 0x1100 to 0x1109 holds 10 addresses, so 30 is reported after
                // the third probe.
                cProgress.Report((i - iStart + 1) * 100 / (iEnd - iStart + 1));
                if (bFound)
                {
                    yield return new CIndividualAddress((UInt16)i).ToString();
                }
            }
        }
    }
}
