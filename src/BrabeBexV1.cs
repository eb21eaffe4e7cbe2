/*
 * Encodes and decodes the version 1 container. It has a 16-byte header: the 0x04 0x01 tag, a
 * length counting everything after the first 8 bytes, and 8 bytes of start data. After the header
 * come a 4-byte big-endian length and a stream of tokens. Each token byte holds a kind in its top
 * two bits and a count in its low six: either literal bytes, or a 1-, 2- or 4-byte unit repeated.
 * Create greedily picks the densest run at each position, and DecompressRaw expands the tokens
 * back.
 */
using System;
using System.Linq;

namespace IxveRel
{
    class BrabeBexV1
    { 
        /* V1-container holds 8 bytes of start_data (PSI) */
        /* uses long repetition compressing */

        public static byte[] Create(byte[] input, byte[] psi)
        {
            int roff = 0, nraw = 0;
            int orig_length = input.Length;
            // Holds the encoded stream, with the first 4 bytes kept for its length, which is
            // written once encoding ends.
            byte[] output = new byte[orig_length * 2 + 4];
            int ooff = 4;
            while (roff < orig_length)
            {
                byte nrep4 = 0;
                if (orig_length - roff >= 4)
                {
                    UInt32 r = Utils.LEtoBE(BitConverter.ToUInt32(input, roff));
                    // Counts how many following 4-byte words equal the one at roff, stopping at
                    // the end of input or after 62 matches. The increment after the loop adds the
                    // first word, so a run covers 2 to 63 words and 0 means no run.
                    do
                    {
                        int o = roff + (nrep4 + 1) * 4;
                        if (orig_length - o < 4)
                            break;
                        UInt32 t = Utils.LEtoBE(BitConverter.ToUInt32(input, o));
                        if (r != t)
                            break;
                        nrep4++;
                    } while (nrep4 < 0x3E);
                    if (nrep4 > 0)
                        nrep4++;
                }
                byte nrep2 = 0;
                if (orig_length - roff >= 2)
                {
                    UInt16 r = Utils.LEtoBE(BitConverter.ToUInt16(input, roff));
                    do
                    {
                        int o = roff + (nrep2 + 1) * 2;
                        if (orig_length - o < 2)
                            break;
                        UInt16 t = Utils.LEtoBE(BitConverter.ToUInt16(input, o));
                        if (r != t)
                            break;
                        nrep2++;
                    } while (nrep2 < 0x3E);
                    if (nrep2 > 0)
                        nrep2++;
                }
                // Same scan for single bytes; no length check is needed first because the loop
                // condition keeps roff inside the input.
                byte nrep1 = 0;
                byte r1 = input[roff];
                do
                {
                    int o = roff + (nrep1 + 1);
                    if (orig_length - o < 1)
                        break;
                    byte t = input[o];
                    if (r1 != t)
                        break;
                    nrep1++;
                } while (nrep1 < 0x3E);
                if (nrep1 > 0)
                    nrep1++;
                // A single-byte run is used only from three copies on, since two copies would take
                // two output bytes, no fewer than two literals.
                if (nrep4 > 0 || nrep2 > 0 || nrep1 > 2)
                {
                    // Pending literals end where this run starts, so they are flushed first to
                    // keep the output in input order.
                    ooff += CompressWriteRaw(roff - nraw, (byte)nraw, input, output, ooff);
                    // Each score is input bytes covered per output byte: a 4-byte run takes 5
                    // bytes, a 2-byte run 3, a 1-byte run 2. IndexOf returns the first maximum, so
                    // ties go to the wider unit. Example: AA AA AA AA AA gives nrep4 0, nrep2 2,
                    // nrep1 5 and scores 0, 1.33, 2.5, so token 0x45 then AA is written and roff
                    // moves on by 5.
                    float[] repsize = new float[] { nrep4 * 4.0f / 5.0f, nrep2 * 2.0f / 3.0f, nrep1 / 2.0f };
                    switch (Array.IndexOf(repsize, repsize.Max()))
                    {
                        case 0:
                            // Top bits 11 mark a 4-byte run; the count fits the low six bits
                            // because runs stop at 63.
                            output[ooff++] = (byte)(0xC0 | nrep4);
                            Array.Copy(input, roff, output, ooff, 4);
                            ooff += 4;
                            roff += nrep4 * 4;
                            break;
                        case 1:
                            output[ooff++] = (byte)(0x80 | nrep2);
                            Array.Copy(input, roff, output, ooff, 2);
                            ooff += 2;
                            roff += nrep2 * 2;
                            break;
                        case 2:
                            output[ooff++] = (byte)(0x40 | nrep1);
                            output[ooff++] = input[roff];
                            roff += nrep1;
                            break;
                    }
                    // Steps back one so the roff++ at the end of the loop lands on the first byte
                    // after the run.
                    roff--;
                    nraw = 0;
                }
                else
                {
                    nraw++;
                    // A literal block holds at most 63 bytes, the largest count that keeps the top
                    // two bits 00. roff has not advanced yet, so the block starts at roff - nraw +
                    // 1 and includes the current byte.
                    if (nraw >= 0x3F)
                    {
                        ooff += CompressWriteRaw(roff - nraw + 1, (byte)nraw, input, output, ooff);
                        nraw = 0;
                    }
                }
                roff++;
            }
            // roff now equals the input length, so the remaining nraw literals end at the last
            // input byte.
            ooff += CompressWriteRaw(roff - nraw, (byte)nraw, input, output, ooff);

            // Stores the token stream length, without this 4-byte field itself, big-endian at the
            // front.
            Array.Copy(Utils.LEtoBE(BitConverter.GetBytes(((UInt32)ooff) - 4)), 0, output, 0, 4);

            // Header layout: tag 0x04 0x01, then two zero bytes that are read back as the high
            // part of the length. Next comes a big-endian length of ooff + 8 (the total size minus
            // 8), then the first 8 bytes of psi.
            byte[] total_output = new byte[ooff + 16];
            Array.Copy(new byte[] { 0x04, 0x01 }, total_output, 2);
            Array.Copy(Utils.LEtoBE(BitConverter.GetBytes(((UInt32)ooff + 8))), 0, total_output, 4, 4);
            Array.Copy(psi, 0, total_output, 8, 8);
            Array.Copy(output, 0, total_output, 16, ooff);
            return total_output;
        }

