/*
 * Uses xUnit to check the packing library end to end. It covers containers built by
 * compressSegment and by Create, and round trips through Decompress. It checks that too-short or
 * altered containers are refused, and tests the byte-order and memory-range helpers. It also pins
 * the exact payload bytes the encoder emits for small inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace IxveRel.Tests
{
    public class BrabeBexTests
    {
        /// <summary>
        /// Mixes plain bytes, a one-byte run, a two-byte repeat and a four-byte repeat, so one
        /// round trip goes through several token kinds at once.
        /// </summary>
        private static readonly byte[] Data = Convert.FromHexString("0102AAAAAAAAABCDABCDABCD1122334411223344FF");

        [Fact]
        public void CompressSegmentPacksIntoV1ContainerWithFixedStartBlock()
        {
            byte[] data = (byte[])Data.Clone(), container = null;
            int size = 0;
            new SegmentCompressor().compressSegment(ref data, ref container, ref size);
            Assert.Equal(new byte[] { 0x04, 0x01 }, container[..2]);
            // compressSegment puts this fixed block at bytes 8 to 15. The next test shows that
            // Create stores the caller's eight bytes there instead.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x00, 0x00 }, container[8..16]);
            Assert.Equal(container.Length, size);
            Assert.Equal(Data, BrabeBex.Decompress(container, out _));
        }

        [Fact]
        public void CreateKeepsOwnStartDataAndRefusesUnknownVersion()
        {
            byte[] psi = { 1, 2, 3, 4, 5, 6, 7, 8 };
            byte[] container = BrabeBex.Create(BrabeBex.ContainerVersion.V1, Data, psi);
            Assert.Equal(Data, BrabeBex.Decompress(container, out byte[] back));
            Assert.Equal(psi, back);
            Assert.Throws<ArgumentException>(() => BrabeBex.Create((BrabeBex.ContainerVersion)7, Data, psi));
        }

        [Fact]
        public void DecompressRefusesBrokenContainers()
        {
            byte[] good = BrabeBex.Create(BrabeBex.ContainerVersion.V1, Data, new byte[8]);
            // Clones the good container so that each case below differs from it in exactly one
            // byte.
            byte[] Broken(int index, byte value) { byte[] b = (byte[])good.Clone(); b[index] = value; return b; }
            // Inputs too short to hold a header throw ArgumentException, while full-length
            // containers with wrong bytes throw FormatException instead.
            Assert.Throws<ArgumentException>(() => BrabeBex.Decompress(new byte[] { 0x04 }, out _));
            Assert.Throws<ArgumentException>(() => BrabeBex.Decompress(good[..15], out _));
            Assert.Throws<FormatException>(() => BrabeBex.Decompress(Broken(0, 0x05), out _));
            Assert.Throws<FormatException>(() => BrabeBex.Decompress(Broken(1, 0x02), out _));
            Assert.Throws<FormatException>(() => BrabeBex.Decompress(Broken(7, (byte)(good[7] + 1)), out _));
            Assert.Throws<FormatException>(() => BrabeBex.Decompress(Broken(19, (byte)(good[19] + 1)), out _));
        }

        [Fact]
        public void UtilsSwapsByteOrderAndMeasuresInclusiveRange()
        {
            Assert.Equal(0x44332211U, Utils.LEtoBE(0x11223344U));
            Assert.Equal((UInt16)0x2211, Utils.LEtoBE((UInt16)0x1122));
            byte[] bytes = { 1, 2, 3 };
            // The array overload reverses the bytes in place and returns the same array, not a
            // copy.
            Assert.Same(bytes, Utils.LEtoBE(bytes));
            Assert.Equal(new byte[] { 3, 2, 1 }, bytes);
            var range = new Utils.MemRange { Begin = 0x10, End = 0x1F };
            // End counts as part of the range: 0x1F - 0x10 + 1 = 16. Setting Length to 4 moves End
            // to 0x10 + 3 = 0x13.
            Assert.Equal(16U, range.Length);
            range.Length = 4;
            Assert.Equal(0x13U, range.End);
        }

        public static IEnumerable<object[]> Payloads()
        {
            yield return new object[] { "AAAAAAAA", "44AA" };                   // 1-byte run
            yield return new object[] { "ABCDABCDABCD", "83ABCD" };             // 2-byte unit repeat
            yield return new object[] { "0102030401020304", "C201020304" };     // 4-byte unit repeat
            yield return new object[] { "010203", "03010203" };                 // raw literals
            yield return new object[] { "0102AAAAAA", "02010243AA" };           // literals before a repeat
            byte[] ramp = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray(); // 64 raw bytes: 63 + 1
            // The 64 plain bytes come out as a 0x3F token carrying 63 of them, then a 0x01 token
            // carrying the last one.
            yield return new object[] { Convert.ToHexString(ramp), "3F" + Convert.ToHexString(ramp[..63]) + "013F" };
        }

        [Theory]
        [MemberData(nameof(Payloads))]
        public void EncoderEmitsExpectedTokens(string input, string payload)
        {
            byte[] data = Convert.FromHexString(input);
            byte[] container = BrabeBex.Create(BrabeBex.ContainerVersion.V1, data, new byte[8]);
            // The payload starts at index 20, after the header. Comparing hex strings makes a
            // failure show the token bytes in readable form.
            Assert.Equal(payload, Convert.ToHexString(container[20..]));
            Assert.Equal(data, BrabeBex.Decompress(container, out _));
        }
    }
}
