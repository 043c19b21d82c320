/*
 * Byte helpers for the PDU code: joining arrays, packing an 8-bit BitArray into one byte, and
 * dropping a leading byte.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CalsaLia.Device.DeviceUSBCommonAPI
{
    public class ToolSet
    {
        /// <summary>
        /// Concat parameter type byte[][], combine the subarray into one array;
        /// </summary>
        /// <param name="arrays"></param>
        /// <returns></returns>
        public static byte[] Combine(params byte[][] arrays)
        {
            // The result size is the sum of all part lengths, and the parts are copied back to
            // back in order; a null part throws.
            byte[] combined = new byte[arrays.Sum((byte[] bytes) => bytes.Length)];
            int offset = 0;
            for (int i = 0; i < arrays.Length; i++)
            {
                byte[] part = arrays[i];
                Buffer.BlockCopy(part, 0, combined, offset, part.Length);
                offset += part.Length;
            }
            return combined;
        }

        /// <summary>
        /// Requires exactly 8 bits; index 0 becomes the least significant bit, so bits 0 to 4 set
        /// yield 0x1F.
        /// </summary>
        public static byte ConvertToByte(BitArray bits)
        {
            if (bits.Count != 8)
            {
                throw new ArgumentException("bits");
            }
            byte[] bytes = new byte[1];
            bits.CopyTo(bytes, 0);
            return bytes[0];
        }

        public static byte[] TrimStart1Byte(byte[] input)
        {
            // An empty input throws, since the count would be -1.
            return new ArraySegment<byte>(input, 1, input.Length - 1).ToArray<byte>();
        }
    }
}
