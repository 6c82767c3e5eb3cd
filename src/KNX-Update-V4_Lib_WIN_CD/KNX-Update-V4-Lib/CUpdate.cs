/*
 * Firmware update over the bus. The compatibility check compares the device's manufacturer ID and
 * order number with the update file. xfnUpdateDevice writes the whole file in numbered blocks to
 * property 201 of the device, retrying each block and reporting percent and remaining time after
 * each. It then sends a restart through the bus medium and polls the restarted device once a
 * second, up to 30 times, for property 200, whose bytes it returns as the new version.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NKnxUpdateV4Lib
{
    public class CProgress
    {
        public UInt16 muProgress { get; set; }
        public TimeSpan mcEstimatedUpdateTimeRemaining { get; set; }
    }

    public class CUpdate
    {
        private static log4net.ILog mLogger = log4net.LogManager.GetLogger(typeof(CUpdate));

        private const byte uPidUpdateBlock = 201;
        private const byte uPidFirmwareVersion = 200;

        public static Task<bool> bfnUpdateIsCompatibleWithDevice(CDevice? cDevice, CUpdateFile cUpdateFile)
        {
            // A null device is never compatible; the result is an already completed task.
            return Task.FromResult(cDevice is not null && cDevice.muManufacturerId == cUpdateFile.muManufacturerId && cDevice.mzOrderNumber == cUpdateFile.mzOrderNumber);
        }

        // Überträgt die Datei blockweise, startet das Gerät neu und liefert die danach gelesene Firmwareversion
        public async Task<String> xfnUpdateDevice(CBus cBus, CDevice cDevice, String zAddress, CUpdateFile cUpdateFile, UInt16 uApduLength, UInt16 uRetries, IProgress<CProgress> cProgress, CancellationToken cCancellationToken)
        {
            if (uApduLength == 0)
            {
                // 0 means automatic: the device's maximum APDU length, or 15 when the device
                // reports none.
                uApduLength = cDevice.muMaxApduLength != 0 ? cDevice.muMaxApduLength : (UInt16)15;
            }

            // 6 Bytes des A_PropertyValue_Write gehen vom APDU ab, das TPCI-Byte zählt nicht mit
            Int32 iBlockSize = uApduLength - 5;
            // Example: APDU length 15 gives 10-byte blocks, so a 1005-byte file makes 101 blocks,
            // the last holding 5 bytes.
            Int32 iBlocks = (cUpdateFile.maData.Length + iBlockSize - 1) / iBlockSize;
            Stopwatch cWatch = Stopwatch.StartNew();
            mLogger.Info("Update von " + zAddress + ": " + iBlocks + " Blöcke zu " + iBlockSize + " Bytes");

            for (Int32 i = 0; i < iBlocks; i++)
            {
                byte[] aBlock = cUpdateFile.maData[(i * iBlockSize)..Math.Min(cUpdateFile.maData.Length, (i + 1) * iBlockSize)];
                // One attempt plus up to uRetries repeats: with uRetries 3 a block is written at
                // most 4 times, and with 0 the first failure throws.
                for (Int32 iTry = 0; ; iTry++)
                {
                    if (cCancellationToken.IsCancellationRequested)
                    {
                        // Checked before every attempt; the update ends with a plain Exception
                        // whose message is "Cancel", not an OperationCanceledException.
                        throw new Exception("Cancel");
                    }

                    // Block numbers passed to the write start at 1.
                    if (await cDevice.bfnWriteProperty(uPidUpdateBlock, (UInt16)(i + 1), aBlock))
                    {
                        break;
                    }

                    if (iTry >= uRetries)
                    {
                        throw new Exception("Block " + (i + 1) + " wurde nach " + uRetries + " Wiederholungen nicht übernommen");
                    }
                    mLogger.Debug("Block " + (i + 1) + " wird erneut gesendet");
                }

                // Remaining time is the average time per finished block times the blocks left: 10
                // of 100 blocks done after 20 s gives 2 s each and 180 s remaining.
                cProgress.Report(new CProgress()
                {
                    muProgress = (UInt16)((i + 1) * 100 / iBlocks),
                    mcEstimatedUpdateTimeRemaining = cWatch.Elapsed / (i + 1) * (iBlocks - i - 1)
                });
            }

            // A_Restart: das Gerät installiert das Update
            await cBus.mcMedium.xfnRequest(new CIndividualAddress(zAddress).muValue, new byte[] { 0x03, 0x80 }, null);

            // If the restart is not confirmed, xfnRequest has already thrown. Each poll waits 1 s
            // first, and an unreachable device or a null version leads to the next poll. After 30
            // polls the message depends on the file's factory-reset flag.
            for (Int32 i = 0; i < 30; i++)
            {
                await Task.Delay(1000);
                try
                {
                    CDevice cRestarted = await cBus.xfnOpenConnectionless(zAddress, cCancellationToken);
                    if (await cRestarted.xfnReadProperty(uPidFirmwareVersion) is byte[] aVersion)
                    {
                        return Encoding.ASCII.GetString(aVersion);
                    }
                }
                catch (Exception cException)
                {
                    mLogger.Debug(zAddress + " nach Neustart noch nicht erreichbar: " + cException.Message);
                }
            }

            throw new Exception(cUpdateFile.bfnUpdateRequiresFactoryReset() ? "DeviceConnectionAfterFactoryReset" : "Verbindung zum Device nach Update installation fehlgeschlagen. Device manuell prüfen.");
        }
    }
}
