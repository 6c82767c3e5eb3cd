/*
 * Represents one device at an individual address: it reads identity values with property reads on
 * the device object and fetches product name and update file over HTTP. Each request is built by
 * hand, sent through the bus medium and matched by a filter on the answer; the address is kept as
 * three strings and converted back for every request.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace NKnxUpdateV4Lib
{
    public class CDevice
    {
        private static log4net.ILog mLogger = log4net.LogManager.GetLogger(typeof(CDevice));

        private readonly CBus? mcBus;

        public String[] maPhysicalAddress { get; set; }
        public UInt16 muManufacturerId { get; private set; }
        public String mzOrderNumber { get; private set; } = "";
        public String mzSerialNumber { get; private set; } = "";
        public String mzFirmwareVersion { get; private set; } = "";
        public UInt16 muMaxApduLength { get; private set; }
        public String? mzProductName { get; private set; }
        public String? mzUpdateFilePath { get; private set; }

        public CDevice(CBus? cBus, String zAddress)
        {
            mcBus = cBus;
            // For example, "1.1.5" is stored as "1", "1" and "5".
            maPhysicalAddress = new CIndividualAddress(zAddress).zToArray();
        }

        private UInt16 muAddress
        {
            get => new CIndividualAddress(String.Join(".", maPhysicalAddress)).muValue;
        }

        // Geräteobjekt: PID 11 Seriennummer, 12 Hersteller, 15 Bestellnummer, 56 max. APDU-Länge, 200 Firmwareversion
        public async Task xfnReadDeviceInfo()
        {
            // Missing properties fall back to manufacturer 0 and empty strings.
            byte[] aManufacturer = await xfnReadProperty(12) ?? new byte[2];
            muManufacturerId = (UInt16)(aManufacturer[0] << 8 | aManufacturer[1]);
            mzSerialNumber = Convert.ToHexString(await xfnReadProperty(11) ?? []);
            mzOrderNumber = Encoding.ASCII.GetString(await xfnReadProperty(15) ?? []).TrimEnd('\0', ' ');
            byte[]? aMaxApduLength = await xfnReadProperty(56);
            // Big-endian, e.g. 0x00 0xFE gives 254; a missing property gives 0.
            muMaxApduLength = aMaxApduLength is null ? (UInt16)0 : (UInt16)(aMaxApduLength[0] << 8 | aMaxApduLength[1]);
            mzFirmwareVersion = Encoding.ASCII.GetString(await xfnReadProperty(200) ?? []);

            mLogger.Info(String.Join(".", maPhysicalAddress) + ": Hersteller " + muManufacturerId + ", Bestellnummer " + mzOrderNumber + ", Firmware " + mzFirmwareVersion);
        }

        // A_PropertyValue_Read auf dem Geräteobjekt; null, wenn das Gerät die Eigenschaft nicht hat
        public async Task<byte[]?> xfnReadProperty(byte uPid)
        {
            // Asks for one element from start index 1; only a property response for the same PID
            // is accepted.
            byte[]? aAnswer = await mcBus!.mcMedium.xfnRequest(muAddress, new byte[] { 0x03, 0xD5, 0x00, uPid, 0x10, 0x01 }, a => CKnxMedium.ufnApci(a) == 0x3D6 && a[3] == uPid);
            // A count of 0 in the upper nibble of byte 4 means the read was refused; otherwise the
            // data follows the six leading bytes of the answer.
            return aAnswer is null || aAnswer[4] >> 4 == 0 ? null : aAnswer[6..];
        }

        // A_PropertyValue_Write auf dem Geräteobjekt; true, wenn das Gerät den Wert übernommen hat
        public async Task<bool> bfnWriteProperty(byte uPid, UInt16 uStartIndex, byte[] aData)
        {
            // Byte 4 holds count 1 and the high bits of the start index, e.g. index 0x123 gives
            // 0x11 0x23; the answer must echo PID and index.
            byte[]? aAnswer = await mcBus!.mcMedium.xfnRequest(muAddress, [0x03, 0xD7, 0x00, uPid, (byte)(0x10 | uStartIndex >> 8), (byte)uStartIndex, .. aData], a => CKnxMedium.ufnApci(a) == 0x3D6 && a[3] == uPid && ((a[4] & 0x0F) << 8 | a[5]) == uStartIndex);
            // Success means the answer reports count 1.
            return aAnswer is not null && aAnswer[4] >> 4 == 1;
        }

        // Produktname und Updatedatei vom Herstellerserver; die Datei wird lokal gespeichert
        public void vfnReadProductInfo(String zServer)
        {
            using HttpClient cClient = new HttpClient() { BaseAddress = new Uri(zServer), Timeout = TimeSpan.FromSeconds(30) };
            // Blocks until the server answers; the path is products/ followed by manufacturer id
            // and order number.
            HttpResponseMessage cResponse = cClient.GetAsync("products/" + muManufacturerId + "/" + mzOrderNumber).GetAwaiter().GetResult();
            if (!cResponse.IsSuccessStatusCode)
            {
                mLogger.Info("Keine Produktinfo für " + muManufacturerId + "/" + mzOrderNumber + ": " + cResponse.StatusCode);
                return;
            }

            // Line one is the product name and line two the update file, of which only the file
            // name part is kept.
            String[] aLines = cResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult().Split('\n');
            String zFileName = Path.GetFileName(aLines[1].Trim());
            String zPath = Path.Combine(Path.GetTempPath(), "KNX-Update-V4", zFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(zPath)!);
            File.WriteAllBytes(zPath, cClient.GetByteArrayAsync("files/" + zFileName).GetAwaiter().GetResult());

            // Name and path change only after the file has been written, so a failed download
            // leaves both as they were.
            mzProductName = aLines[0].Trim();
            mzUpdateFilePath = zPath;
        }
    }
}
