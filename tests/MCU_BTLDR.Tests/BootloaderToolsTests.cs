/*
 * Checks the bootloader stream built from a fixed 309-byte binary. For RS485 the stream is a run
 * of 32-byte blocks, each holding a command and counter byte, the passed 0x1234 value, 28 payload
 * bytes and a CRC-8. For CAN each such block becomes four 8-byte frames, so the total length is
 * the same. fStream builds the stream with fixed addresses, and fCrc8 recomputes the check byte.
 */
using System.Collections.Generic;
using System.Linq;
using MCU_BTLDR;
using Xunit;

namespace MCU_BTLDR.Tests
{
    public class BootloaderToolsTests
    {
        // 11 full data blocks of 28 bytes and one byte more, so 12 data blocks.
        private static readonly List<byte> glbBinary = Enumerable.Range(0, 11 * 28 + 1).Select(i => (byte)i).ToList();

        private BootloaderTools bt = new BootloaderTools();

        private byte[] fStream(enumTarget eTarget, bool tfReadFirmwareVersion)
        {
            // Both outputs must hold the same bytes, so later checks on the array cover the list
            // too.
            Assert.Equal(enumStatus.Succesful, bt.fBootloaderByteStream(eTarget, glbBinary, 0x0800, 0x0100, 0x1234, tfReadFirmwareVersion,
                out List<byte> lbByteStream, out byte[] abByteStream));
            Assert.Equal(lbByteStream, abByteStream);
            return abByteStream;
        }

        // CRC-8, polynomial 0x31, most significant bit first, start 0, no final XOR.
        private static byte fCrc8(IEnumerable<byte> ab)
        {
            int iCrc = 0;
            foreach (byte b in ab)
            {
                iCrc ^= b;
                // Shifts one bit per pass and XORs in 0x31 whenever the top bit falls out; the
                // mask keeps the value within a byte.
                for (int i = 0; i < 8; i++) { iCrc = ((iCrc & 0x80) != 0 ? (iCrc << 1) ^ 0x31 : iCrc << 1) & 0xFF; }
            }
            return (byte)iCrc;
        }

        [Fact]
        public void BootloaderByteStream_Rs485_BlocksOfCommandCounterInformationAndCrc()
        {
            Assert.Equal(enumStatus.Succesful, bt.fGetBlockSize(out int iBlockSize));
            byte[] abStream = fStream(enumTarget.RS485, true);
            List<byte[]> labBlocks = abStream.Chunk(iBlockSize).ToList();
            // One command-1 block, three command-2 blocks and one command-4 block come first, then
            // one command-3 block per 28 data bytes; 309 bytes need 12 of these.
            int[] aiCommands = new[] { 1, 2, 2, 2, 4 }.Concat(Enumerable.Repeat(3, 12)).ToArray();

            Assert.Equal(32, iBlockSize);
            Assert.Equal(aiCommands.Length * 32, abStream.Length);
            Assert.Equal(new byte[] { 0x11, 0x12, 0x34 }.Concat(Enumerable.Repeat((byte)0xFF, 28)).Append((byte)0xC7), labBlocks[0]);
            for (int i = 0; i < labBlocks.Count; i++)
            {
                // The counter in the low half byte is i % 15 + 1, so it runs 1 to 15 and wraps
                // (block 15 is back to 1) and is never 0.
                Assert.Equal(aiCommands[i] << 4 | (i % 15 + 1), labBlocks[i][0]);
                Assert.Equal(new byte[] { 0x12, 0x34 }, labBlocks[i][1..3]);
                Assert.Equal(fCrc8(labBlocks[i][..31]), labBlocks[i][31]);
            }
            // Bytes 3 and 4 number the three command-2 blocks 1 to 3, followed by two zero bytes
            // and a 16-bit value: 0x0135 is the binary length 309, then 0x0800 and 0x0100 from the
            // passed addresses.
            Assert.Equal(new byte[] { 0, 1, 0, 0, 0x01, 0x35, 0xFF }, labBlocks[1][3..10]);
            Assert.Equal(new byte[] { 0, 2, 0, 0, 0x08, 0x00, 0xFF }, labBlocks[2][3..10]);
            Assert.Equal(new byte[] { 0, 3, 0, 0, 0x01, 0x00, 0xFF }, labBlocks[3][3..10]);
            Assert.All(labBlocks[3][9..31], b => Assert.Equal(0xFF, b));
            // Payload starts at block 5. The 12 blocks give 336 bytes, so the 27 bytes after the
            // 309 data bytes must be 0xFF fill.
            List<byte> lbData = labBlocks.Skip(5).SelectMany(ab => ab[3..31]).ToList();
            Assert.Equal(glbBinary, lbData.Take(glbBinary.Count));
            Assert.All(lbData.Skip(glbBinary.Count), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void BootloaderByteStream_WithoutVersion_HasNoVersionCommand()
        {
            byte[][] aabBlocks = fStream(enumTarget.RS485, false).Chunk(32).ToArray();

            Assert.Equal(4 + 12, aabBlocks.Length);
            Assert.DoesNotContain(aabBlocks, ab => ab[0] >> 4 == (byte)enumCommands.VersionDevice);
        }

        [Fact]
        public void BootloaderByteStream_Can_EachBlockBecomesFourFrames()
        {
            byte[] abRs485 = fStream(enumTarget.RS485, true);
            byte[] abCan = fStream(enumTarget.CAN, true);

            Assert.Equal(abRs485.Length, abCan.Length);
            for (int iBlock = 0; iBlock < abRs485.Length; iBlock += 32)
            {
                byte bCommand = abRs485[iBlock], bCrc = abRs485[iBlock + 31];
                int[] aiHalfBytes = { bCommand >> 4, bCommand & 0x0F, bCrc >> 4, bCrc & 0x0F };
                for (int iFrame = 0; iFrame < 4; iFrame++)
                {
                    int iStart = iBlock + 8 * iFrame;
                    Assert.Equal(iFrame << 4 | aiHalfBytes[iFrame], abCan[iStart]);
                    // Frame n carries block bytes 3+7n to 9+7n, so the four frames hold all 28
                    // payload bytes, while the four half bytes spread the command and the CRC over
                    // the frame headers.
                    Assert.Equal(abRs485[(iBlock + 3 + 7 * iFrame)..(iBlock + 10 + 7 * iFrame)], abCan[(iStart + 1)..(iStart + 8)]);
                }
            }
        }

        [Fact]
        public void Version_IsAssemblyNameAndVersion()
        {
            Assert.Equal("MCU_BTLDR_V1.0.0.0", new Information().fVersion());
        }
    }
}
