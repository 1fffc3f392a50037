/*
 * Packs raw Opus packets into an in-memory Ogg stream. GetFrameSamples reads each packet's first
 * byte to find its length in 48 kHz samples. BuildOggStream keeps only packets with a known
 * positive length, writes two header pages, then one page per packet with a running granule
 * position. PadPackets can first add fixed silence packets before and after the audio.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TextResources;

namespace VoiceControl
{
    internal static class OggOpusWriter
    {
        private const uint StreamSerial = 51388454u;
        private const string VendorName = "TSR310 Voice Bridge v3";
        private const int FrameMs = 20;
        private static readonly double[] SilkFrameMs = new double[] { 10.0, 20.0, 40.0, 60.0 };
        private static readonly double[] HybridFrameMs = new double[] { 10.0, 20.0 };
        private static readonly double[] CeltFrameMs = new double[] { 2.5, 5.0, 10.0, 20.0 };
        private static readonly uint[] CrcTable = OggOpusWriter.BuildCrcTable();
        private static readonly byte[] SilenceFrame = new byte[] { 0xF8, 0xFF, 0xFE };

        /// <summary>
        /// Drops the first N bytes, where N is the low five bits of the first byte; returns null
        /// when N reaches the packet length, and a full copy when N is 0.
        /// </summary>
        internal static byte[] StripTocHeader(byte[] packet)
        {
            if (packet == null || packet.Length == 0)
                return null;
            int length = packet[0] & 0x1F;
            if (length >= packet.Length)
                return null;
            byte[] buffer = new byte[packet.Length - length];
            Buffer.BlockCopy(packet, length, buffer, 0, buffer.Length);
            return buffer;
        }

        internal static int GetFrameSamples(byte[] packet)
        {
            if (packet == null || packet.Length == 0)
                return 0;
            int config = packet[0] >> 3;
            int countCode = packet[0] & 3;
            // Configurations 0 to 11 use the first table, 12 to 15 the second and 16 to 31 the
            // third; count code 0 means one frame, 3 reads the count from the next byte's low six
            // bits, and any other case counts two frames.
            double frameMs = config < 12 ? OggOpusWriter.SilkFrameMs[config % 4] : (config < 16 ? OggOpusWriter.HybridFrameMs[config % 2] : OggOpusWriter.CeltFrameMs[config % 4]);
            int frameCount = countCode == 0 ? 1 : (countCode == 3 && packet.Length > 1 ? packet[1] & 0x3F : 2);
            double durationMs = frameMs * frameCount;
            // Durations of zero or over 120 ms give 0; otherwise milliseconds times 48, so a first
            // byte of 0x08 (configuration 1, 20 ms, one frame) gives 960 samples.
            return durationMs <= 0.0 || durationMs > 120.0 ? 0 : (int)Math.Round(durationMs * 48.0);
        }

        internal static IList<byte[]> PadPackets(IList<byte[]> packets, int leadMs, int tailMs)
        {
            // When no packet has a readable length, the list is returned untouched and unpadded.
            if (!packets.Any(packet => OggOpusWriter.GetFrameSamples(packet) > 0))
                return packets;
            List<byte[]> list = new List<byte[]>(packets.Count + (leadMs + tailMs) / FrameMs);
            // Adds one silence packet per started 20 ms, so a leadMs of 50 adds three packets, at
            // 0, 20 and 40.
            for (int index = 0; index < leadMs; index += FrameMs)
                list.Add(OggOpusWriter.SilenceFrame);
            list.AddRange(packets);
            for (int index = 0; index < tailMs; index += FrameMs)
                list.Add(OggOpusWriter.SilenceFrame);
            return list;
        }

        internal static byte[] BuildOggStream(IList<byte[]> packets)
        {
            List<byte[]> frames = new List<byte[]>();
            foreach (byte[] packet in packets)
            {
                // Packets under 65025 bytes fit in the 255 lacing values that one page allows;
                // larger packets are dropped along with unreadable ones.
                if (OggOpusWriter.GetFrameSamples(packet) > 0 && packet.Length < 65025)
                    frames.Add(packet);
            }
            if (frames.Count == 0)
                return null;
            byte[] vendor = Encoding.ASCII.GetBytes(StringTable.GetString575());
            byte[] idHeader = new byte[19];
            Encoding.ASCII.GetBytes(StringTable.GetString576(), 0, 8, idHeader, 0);
            idHeader[8] = 1;
            idHeader[9] = 1;
            // The version and channel bytes are 1, followed by a 16-bit field at offset 10 and the
            // 48000 rate as 32 bits at offset 12.
            OggOpusWriter.WriteLittleEndian(idHeader, 10, 312UL, 2);
            OggOpusWriter.WriteLittleEndian(idHeader, 12, 48000UL, 4);
            // The comment header is an 8-byte tag, the vendor length and text, then four zero
            // bytes for an empty comment list.
            byte[] commentHeader = new byte[12 + vendor.Length + 4];
            Encoding.ASCII.GetBytes(StringTable.GetString577(), 0, 8, commentHeader, 0);
            OggOpusWriter.WriteLittleEndian(commentHeader, 8, (ulong)vendor.Length, 4);
            Buffer.BlockCopy(vendor, 0, commentHeader, 12, vendor.Length);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // Header type 2 marks the start of the stream and type 4 the last audio page;
                // audio pages are numbered from 2.
                OggOpusWriter.WritePage(memoryStream, idHeader, 0U, 0L, 2);
                OggOpusWriter.WritePage(memoryStream, commentHeader, 1U, 0L, 0);
                long granule = 0;
                for (int index = 0; index < frames.Count; ++index)
                {
                    // The granule is the running sample total through this page, so three 20 ms
                    // packets give 960, 1920 and 2880.
                    granule += OggOpusWriter.GetFrameSamples(frames[index]);
                    OggOpusWriter.WritePage(memoryStream, frames[index], (uint)(index + 2), granule, (byte)(index == frames.Count - 1 ? 4 : 0));
                }
                return memoryStream.ToArray();
            }
        }

        private static void WritePage(Stream output, byte[] data, uint sequence, long granule, byte headerType)
        {
            // Lacing uses length / 255 full segments of 255 plus one last segment holding the
            // remainder, so a 510-byte packet gets the values 255, 255 and 0.
            int segments = data.Length / 0xFF + 1;
            byte[] buffer = new byte[27 + segments + data.Length];
            Encoding.ASCII.GetBytes(StringTable.GetString578(), 0, 4, buffer, 0);
            buffer[5] = headerType;
            OggOpusWriter.WriteLittleEndian(buffer, 6, (ulong)granule, 8);
            OggOpusWriter.WriteLittleEndian(buffer, 14, StreamSerial, 4);
            OggOpusWriter.WriteLittleEndian(buffer, 18, sequence, 4);
            buffer[26] = (byte)segments;
            for (int index = 0; index < segments - 1; ++index)
                buffer[27 + index] = byte.MaxValue;
            buffer[26 + segments] = (byte)(data.Length % 0xFF);
            Buffer.BlockCopy(data, 0, buffer, 27 + segments, data.Length);
            uint crc = 0;
            // The checksum covers the whole page while its field at offset 22 is still zero, and
            // is then written into that field.
            foreach (byte b in buffer)
                crc = crc << 8 ^ OggOpusWriter.CrcTable[(int)(crc >> 24 ^ b)];
            OggOpusWriter.WriteLittleEndian(buffer, 22, crc, 4);
            output.Write(buffer, 0, buffer.Length);
        }

        private static void WriteLittleEndian(byte[] buffer, int offset, ulong value, int length)
        {
            for (int index = 0; index < length; ++index)
                buffer[offset + index] = (byte)(value >> 8 * index);
        }

        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint value = 0; value < 256U; ++value)
            {
                uint crc = value << 24;
                for (int bit = 0; bit < 8; ++bit)
                    crc = (crc & 0x80000000U) != 0U ? crc << 1 ^ 0x04C11DB7U : crc << 1;
                table[value] = crc;
            }
            return table;
        }
    }
}
