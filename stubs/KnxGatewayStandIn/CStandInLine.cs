// Stand-in für eine KNX Linie mit Geräten (Hardware, die es hier nicht gibt): die Geräte beantworten
// Gerätedeskriptor und Eigenschaften, nehmen Updateblöcke an und installieren sie bei A_Restart.
using NKnxUpdateV4Lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NKnxGatewayStandIn
{
    /// <summary>
    /// Simulates a KNX line of devices loaded from a semicolon-separated file: an L_Data.req gets a
    /// confirmation, which is negative when no device has the destination address, plus the
    /// addressed device's reply as an L_Data.ind. Blocks written to property 201 are joined at
    /// restart, and a matching header sets the firmware version.
    /// </summary>
    public class CStandInDevice
    {
        public UInt16 muAddress { get; set; }
        public UInt16 muManufacturerId { get; set; }
        public String mzOrderNumber { get; set; } = "";
        public byte[] maSerialNumber { get; set; } = new byte[6];
        public String mzFirmwareVersion { get; set; } = "";
        public UInt16 muMaxApduLength { get; set; }

        private readonly SortedDictionary<Int32, byte[]> maBlocks = new();

        public byte[]? afnAnswer(byte[] aTpdu)
        {
            UInt16 uApci = CKnxMedium.ufnApci(aTpdu);
            if ((uApci & 0x3C0) == 0x300)
            {
                // Every device gives any descriptor read the same fixed bytes, whatever descriptor
                // type is asked for, whereas real KNX devices each report their own.
                return new byte[] { 0x03, 0x40, 0x07, 0xB0 };
            }
            if (uApci == 0x380)
            {
                vfnInstall();
                return null;
            }
            if (uApci == 0x3D5)
            {
                byte[]? aValue = afnProperty(aTpdu[3]);
                return [0x03, 0xD6, aTpdu[2], aTpdu[3], (byte)(aValue is null ? aTpdu[4] & 0x0F : aTpdu[4]), aTpdu[5], .. aValue ?? []];
            }
            if (uApci == 0x3D7 && aTpdu[3] == 201)
            {
                maBlocks[(aTpdu[4] & 0x0F) << 8 | aTpdu[5]] = aTpdu[6..];
                return new byte[] { 0x03, 0xD6, aTpdu[2], aTpdu[3], aTpdu[4], aTpdu[5] };
            }
            return null;
        }

        private byte[]? afnProperty(byte uPid) => uPid switch
        {
            11 => maSerialNumber,
            12 => new byte[] { (byte)(muManufacturerId >> 8), (byte)muManufacturerId },
            15 => Encoding.ASCII.GetBytes(mzOrderNumber.PadRight(10, '\0')),
            56 when muMaxApduLength != 0 => new byte[] { (byte)(muMaxApduLength >> 8), (byte)muMaxApduLength },
            200 => Encoding.ASCII.GetBytes(mzFirmwareVersion),
            _ => null
        };

        // Neustart: eine passende Datei wird installiert, die Version steht in ihrem Header
        private void vfnInstall()
        {
            byte[] aFile = maBlocks.Values.SelectMany(b => b).ToArray();
            maBlocks.Clear();
            if (aFile.Length >= 18 && Encoding.ASCII.GetString(aFile, 0, 4) == "KNXU" && (aFile[4] << 8 | aFile[5]) == muManufacturerId && Encoding.ASCII.GetString(aFile, 6, 10).TrimEnd('\0') == mzOrderNumber)
            {
                mzFirmwareVersion = Encoding.ASCII.GetString(aFile, 18, aFile[17]);
            }
        }
    }

    public class CStandInLine
    {
        public List<CStandInDevice> maDevices { get; } = new();

        // Adresse;Hersteller;Bestellnummer;Seriennummer;Version;max. APDU-Länge (0: ohne PID 56)
        public static CStandInLine cfnLoad(String zPath)
        {
            CStandInLine cLine = new CStandInLine();
            foreach (String[] a in File.ReadLines(zPath).Skip(1).Select(l => l.Split(';')))
            {
                cLine.maDevices.Add(new CStandInDevice()
                {
                    muAddress = new CIndividualAddress(a[0]).muValue,
                    muManufacturerId = UInt16.Parse(a[1]),
                    mzOrderNumber = a[2],
                    maSerialNumber = Convert.FromHexString(a[3]),
                    mzFirmwareVersion = a[4],
                    muMaxApduLength = UInt16.Parse(a[5])
                });
            }
            return cLine;
        }

        // L_Data.req: L_Data.con (negativ, wenn kein Gerät die Adresse hat) und die Antwort des Geräts als L_Data.ind
        public List<byte[]> afnHandle(byte[] aRequest, UInt16 uSource)
        {
            if (aRequest[0] != 0x11)
            {
                return new List<byte[]>();
            }

            UInt16 uDestination = CKnxMedium.ufnDestination(aRequest);
            lock (this)
            {
                CStandInDevice? cDevice = maDevices.Find(d => d.muAddress == uDestination);
                byte[] aConfirm = (byte[])aRequest.Clone();
                aConfirm[0] = 0x2E;
                aConfirm[2 + aConfirm[1]] |= (byte)(cDevice is null ? 0x01 : 0x00);

                List<byte[]> aFrames = new() { aConfirm };
                if (cDevice?.afnAnswer(CKnxMedium.afnTpdu(aRequest)) is byte[] aAnswer)
                {
                    aFrames.Add(CKnxMedium.afnLData(0x29, uDestination, uSource, aAnswer));
                }
                return aFrames;
            }
        }
    }
}
