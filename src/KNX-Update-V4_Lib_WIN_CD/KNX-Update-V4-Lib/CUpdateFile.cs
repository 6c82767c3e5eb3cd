/*
 * Reads an update file whole into memory. When the file has at least 18 bytes and starts with the
 * signature, manufacturer, order number, flags and version are taken from the header; otherwise
 * they stay 0 or empty. maData keeps the full file, header included.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace NKnxUpdateV4Lib
{
    // "KNXU", Hersteller (2, big endian), Bestellnummer (10, ASCII), Flags (Bit 0: Werksreset), Versionslänge, Version, Image
    public class CUpdateFile
    {
        public byte[] maData { get; }
        public UInt16 muManufacturerId { get; }
        public String mzOrderNumber { get; } = "";
        public String mzFirmwareVersion { get; } = "";
        private readonly byte muFlags;

        public CUpdateFile(String zPath)
        {
            maData = File.ReadAllBytes(zPath);
            if (maData.Length >= 18 && maData.Take(4).SequenceEqual("KNXU"u8.ToArray()))
            {
                muManufacturerId = (UInt16)(maData[4] << 8 | maData[5]);
                // Trailing NUL bytes of the fixed 10-byte field are removed.
                mzOrderNumber = Encoding.ASCII.GetString(maData, 6, 10).TrimEnd('\0');
                muFlags = maData[16];
                // The version length comes from byte 17, cut to what the file holds: a length of 5
                // reads bytes 18 to 22.
                mzFirmwareVersion = Encoding.ASCII.GetString(maData, 18, Math.Min(maData[17], maData.Length - 18));
            }
        }

        // "SynOhr_1144_2.1.0.bin" -> "2.1.0"
        public static String zfnGetFirmwareVersionFromUpdateFileName(String zPath)
        {
            // Returns the text after the last underscore of the name without extension; a name
            // without an underscore is returned whole.
            return Path.GetFileNameWithoutExtension(zPath).Split('_').Last();
        }

        public bool bfnUpdateRequiresFactoryReset()
        {
            return (muFlags & 0x01) != 0;
        }
    }
}
