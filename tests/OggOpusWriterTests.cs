/*
 * The tests check OggOpusWriter's reading of Opus packet headers, its silence padding and its page
 * building. The stream it builds is taken apart with Pages and checked with Crc, both written
 * here. Durations are counted at 48 kHz, so 20 ms is 960 samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VoiceControl;
using Xunit;

namespace AppleTvShell.Tests
{
    public sealed class OggOpusWriterTests
    {
        [Fact]
        public void FrameDurationsFollowTheModeAndTheFrameCountCode()
        {
            // The top five bits of the first byte pick mode and frame length; the low two bits
            // give one frame (0), two frames (1, 2) or a count held in the next byte (3).
            Assert.Equal(480, OggOpusWriter.GetFrameSamples(new byte[] { 0x00 }));           // SILK 10 ms
            Assert.Equal(960, OggOpusWriter.GetFrameSamples(new byte[] { 13 << 3 }));        // hybrid 20 ms
            Assert.Equal(1920, OggOpusWriter.GetFrameSamples(new byte[] { 31 << 3 | 1 }));   // CELT 20 ms, two frames
            // Worked example: 3 frames of 2.5 ms is 7.5 ms, which is 360 samples.
            Assert.Equal(360, OggOpusWriter.GetFrameSamples(new byte[] { 16 << 3 | 3, 3 })); // CELT 2.5 ms, three frames
            Assert.Equal(5760, OggOpusWriter.GetFrameSamples(new byte[] { 3 << 3 | 2 }));    // 120 ms is the most
            // Here 3 frames of 60 ms make 180 ms, above the 120 ms limit, so the packet counts as
            // invalid and gives 0.
            Assert.Equal(0, OggOpusWriter.GetFrameSamples(new byte[] { 3 << 3 | 3, 3 }));    // 180 ms
            // A count byte of 0 is invalid, and an empty packet has no header byte at all; both
            // give 0.
            Assert.Equal(0, OggOpusWriter.GetFrameSamples(new byte[] { 16 << 3 | 3, 0 }));
            Assert.Equal(0, OggOpusWriter.GetFrameSamples(new byte[0]));
        }

        [Fact]
        public void PaddingAddsOneSilenceFramePerStartedTwentyMilliseconds()
        {
            byte[] frame = { 0x08, 1, 2 };
            // A 50 ms lead starts three 20 ms slots and 30 ms after starts two, so 3 + 1 + 2 = 6
            // packets, with the frame itself at index 3.
            IList<byte[]> padded = OggOpusWriter.PadPackets(new[] { frame }, 50, 30);
            Assert.Equal(6, padded.Count);
            Assert.Same(frame, padded[3]);
            Assert.Equal(960, OggOpusWriter.GetFrameSamples(padded[0]));

            IList<byte[]> invalid = new[] { new byte[0] };
            // A list with an invalid packet comes back as the same object, unpadded.
            Assert.Same(invalid, OggOpusWriter.PadPackets(invalid, 50, 30));
        }

        [Fact]
        public void EachValidFrameGetsAPageWithItsLacingAndAChecksumThatRecomputes()
        {
            // First byte 0x08 is a 20 ms frame of 960 samples, and 510 bytes is exactly two full
            // 255-byte lacing segments.
            byte[] frame = new byte[510];
            frame[0] = 0x08;
            List<byte[]> pages = Pages(OggOpusWriter.BuildOggStream(new[] { new byte[0], frame }));
            // Three pages: the empty packet gets none. Byte 5 of the first page is the
            // beginning-of-stream flag 2, and of the last the end-of-stream flag 4.
            Assert.Equal(3, pages.Count);
            Assert.Equal(2, pages[0][5]);
            byte[] last = pages[2];
            Assert.Equal(4, last[5]);
            // Bytes 6 to 13 hold the granule position, 960 after one 20 ms frame, and bytes 18 to
            // 21 the page sequence number.
            Assert.Equal(960L, BitConverter.ToInt64(last, 6));
            Assert.Equal(2u, BitConverter.ToUInt32(last, 18));
            // The lacing is 3 segments of 255, 255 and 0; the closing 0 marks where a packet whose
            // length is a multiple of 255 ends.
            Assert.Equal(new byte[] { 3, 255, 255, 0 }, last.Skip(26).Take(4).ToArray());
            foreach (byte[] page in pages)
            {
                uint stored = BitConverter.ToUInt32(page, 22);
                // The checksum is computed with its own four bytes zeroed, so they are cleared
                // before recomputing it.
                Array.Clear(page, 22, 4);
                Assert.Equal(Crc(page), stored);
            }

            // One invalid frame (180 ms) makes the whole stream null.
            Assert.Null(OggOpusWriter.BuildOggStream(new[] { new byte[0], new byte[] { 3 << 3 | 3, 3 } }));
        }

        private static List<byte[]> Pages(byte[] stream)
        {
            List<byte[]> pages = new List<byte[]>();
            for (int at = 0; at < stream.Length;)
            {
                // Byte 26 is the segment count; the page is the 27-byte header plus the lacing
                // table plus the sum of the lacing values.
                int segments = stream[at + 26];
                int size = 27 + segments;
                for (int i = 0; i < segments; i++)
                {
                    size += stream[at + 27 + i];
                }
                pages.Add(stream.Skip(at).Take(size).ToArray());
                at += size;
            }
            return pages;
        }

        /// <summary>The Ogg page checksum: CRC-32, polynomial 0x04C11DB7, most significant bit first.</summary>
        private static uint Crc(byte[] page)
        {
            // Starts at 0 with no final inversion, as Ogg requires; each byte is folded into the
            // top eight bits and shifted out one bit at a time.
            uint crc = 0;
            foreach (byte value in page)
            {
                crc ^= (uint)value << 24;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x80000000u) != 0 ? (crc << 1) ^ 0x04C11DB7u : crc << 1;
                }
            }
            return crc;
        }
    }
}
