/*
 * Converts individual addresses between dotted form and a 16-bit value split into 4, 4 and 8 bits,
 * e.g. "1.2.3" gives 0x1203.
 */
using System;

namespace NKnxUpdateV4Lib
{
    public class CIndividualAddress
    {
        public UInt16 muValue { get; }

        public CIndividualAddress(UInt16 uValue)
        {
            muValue = uValue;
        }

        public CIndividualAddress(String zAddress)
        {
            String[] aParts = zAddress.Split('.');
            muValue = (UInt16)((Byte.Parse(aParts[0]) << 12) | (Byte.Parse(aParts[1]) << 8) | Byte.Parse(aParts[2]));
        }

        public String[] zToArray()
        {
            // Reverse split, e.g. 0x1203 gives 1, 2 and 3.
            return new String[] { (muValue >> 12).ToString(), ((muValue >> 8) & 0x0F).ToString(), (muValue & 0xFF).ToString() };
        }

        public override String ToString()
        {
            return String.Join(".", zToArray());
        }
    }
}
