/*
 * Round-trips field index lists through DataHelper. CreateFieldBitmask packs indices into bytes,
 * and CreateFieldIndices reads them back in ascending order. The tests cover mixed order, null and
 * empty input, all-zero bytes and the highest index that fits.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Calvirio.Api.DB;
using Xunit;

#endregion

namespace Calvirio.Api.Tests
{
    /// <summary>
    /// The field bitmask, both ways.
    /// </summary>
    public class DataHelperTests
    {
        [Fact]
        public void FieldIndicesTurnIntoTheShortestBitmaskAndBack()
        {
            byte[] bitmask = DataHelper.CreateFieldBitmask(new List<int> { 10, 1, 3 });

            // The expected bytes show that indices are 1-based, with index n at bit (n-1)%8 of
            // byte (n-1)/8. Indices 1 and 3 set bits 0 and 2 of byte 0, giving 0x05. Index 10 sets
            // bit 1 of byte 1, giving 0x02. Only as many bytes as the highest index needs are
            // produced.
            Assert.Equal(new byte[] { 0x05, 0x02 }, bitmask);
            Assert.Equal(new List<int> { 1, 3, 10 }, DataHelper.CreateFieldIndices(bitmask));
        }

        [Fact]
        public void NoIndicesGiveOneZeroByteAndNoBytesGiveNoIndices()
        {
            Assert.Equal(new byte[] { 0x00 }, DataHelper.CreateFieldBitmask(null));
            Assert.Equal(new byte[] { 0x00 }, DataHelper.CreateFieldBitmask(new List<int>()));
            Assert.Empty(DataHelper.CreateFieldIndices(null));
            Assert.Empty(DataHelper.CreateFieldIndices(new byte[0]));
            Assert.Empty(DataHelper.CreateFieldIndices(new byte[] { 0x00, 0x00 }));
        }

        [Fact]
        public void IndexOneHundredTwentyEightFitsAndHigherOnesThrow()
        {
            byte[] bitmask = DataHelper.CreateFieldBitmask(new List<int> { 128 });

            // Index 128 lands on bit 7 of byte 15, so 16 bytes are the most allowed. Index 129
            // would need byte 16 and throws.
            Assert.Equal(16, bitmask.Length);
            Assert.Equal(0x80, bitmask[15]);
            Assert.Equal(new List<int> { 128 }, DataHelper.CreateFieldIndices(bitmask));
            Assert.Throws<IndexOutOfRangeException>(() => DataHelper.CreateFieldBitmask(new List<int> { 129 }));
        }
    }
}
