/*
 * Decodes one 18-byte inclinometer frame into its fields and converts the two raw acceleration
 * values into tilt angles in degrees. TryParse gates construction on length and then reports
 * whether the header and checksum match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PullingView
{
    /// <summary>
    /// Murata Inclino Frame container class
    /// </summary>
    public class MurataInclinoFrame
    {
        public readonly ushort header;
        public readonly short ACCX;
        public readonly short ACCY;
        // status data
        public readonly byte MUR_OVERFLOWS;
        public readonly byte UART_OVERFLOWS;
        public readonly byte RS_ERRORS;
        public readonly ushort STATUS;
        public readonly ushort frameChecksum;

        public const int FRAME_SIZE = 18;

        public ushort CalculatedChecksum => CRC16.ComputeChecksum(bytes, 2, 14);
        public bool IsValidChecksum => CalculatedChecksum == frameChecksum;
        public bool IsValidHeader => bytes[0] == 0xF0 && bytes[1] == 0x01;

        /// <summary>
        /// Raw values are scaled by 32768 to a sine; 16384 gives asin(0.5), 30 degrees, and -32768
        /// gives -90.
        /// </summary>
        public float Deg_X => (float)RadToDeg(Math.Asin(ACCX / 32768.0));
        public float Deg_Y => (float)RadToDeg(Math.Asin(ACCY / 32768.0));

        private readonly byte[] bytes;

        private static double RadToDeg(double radians) => radians * 180.0 / Math.PI;

        public MurataInclinoFrame(IList<byte> byteList)
        {
            // A byte array is kept by reference, so later changes to it affect the checksum and
            // header checks but not the fields already read.
            bytes = byteList is byte[] array ? array : byteList.ToArray();
            header = BitConverter.ToUInt16(bytes, 0);
            ACCX = BitConverter.ToInt16(bytes, 7);
            ACCY = BitConverter.ToInt16(bytes, 9);
            MUR_OVERFLOWS = bytes[11];
            UART_OVERFLOWS = bytes[12];
            RS_ERRORS = bytes[13];
            STATUS = BitConverter.ToUInt16(bytes, 14);
            frameChecksum = BitConverter.ToUInt16(bytes, 16);
        }

        public static bool TryParse(IList<byte> byteList, out MurataInclinoFrame result)
        {
            if ((byteList?.Count ?? 0) != FRAME_SIZE)
            {
                result = null;
                return false;
            }

            result = new MurataInclinoFrame(byteList);
            // A frame with a bad header or checksum is still returned in result alongside false.
            return result.IsValidChecksum && result.IsValidHeader;
        }
    }
}
