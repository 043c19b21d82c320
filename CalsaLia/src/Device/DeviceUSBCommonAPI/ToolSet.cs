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
            byte[] array = new byte[arrays.Sum((byte[] a) => a.Length)];
            int num = 0;
            byte[][] array2 = arrays;
            for (int i = 0; i < array2.Length; i++)
            {
                byte[] array3 = array2[i];
                Buffer.BlockCopy(array3, 0, array, num, array3.Length);
                num += array3.Length;
            }
            return array;
        }

        public static byte ConvertToByte(BitArray bits)
        {
            if (bits.Count != 8)
            {
                throw new ArgumentException("bits");
            }
            byte[] array = new byte[1];
            bits.CopyTo(array, 0);
            return array[0];
        }

        public static byte[] TrimStart1Byte(byte[] input)
        {
            return new ArraySegment<byte>(input, 1, input.Length - 1).ToArray<byte>();
        }
    }
}
