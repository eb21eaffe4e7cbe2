/*
 * Routes container creation and unpacking to the version-specific codec, and offers byte-order
 * helpers and an address range type. Decompress checks the 0x04 type byte, then uses the second
 * byte as the version. Utils swaps byte order, so values read through BitConverter on a
 * little-endian host come out as big-endian. MemRange keeps inclusive bounds.
 */
using System;

namespace IxveRel
{
    class BrabeBex
    {
        public enum ContainerVersion { V1 };
        public static byte[] Create(ContainerVersion ver, byte[] input, byte[] psi) //Create data and start_data file in memory
        {
            switch (ver)
            {
                case ContainerVersion.V1:
                    return BrabeBexV1.Create(input, psi);
                default:
                    throw new ArgumentException("Unknown container compression version");
            }
        }
        public static byte[] Decompress(byte[] input, out byte[] psi) //Decompress input memory-data to output memory-data and output start_data
        {
            if (input.Length < 2) throw new ArgumentException("Wrong container length");
            if (input[0] != 0x04) throw new FormatException("Wrong container type");
            // Only version byte 0x01 is known; the V1 decoder checks both header bytes again,
            // along with the length fields.
            switch (input[1])
            {
                case 0x01:
                    return BrabeBexV1.Decompress(input, out psi);
                default:
                    throw new FormatException("Unknown container decompression version");
            }
        }
    }

     class Utils
    {
        #region "Endianness"
        public static UInt32 LEtoBE(UInt32 input)
        {
            return ((input & 0xFFU) << 24) | ((input & 0xFF00U) << 8) | ((input & 0xFF0000U) >> 8) | ((input & 0xFF000000U) >> 24);
        }
        public static UInt16 LEtoBE(UInt16 input)
        {
            return (UInt16)(((input & 0xFF) << 8) | ((input & 0xFF00) >> 8));
        }
        /// <summary>
        /// Reverses the array in place and returns the same instance, so the caller's array is
        /// changed too.
        /// </summary>
        public static byte[] LEtoBE(byte[] input)
        {
            for (int i = 0; i < input.Length / 2; i++)
            {
                byte buf = input[i];
                input[i] = input[input.Length - i - 1];
                input[input.Length - i - 1] = buf;
            }
            return input;
        }
        #endregion
        /// <summary>
        /// End is inclusive: Begin 0x10 and End 0x1F give Length 16. Setting Length 0 puts End one
        /// below Begin, which wraps to 0xFFFFFFFF when Begin is 0 under default unchecked
        /// arithmetic.
        /// </summary>
        public class MemRange
        {
            public UInt32 Begin;
            public UInt32 End;

            public UInt32 Length
            {
                get { return End - Begin + 1; }
                set { End = Begin + value - 1; }
            }
        }
    }
}
