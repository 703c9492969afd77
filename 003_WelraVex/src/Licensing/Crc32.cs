/*
 * Computes the standard reflected CRC-32 checksum (polynomial 0xEDB88320) of a byte array, using a
 * 256-entry lookup table built once when the type initializes.
 */
using System;

namespace WelraVex.Licensing
{
    internal static class Crc32
    {
        private const uint Polynomial = 0xEDB88320;
        private static readonly uint[] Table = BuildTable();

        public static uint Compute(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            // Starting at all ones and inverting at the end is the standard form; an empty array
            // gives 0xFFFFFFFF ^ 0xFFFFFFFF = 0.
            uint crc = 0xFFFFFFFF;

            for (var i = 0; i < bytes.Length; i++)
            {
                // The low byte of the running CRC XORed with the input byte selects the table
                // entry, which handles eight bits in one step.
                var index = (byte)(crc ^ bytes[i]);
                crc = (crc >> 8) ^ Table[index];
            }

            return crc ^ 0xFFFFFFFF;
        }

        private static uint[] BuildTable()
        {
            var table = new uint[256];

            for (uint i = 0; i < 256; i++)
            {
                var crc = i;

                // Each entry is its index run through eight single-bit shift-and-XOR steps.
                for (var j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0)
                    {
                        crc = (crc >> 1) ^ Polynomial;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }

                table[i] = crc;
            }

            return table;
        }
    }
}
