/*
 * Tests CircleDataBuffer by writing packet streams in random pieces and checking that
 * start/end-delimited packets and lane packets come back whole and in order. Further cases pin
 * down what happens when the read or write index wraps, when a write fills the free space exactly,
 * and when a write is larger than the buffer. Each case traces exact byte positions, so changing a
 * buffer size or a write changes what is being tested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ObnoTo.SocketLib.Buffer;
using Xunit;

namespace ObnoTo.SocketLib.Tests
{
    public class CircleDataBufferTests
    {
        /// <summary>
        /// The four markers are one start/end pair for ReadPackage and one start with two possible
        /// end bytes for ReadPackageVehicle.
        /// </summary>
        private static readonly byte[] Start = { 0x02 };
        private static readonly byte[] End = { 0x03 };
        private static readonly byte[] LaneStart = { 0xCB };
        private static readonly byte[] LaneEnds = { 0xAC, 0xAD };

        /// <summary>
        /// Payload bytes are never a marker.
        /// </summary>
        private static byte[] Payload(Random random)
        {
            // Length is 0 to 12 and each byte is 0x10 to 0x7F, because Random.Next excludes its
            // upper bound; that range holds none of the marker bytes.
            return Enumerable.Range(0, random.Next(0, 13)).Select(i => (byte)random.Next(0x10, 0x80)).ToArray();
        }

        /// <summary>
        /// Writes the packets as one stream in random pieces of 1 to 20 bytes, reads after each write
        /// until null, and returns what came back.
        /// </summary>
        private static List<byte[]> WriteAndRead(int size, List<byte[]> packets, Func<CircleDataBuffer, byte[]> read)
        {
            // The packets are joined into one stream so that write pieces cut across packet
            // boundaries.
            byte[] stream = packets.SelectMany(p => p).ToArray();
            // Seeding with the buffer size makes the piece sizes repeatable for each size while
            // differing between sizes.
            Random random = new Random(size);
            List<byte[]> result = new List<byte[]>();
            using (CircleDataBuffer buffer = new CircleDataBuffer(size))
            {
                for (int offset = 0; offset < stream.Length; )
                {
                    int len = Math.Min(random.Next(1, 21), stream.Length - offset);
                    buffer.Write(stream, offset, len);
                    offset += len;
                    // Reading until null after every write keeps unread data small, so the index
                    // wraps many times over 300 packets.
                    for (byte[] packet = read(buffer); packet != null; packet = read(buffer))
                    {
                        result.Add(packet);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Size 16 is smaller than some packet plus piece combinations (a 14-byte packet and a
        /// 20-byte piece), so that case also covers writes larger than the free space.
        /// </summary>
        [Theory]
        [InlineData(16)]
        [InlineData(64)]
        [InlineData(1000)]
        public void ReadPackageReturnsEveryDelimitedPacketInOrder(int size)
        {
            Random random = new Random(1);
            List<byte[]> packets = Enumerable.Range(0, 300).Select(i => Start.Concat(Payload(random)).Concat(End).ToArray()).ToList();

            // CanReadPackage gates each read; returning null ends the drain loop in WriteAndRead.
            Assert.Equal(packets, WriteAndRead(size, packets, b => b.CanReadPackage(Start) ? b.ReadPackage(Start, End) : null));
        }

        [Theory]
        [InlineData(16)]
        [InlineData(64)]
        [InlineData(1000)]
        public void ReadPackageVehicleReturnsEveryLanePacketInOrder(int size)
        {
            Random random = new Random(2);
            List<byte[]> packets = Enumerable.Range(0, 300).Select(i =>
            {
                byte[] body = Payload(random);
                // A lane packet is 0xCB, the body length, a zero byte, the body and one end byte;
                // a 3-byte body with an even i gives CB 03 00 b1 b2 b3 AC.
                return LaneStart.Concat(new[] { (byte)body.Length, (byte)0 }).Concat(body).Concat(new[] { LaneEnds[i % 2] }).ToArray();
            }).ToList();

            Assert.Equal(packets, WriteAndRead(size, packets, b => b.ReadPackageVehicle(LaneStart, LaneEnds)));
        }

        /// <summary>
        /// Returns the written bytes so that one expression can both write a packet and serve as
        /// the expected result.
        /// </summary>
        private static byte[] Write(CircleDataBuffer buffer, params byte[] data)
        {
            buffer.Write(data, 0, data.Length);
            return data;
        }

        [Fact]
        public void ReadPackageKeepsPacketsWhereTheBufferWrapsOrFillsUp()
        {
            // The start is found only from the head, behind a byte that is no marker.
            using (CircleDataBuffer buffer = new CircleDataBuffer(10))
            {
                Write(buffer, 0x02, 0x41, 0x03, 0x02, 0x42, 0x42, 0x42);
                // Consumes 02 41 03 and leaves 02 42 42 42 at indices 3 to 6.
                buffer.ReadPackage(Start, End);
                // These three bytes fill indices 7 to 9, so the next packet ends exactly at the
                // buffer end and 5A is left over.
                Write(buffer, 0x42, 0x03, 0x5A);
                buffer.ReadPackage(Start, End);
                // Only 5A is unread, and it is not a start.
                Assert.Null(buffer.ReadPackage(Start, End));
                Assert.Equal(Write(buffer, 0x02, 0x44, 0x03), buffer.ReadPackage(Start, End));
            }
            // A packet half written across the end is not completed with an old end marker.
            using (CircleDataBuffer buffer = new CircleDataBuffer(64))
            {
                // This writes 61 bytes; the first read returns 59 of them and leaves 02 55 at
                // indices 59 and 60.
                Write(buffer, Start.Concat(Enumerable.Repeat((byte)0x1A, 57)).Concat(End).Concat(new byte[] { 0x02, 0x55 }).ToArray());
                buffer.ReadPackage(Start, End);
                // These fill indices 61 to 63, up to the buffer end, with no end marker yet.
                Write(buffer, 0x14, 0x2C, 0x52);
                Assert.Null(buffer.ReadPackage(Start, End));
                // This byte wraps to index 0; the stale 03 at index 58 lies behind the read index
                // and must not close the packet.
                Write(buffer, 0x48);
                Assert.Null(buffer.ReadPackage(Start, End));
                Write(buffer, 0x03);
                // The 03 at index 1 completes the 7-byte packet that spans the wrap.
                Assert.Equal(new byte[] { 0x02, 0x55, 0x14, 0x2C, 0x52, 0x48, 0x03 }, buffer.ReadPackage(Start, End));
            }
            // Where the buffer wraps and no start is left, an old start past the write index is not taken.
            using (CircleDataBuffer buffer = new CircleDataBuffer(10))
            {
                Write(buffer, 0x02, 0x41, 0x03, 0x02, 0x42, 0x03, 0x5A, 0x5A);
                // Two reads consume six bytes, leaving 5A 5A at indices 6 and 7.
                buffer.ReadPackage(Start, End);
                buffer.ReadPackage(Start, End);
                // These land at indices 8, 9 and 0; the stale 02 at index 3 is past the new write
                // index of 1.
                Write(buffer, 0x5A, 0x5A, 0x5A);
                Assert.Null(buffer.ReadPackage(Start, End));
                // The new packet occupies indices 1 to 3, over the stale bytes.
                Assert.Equal(Write(buffer, 0x02, 0x77, 0x03), buffer.ReadPackage(Start, End));
                Assert.Null(buffer.ReadPackage(Start, End));
            }
            // A write that fills the free space exactly.
            using (CircleDataBuffer buffer = new CircleDataBuffer(16))
            {
                // After the read, 4 bytes are unread in a 16-byte buffer, so the 12-byte write
                // that follows leaves no free space.
                Write(buffer, 0x02, 0x41, 0x03, 0x02, 0x45, 0x46, 0x47);
                buffer.ReadPackage(Start, End);
                byte[] rest = Write(buffer, 0x48, 0x49, 0x4A, 0x4B, 0x4C, 0x4D, 0x4E, 0x4F, 0x50, 0x03, 0x02, 0x03);
                // The packet is 02 45 46 47 plus the first ten new bytes through 03; the trailing
                // 02 03 stays unread.
                Assert.Equal(new byte[] { 0x02, 0x45, 0x46, 0x47 }.Concat(rest.Take(10)).ToArray(), buffer.ReadPackage(Start, End));
            }
        }

        [Fact]
        public void GrowingABufferReadEmptyKeepsNoOldBytes()
        {
            using (CircleDataBuffer buffer = new CircleDataBuffer(16))
            {
                // This 6-byte packet is read at once, leaving the buffer empty with its read index
                // at 6.
                Write(buffer, 0xCB, 0x02, 0x00, 0x11, 0x12, 0xAC);
                buffer.ReadPackageVehicle(LaneStart, LaneEnds);
                // At 1 + 2 + 13 + 1 = 17 bytes this exceeds the 16-byte buffer, so the write
                // cannot fit without the buffer growing.
                byte[] packet = Write(buffer, LaneStart.Concat(new byte[] { 13, 0 }).Concat(Enumerable.Repeat((byte)0x20, 13)).Concat(LaneEnds.Take(1)).ToArray());

                Assert.Equal(packet, buffer.ReadPackageVehicle(LaneStart, LaneEnds));
                // Null proves that no bytes from before the growth were carried into the new
                // space.
                Assert.Null(buffer.ReadPackageVehicle(LaneStart, LaneEnds));
            }
        }

        [Fact]
        public void ReadPackageVehicleFindsTheStartWhereTheBufferWraps()
        {
            // Junk before a start that lies after the read index, before the buffer end.
            using (CircleDataBuffer buffer = new CircleDataBuffer(16))
            {
                // The read consumes all ten bytes, leaving the read index at 10.
                Write(buffer, 0xCB, 0x06, 0x00, 1, 2, 3, 4, 5, 6, 0xAC);
                buffer.ReadPackageVehicle(LaneStart, LaneEnds);
                Write(buffer, 0x11);
                // The junk 11 sits at index 10; the packet runs from 11 to 15 and wraps to indices
                // 0 and 1.
                Assert.Equal(Write(buffer, 0xCB, 0x03, 0x00, 0x21, 0x22, 0x23, 0xAC), buffer.ReadPackageVehicle(LaneStart, LaneEnds));
            }
            // No start is left, and an old start past the write index is not taken.
            using (CircleDataBuffer buffer = new CircleDataBuffer(16))
            {
                // Two packets of 5 and 6 bytes, then 5A, leave the read index at 11 after both
                // reads.
                Write(buffer, 0xCB, 0x01, 0x00, 0x11, 0xAC, 0xCB, 0x02, 0x00, 0x21, 0x22, 0xAC, 0x5A);
                buffer.ReadPackageVehicle(LaneStart, LaneEnds);
                buffer.ReadPackageVehicle(LaneStart, LaneEnds);
                // These fill indices 12 to 15, then 0 and 1, overwriting the old start at 0 but
                // not the stale CB at index 5.
                Write(buffer, 0x5A, 0x5A, 0x5A, 0x5A, 0x5A, 0x5A);
                Assert.Null(buffer.ReadPackageVehicle(LaneStart, LaneEnds));
                // A lane packet with a zero length and no body is still returned whole.
                Assert.Equal(Write(buffer, 0xCB, 0x00, 0x00, 0xAC), buffer.ReadPackageVehicle(LaneStart, LaneEnds));
            }
        }

        [Fact]
        public void WriteThatNeedsResizeIsKeptWithoutWaiting()
        {
            using (CircleDataBuffer buffer = new CircleDataBuffer(4))
            {
                Stopwatch watch = Stopwatch.StartNew();
                // Six bytes into a 4-byte buffer must be stored, not waited on until a reader
                // frees space.
                buffer.Write(new byte[] { 0x02, 0x41, 0x42, 0x43, 0x44, 0x03 }, 0, 6);

                Assert.Equal(new byte[] { 0x02, 0x41, 0x42, 0x43, 0x44, 0x03 }, buffer.ReadPackage(Start, End));
                // The 500 ms bound detects a write that blocked instead of growing the buffer.
                Assert.True(watch.ElapsedMilliseconds < 500);
            }
        }
    }
}
