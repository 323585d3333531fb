/*
 * Defines the protocol exception type and a table-driven CRC-32 helper that frames payloads. The
 * constructor fills two lookup tables, one for the left-shifting form and one for the reflected
 * form. calc, onebyte and wrapper read the reflected table, and wrapper adds a length prefix and a
 * checksum around the payload.
 */
using System;
using System.IO.Ports;

namespace zConfig
{
    public class exceptProtocol : ApplicationException
    {
        public exceptProtocol(string message) : base(message ?? "") { }

        public exceptProtocol(string message, Exception innerException) : base(message, innerException) { }
    }
    public class Crc
    {
        uint[] crc32_table = new uint[256]; // 1Kb constant
        uint[] crc32r_table = new uint[256]; // 1Kb constant

        public Crc()
        {
            this.init();
        }

        void init()
        {
            uint i, j;
            for (j = 0; j < 256; j++)
            {
                uint crc, crcr;
                crcr = j;  // reverse algo
                crc = j << 24; 
                for (i = 8; i > 0; i--)
                {
                    crc = ((crc & 0x80000000) != 0) ? (crc << 1) ^ 0x4c11db7 : (crc << 1);
                    crcr = ((crcr & 0x01) != 0) ? (crcr >> 1) ^ 0xedb88320 : (crcr >> 1);
                }
                crc32_table[j] = crc;
                crc32r_table[j] = crcr;
            }
        }




        public uint calc(uint init_crc, byte[] buf, int len)
        {
            // The register is inverted on entry and on exit, so an init_crc of 0 starts the
            // register at all ones.
            uint crc = (~init_crc);
            for (int i = 0; i < len; i++)
            {
                crc = (crc >> 8) ^ crc32r_table[(crc ^ buf[i]) & 0xff];
            }
            return ~crc;
        }

        public uint onebyte(byte ch, uint result)
        {
            // One reflected step with no inversion, for callers that keep the raw register
            // themselves.
            result = (result >> 8) ^ crc32r_table[((result) & 0xff) ^ ch];
            return result;
        }
        public byte[] wrapper(byte[] bufIn)
        {
            int i;
            int index = bufIn.Length;
            // The length counts the payload and the four checksum bytes but not the two length
            // bytes. For a 3-byte payload it is 7, and the 9-byte frame holds 7 and 0, then the
            // payload, then the checksum low byte first.
            ushort lenFrame = (ushort)(index + 4);
            var bufOut = new byte[lenFrame + 2];
            bufOut[0] = (byte)(lenFrame & 0xff);
            bufOut[1] = (byte)((lenFrame >> 8) & 0xff);
            uint crcTmp = calc(0, bufIn, bufIn.Length);
            // Undoes calc's final inversion, so the raw register is stored.
            crcTmp = ~crcTmp;
            index = bufIn.Length + 2;
            bufOut[index++] = (byte)(crcTmp & 0xff);
            bufOut[index++] = (byte)((crcTmp >> 0x08) & 0xff);
            bufOut[index++] = (byte)((crcTmp >> 0x10) & 0xff);
            bufOut[index++] = (byte)((crcTmp >> 0x18) & 0xff);
            i = 0;
            index = 2;
            while (i < bufIn.Length)
            {
                bufOut[index] = bufIn[i];
                i++;
                index++;
            }
            return bufOut;
        }
    }



    class MyDebug
    {

    }
}
