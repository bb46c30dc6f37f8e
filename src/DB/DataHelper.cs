/*
 * Converts between lists of 1-based field indices and a compact byte mask. Index n sets bit
 * (n-1)%8 of byte (n-1)/8 in a 16-byte buffer. The mask keeps only up to its last non-zero byte.
 * CreateFieldIndices reverses this mapping, so indices round-trip through the mask.
 */
#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace Calvirio.Api.DB
{
    public class DataHelper
    {
        public static byte[] CreateFieldBitmask(List<int> fieldIndices)
        {
            const int GUID_SIZE_IN_BYTES = 16;

            // GUID
            byte[] bitmaskGuid = new byte[GUID_SIZE_IN_BYTES];

            List<byte> resultEachByte = new List<byte>();

            if (null != fieldIndices && fieldIndices.Count > 0)
            {
                foreach (int index in fieldIndices)
                {
                    // For index 10: byte (10-1)/8 = 1, bit (10-1)%8 = 1, so 0x02 is OR-ed into
                    // byte 1.
                    bitmaskGuid[(index - 1) / 8] |=
                         (byte)Math.Pow(2.0, ((index - 1) % 8));
                }
                bool isSignificantByteFound = false;
                // Scanning downward from the last byte skips trailing zero bytes. Bytes are
                // collected in reverse order, so the list is reversed afterwards.
                for (int j = GUID_SIZE_IN_BYTES - 1; j >= 0; j--)
                {
                    if (isSignificantByteFound || bitmaskGuid[j] != 0)
                    {
                        isSignificantByteFound = true;
                        resultEachByte.Add(bitmaskGuid[j]);
                    }
                }
            }

            if (resultEachByte.Count == 0)
            {
                // A null or empty input gives a single zero byte, never an empty array.
                resultEachByte.Add(0x00);
            }
            else
            {
                resultEachByte.Reverse();
            }
            return resultEachByte.ToArray();
        }
        public static List<int> CreateFieldIndices(byte[] bitmask)
        {

            List<int> indices = new List<int>();
            if (null != bitmask && bitmask.Length>0)
            {
                for (int i = 0; i < bitmask.Length; i++)
                {
                    for (int j = 0; j < 8; j++)
                    {
                        if (IsBitSet(bitmask[i], j))
                        {
                            // Bit j of byte i maps back to index i*8+j+1, so the mask [0x01, 0x02]
                            // yields indices 1 and 10.
                            indices.Add((i * 8) + j + 1);
                        }
                    }
                }
            }

            return indices;
        }
        public static bool IsBitSet(byte b, int pos)
        {
            return (b & (1 << pos)) != 0;
        }
        public DataHelper()
        {

        }
    }
}
