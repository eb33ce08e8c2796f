/*
 * Encodes a byte, string, int and long, checks the 5-byte header that setPackageLen leaves in
 * front, then decodes the body copied out past that header back to the same values.
 */
using System;
using Xunit;

namespace ipfilter.Tests
{
    public class PacketTests
    {
        [Fact]
        public void EncodedPacketDecodesFromItsBodyWithTheFramingOfDownLoad()
        {
            HPacketEncode encode = new HPacketEncode();
            encode.Push((byte)'V');
            encode.PushString("BarClient.exe");
            encode.Push(-7);
            // 1L << 40 needs more than 32 bits, so a long cut to an int would not round-trip.
            encode.Push(1L << 40);
            encode.setPackageLen();

            Assert.Equal(1, BitConverter.ToUInt16(encode.m_buf, 0));
            Assert.Equal(encode.m_buf[5], encode.m_buf[2]);
            Assert.Equal(encode.m_ibuf - 3, BitConverter.ToUInt16(encode.m_buf, 3));

            byte[] package = new byte[encode.m_ibuf - 5];
            Array.Copy(encode.m_buf, 5, package, 0, package.Length);
            HPacketDecode decode = new HPacketDecode(package, package.Length);
            Assert.Equal((byte)'V', decode.GetByteNext());
            Assert.Equal("BarClient.exe", decode.GetStringNext());
            Assert.Equal(-7, decode.GetIntNext());
            Assert.Equal(1L << 40, decode.GetLongNext());
            // m_ibuf at the body's length means every byte was read and none is left over.
            Assert.Equal(package.Length, decode.m_ibuf);
        }
    }
}
