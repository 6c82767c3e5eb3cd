// Stand-in für eine KNX USB Schnittstelle (Hardware, die es hier nicht gibt): ein HidSharp HidDevice, dessen
// HidStream KNX USB (HID-Reports, Transfer-Protokoll, cEMI) mit der Linie des Stand-ins spricht.
using HidSharp;
using NKnxUpdateV4Lib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace NKnxGatewayStandIn
{
    public class CStandInHidDevice : HidDevice
    {
        private readonly CStandInLine mcLine;
        private readonly UInt16 muAddress;

        public CStandInHidDevice(CStandInLine cLine, String zAddress)
        {
            mcLine = cLine;
            muAddress = new CIndividualAddress(zAddress).muValue;
        }

        public override String DevicePath => "standin:knx-usb";
        public override Int32 VendorID => 0x0E77;
        public override Int32 ProductID => 0x0104;
        public override Int32 ReleaseNumberBcd => 0x0100;
        public override Int32 GetMaxInputReportLength() => 64;
        public override Int32 GetMaxOutputReportLength() => 64;
        public override Int32 GetMaxFeatureReportLength() => 0;
        public override String GetFileSystemName() => DevicePath;
        public override String GetFriendlyName() => "KNX USB Stand-in";

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration cConfiguration)
        {
            return new CStandInHidStream(this, mcLine, muAddress);
        }
    }

    public class CStandInHidStream : HidStream
    {
        private readonly CStandInLine mcLine;
        private readonly UInt16 muAddress;
        private readonly BlockingCollection<byte[]> maReports = new();
        private readonly List<byte> maBuffer = new();

        public CStandInHidStream(HidDevice cDevice, CStandInLine cLine, UInt16 uAddress) : base(cDevice)
        {
            mcLine = cLine;
            muAddress = uAddress;
        }

        public override Int32 ReadTimeout { get; set; }
        public override Int32 WriteTimeout { get; set; }

        public override void GetFeature(byte[] aBuffer, Int32 iOffset, Int32 iCount) => throw new NotSupportedException();
        public override void SetFeature(byte[] aBuffer, Int32 iOffset, Int32 iCount) => throw new NotSupportedException();

        public override Int32 Read(byte[] aBuffer, Int32 iOffset, Int32 iCount)
        {
            // ReadTimeout is stored but unused, and iCount is ignored: Take blocks until a report
            // is queued, whereas HidSharp's HidStream.Read throws TimeoutException when
            // ReadTimeout passes.
            byte[] aReport = maReports.Take();
            Array.Copy(aReport, 0, aBuffer, iOffset, aReport.Length);
            return aReport.Length;
        }

        // cEMI L_Data.req geht an die Linie, M_PropRead.req (PID 57/58) beantwortet die eigene Adresse
        public override void Write(byte[] aBuffer, Int32 iOffset, Int32 iCount)
        {
            if (CKnxMediaWiredUsb.afnCollect(maBuffer, aBuffer[iOffset..(iOffset + iCount)]) is not byte[] aFrame || aFrame[4] != CKnxMediaWiredUsb.uProtocolKnxTunnel)
            {
                return;
            }

            byte[] aCemi = aFrame[8..];
            List<byte[]> aAnswers = aCemi[0] == 0xFC ? [[0xFB, .. aCemi[1..7], (byte)(aCemi[4] == 57 ? muAddress >> 8 : muAddress)]] : mcLine.afnHandle(aCemi, muAddress);
            foreach (byte[] aAnswer in aAnswers)
            {
                foreach (byte[] aReport in CKnxMediaWiredUsb.afnReports(CKnxMediaWiredUsb.uProtocolKnxTunnel, CKnxMediaWiredUsb.uEmiCemi, aAnswer))
                {
                    maReports.Add(aReport);
                }
            }
        }

        protected override void Dispose(bool bDisposing)
        {
            maReports.CompleteAdding();
            base.Dispose(bDisposing);
        }
    }
}