        private static int CompressWriteRaw(int roff, byte nraw, byte[] data, byte[] output, int ooff)/*Raw write data*/
        {
            // No count byte is written for an empty block. The return value is the number of
            // output bytes used: the count byte plus the literals.
            if (nraw == 0) return 0;
            output[ooff] = nraw;
            Array.Copy(data, roff, output, ooff + 1, nraw);
            return nraw + 1;
        }

        public static byte[] Decompress(byte[] input, out byte[] psi)
        {            
            if(input.Length<16) throw new ArgumentException("Wrong length argument");
            if (input[0] != 0x04 || input[1] != 0x01) throw new FormatException("Wrong container type");
            ushort len_high = Utils.LEtoBE(BitConverter.ToUInt16(input, 2));
            UInt64 cont_len = Utils.LEtoBE(BitConverter.ToUInt32(input, 4));
            // Bytes 2 and 3 give the upper 16 bits of the length, which must equal the size of
            // everything after the first 8 bytes.
            cont_len += len_high * 0x100000000UL;
            if ((long)cont_len != input.Length - 8) throw new FormatException("Wrong input container length");
            psi = new byte[8];
            Array.Copy(input, 8, psi, 0, 8);
            return DecompressRaw(input, 0x10, input.Length-0x10); // 0x10 (8 for tag and size, 8 for psi) offset from start of input container
        }
        #region "decompressing"
        private static byte[] DecompressRaw(byte[] input, int offset, int length) // without tag and psi
        {
            if (length < 4 || input.Length - offset < length) throw new ArgumentException("Wrong length argument");
            UInt32 len = Utils.LEtoBE(BitConverter.ToUInt32(input, offset));
            length -= 4;
            // The leading 4-byte big-endian length must equal the number of token bytes that
            // follow it.
            if (len != length) throw new FormatException("Wrong length of compressed data");
            offset += 4;
            // Starts at four times the encoded size and grows on demand in the copy loop.
            byte[] buffer = new byte[length * 4];
            int doff = 0;
            int input_end = offset + length;
            byte[] realloc;
            int npos;
            while (offset < input_end)
            {
                byte token = input[offset];
                byte value;
                // The top two bits pick the token kind. For literals, value is the byte count,
                // copied once; for runs, value is the unit size and npos is its repeat count.
                switch ((token >> 6) & 3)
                {
                    case 0:     //RAW
                        value = (byte)(token & 0x3F);
                        npos = 1;
                        break;
                    case 1:     //1 byte long repeat
                        npos = token & 0x3F;
                        value = 1;
                        break;
                    case 2:     //2 byte long repeat
                        npos = token & 0x3F;
                        value = 2;
                        break;
                    case 3:     //4 byte long repeat
                        npos = token & 0x3F;
                        value = 4;
                        break;
                    default:
                        throw new FormatException("Unknown type");
                }
                offset++;
                for (int j = 0; j < npos; j++)
                {
                    int missing = doff + value - buffer.Length;
                    if (missing > 0) 
                    {
                        // Grows by ten times the shortfall plus the bytes this token still has to
                        // write, so long runs do not reallocate at every copy.
                        realloc = new byte[buffer.Length + (missing + (npos - j) * value) * 10];
                        Array.Copy(buffer, 0, realloc, 0, buffer.Length);
                        buffer = realloc;
                    }
                    Array.Copy(input, offset, buffer, doff, value);
                    doff += value;
                }
                // After all copies, skips past the literal payload or the single repeated unit.
                offset += value;
            }
            // Trims the working buffer to the bytes actually produced.
            byte[] output = new byte[doff];
            Array.Copy(buffer, 0, output, 0, doff);
            return output;
        }
        #endregion
    }
}
