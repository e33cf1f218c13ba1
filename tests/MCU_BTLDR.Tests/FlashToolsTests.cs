/*
 * Tests FlashTools with the machine's objcopy at a fixed path. A small ELF file is built from
 * eight known bytes, converted to HEX, read back and parsed, and the result is compared with the
 * source bytes and address. Other tests feed hand-written HEX records to the parser to check the
 * binary list, the log, byte-order swapping, page patching and the status returned for each
 * malformed line. They also check that the HEX converter overwrites only when asked and that the
 * log writer refuses to overwrite.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MCU_BTLDR;
using Xunit;

namespace MCU_BTLDR.Tests
{
    public class FlashToolsTests
    {
        private const string gsObjcopy = "/usr/bin/objcopy";
        private static readonly byte[] gabData = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };

        private FlashTools ft = new FlashTools();

        // Makes a small ELF file at 0x08000000 out of gabData with the machine's objcopy.
        private string fMakeElf(string sFolder, string sName)
        {
            string sBin = Path.Combine(sFolder, "data.bin");
            string sElf = Path.Combine(sFolder, sName);
            File.WriteAllBytes(sBin, gabData);
            // Placing the binary at 0x08000000 means the HEX file carries extended linear address
            // 0x0800 and offset 0, as the first test expects.
            Process p = Process.Start(gsObjcopy, new[] { "-I", "binary", "-O", "elf32-little", "--change-addresses", "0x08000000", sBin, sElf });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return sElf;
        }

        private enumStatus fParse(string sLines, enumByteOrder eByteOrder, bool tfPatch, out int iAdded, out List<byte> lbBinary, out List<string> lsLog)
        {
            // Space-separated text becomes one HEX line per item, so several records fit in one
            // InlineData string; the address outputs are discarded.
            return ft.fParseHexLines(sLines.Split(' ').ToList(), eByteOrder, tfPatch, out iAdded, out lbBinary, out lsLog, out _, out _, out _);
        }

        [Fact]
        public void ConvertElfToHex_HexHoldsTheData()
        {
            string sElf = fMakeElf(Directory.CreateTempSubdirectory().FullName, "app.elf");

            Assert.Equal(enumStatus.Succesful, ft.fConvertElfToHex(gsObjcopy, sElf, false));

            Assert.Equal(enumStatus.Succesful, ft.fReadHexFile(Path.ChangeExtension(sElf, "hex"), out List<string> lsLines));
            Assert.Equal(enumStatus.Succesful, ft.fParseHexLines(lsLines, enumByteOrder.NoChange, false, out _, out List<byte> lbBinary, out _,
                out ushort usExtendedLinearAddress, out ushort usOffset, out _));
            Assert.Equal(gabData, lbBinary);
            Assert.Equal(0x0800, usExtendedLinearAddress);
            Assert.Equal(0x0000, usOffset);
        }

        [Fact]
        public void ConvertElfToHex_NameWithoutExtension_HexLandsBesideIt()
        {
            // The "tmp." prefix puts a dot in the folder name, so the check shows that the HEX
            // name comes from the file name alone and lands beside it as firmware.hex.
            string sElf = fMakeElf(Directory.CreateTempSubdirectory("tmp.").FullName, "firmware");

            Assert.Equal(enumStatus.Succesful, ft.fConvertElfToHex(gsObjcopy, sElf, false));
            Assert.True(File.Exists(sElf + ".hex"));
        }

        [Fact]
        public void ConvertElfToHex_Errors()
        {
            string sElf = fMakeElf(Directory.CreateTempSubdirectory().FullName, "app.elf");

            Assert.Equal(enumStatus.Error_Convert_ExternalToolNotFound, ft.fConvertElfToHex(sElf + ".missing", sElf, false));
            Assert.Equal(enumStatus.Error_IO_FileNotFound, ft.fConvertElfToHex(gsObjcopy, sElf + ".missing.elf", false));
            // A stale HEX file blocks conversion without the overwrite flag and is replaced when
            // the flag is set.
            File.WriteAllText(Path.ChangeExtension(sElf, "hex"), "old");
            Assert.Equal(enumStatus.Error_IO_FileAlreadyExists, ft.fConvertElfToHex(gsObjcopy, sElf, false));
            Assert.Equal(enumStatus.Succesful, ft.fConvertElfToHex(gsObjcopy, sElf, true));
            Assert.NotEqual("old", File.ReadAllText(Path.ChangeExtension(sElf, "hex")));
        }

        [Fact]
        public void ReadHexFile_ReadsLines_OrFileNotFound()
        {
            string sFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.hex");
            File.WriteAllLines(sFile, new[] { ":020000040800F2", ":00000001FF" });

            Assert.Equal(enumStatus.Succesful, ft.fReadHexFile(sFile, out List<string> lsLines));
            Assert.Equal(new[] { ":020000040800F2", ":00000001FF" }, lsLines);
            Assert.Equal(enumStatus.Error_IO_FileNotFound, ft.fReadHexFile(sFile + ".missing", out _));
        }

        [Fact]
        public void ParseHexLines_I32Hex_BinaryAndLog()
        {
            // The records are extended linear address 0x0800, four bytes at 0x0100, four at
            // 0x0104, four at 0x0110, start linear address 0x08000101 and end of file. The gap
            // from 0x0108 to 0x010F is filled with eight 0xFF bytes, giving 20 bytes in all.
            List<string> lsLines = new List<string> { ":020000040800F2", ":040100001122334451", ":04010400556677883D",
                ":0401100099AABBCC21", ":0400000508000101ED", ":00000001FF" };

            Assert.Equal(enumStatus.Succesful, ft.fParseHexLines(lsLines, enumByteOrder.NoChange, false, out int iAdded, out List<byte> lbBinary,
                out List<string> lsLog, out ushort usExtendedLinearAddress, out ushort usOffset, out uint uiStartLinearAddress));

            Assert.Equal(gabData.Concat(Enumerable.Repeat((byte)0xFF, 8)).Concat(new byte[] { 0x99, 0xAA, 0xBB, 0xCC }), lbBinary);
            Assert.Equal(0x0800, usExtendedLinearAddress);
            Assert.Equal(0x0100, usOffset);
            Assert.Equal(0x08000101u, uiStartLinearAddress);
            Assert.Equal(0, iAdded);
            // Log entries 3 and 4 place the gap note just before the record that follows the gap.
            Assert.Equal("NOTE: 8 padding bytes added.", lsLog[3]);
            Assert.StartsWith(":0401100099AABBCC21", lsLog[4]);
            // The summary after the per-line entries starts with a blank line built from
            // Environment.NewLine.
            Assert.Equal(new[] { Environment.NewLine + "Conversion was successful.", "HEX file type is I32HEX.", "HEX file contains 20 bytes.",
                "Extened linear address is 0x0800.", "Offset is 0x0100.", "Start linear address is 0x08000101.",
                "Byte order of output binary list has not been changed." }, lsLog.Skip(7));
        }

        /// <summary>
        /// Each record ends in a checksum byte that makes the sum of all its bytes zero mod 256, so
        /// :00000001FF passes and FE fails. Type 06 lies past the record types 00 to 05, and types
        /// 02 and 03 are the segment records refused here. An empty line fails on its start code,
        /// while a bare colon and a line shorter than its count byte fail on length. The two-line
        /// cases check order (0x0010 then 0x0000) and duplicates.
        /// </summary>
        [Theory]
        [InlineData(";00000001FF", enumStatus.Error_HEX_WrongStartCode)]
        [InlineData("", enumStatus.Error_HEX_WrongStartCode)]
        [InlineData(":", enumStatus.Error_HEX_DataLineLengthWrong)]
        [InlineData(":01000000ZZ00", enumStatus.Error_HEX_AsciiParsingFailed)]
        [InlineData(":0100000000", enumStatus.Error_HEX_DataLineLengthWrong)]
        [InlineData(":00000001FE", enumStatus.Error_HEX_ChecksumWrong)]
        [InlineData(":00000006FA", enumStatus.Error_HEX_RecordTypeUnknown)]
        [InlineData(":02001000AABB89 :02000000CCDD55", enumStatus.Error_HEX_NoAscendingOrder)]
        [InlineData(":00000001FF :00000001FF", enumStatus.Error_HEX_EndOfRecordAmbiguous)]
        [InlineData(":020000040800F2 :020000040800F2", enumStatus.Error_HEX_ExtendedLinearAddressAmbigious)]
        [InlineData(":0400000508000101ED :0400000508000101ED", enumStatus.Error_HEX_StartLinearAddressAmbigious)]
        [InlineData(":020000021000EC", enumStatus.Error_HEX_ExtendedSegmentAddressNotSupported)]
        [InlineData(":0400000300001000E9", enumStatus.Error_HEX_StartSegmentAddressNotSupported)]
        public void ParseHexLines_BadLine_ReturnsItsError(string sLines, enumStatus eExpected)
        {
            Assert.Equal(eExpected, fParse(sLines, enumByteOrder.NoChange, false, out _, out _, out _));
        }

        [Fact]
        public void ParseHexLines_Stm32ByteOrder_ReversesWholeWordsOnly()
        {
            // Of the six bytes, the first four form a whole word and are reversed to 44 33 22 11,
            // while the trailing 55 66 stay as they are.
            Assert.Equal(enumStatus.Succesful, fParse(":0600000011223344556695", enumByteOrder.STM32, false, out _, out List<byte> lbBinary, out List<string> lsLog));

            Assert.Equal(new byte[] { 0x44, 0x33, 0x22, 0x11, 0x55, 0x66 }, lbBinary);
            Assert.Equal("Byte order of output binary list has been changed to STM32 byte order.", lsLog.Last());
        }

        /// <summary>
        /// With six bytes, 128 bytes of 0xFF are appended, a whole extra page rather than the 122
        /// that would fill one. Bytes at 0x00 and 0x7F fill exactly one 128-byte page after gap
        /// padding, so nothing is added.
        /// </summary>
        [Theory]
        [InlineData(":0600000011223344556695", 6 + 128, 128)]
        [InlineData(":01000000AA55 :01007F00BBC5", 128, 0)]
        public void ParseHexLines_PagePatch_AddsWhenLastPageHoldsFewerThan128(string sLines, int iExpectedCount, int iExpectedAdded)
        {
            Assert.Equal(enumStatus.Succesful, fParse(sLines, enumByteOrder.NoChange, true, out int iAdded, out List<byte> lbBinary, out _));

            Assert.Equal(iExpectedCount, lbBinary.Count);
            Assert.Equal(iExpectedAdded, iAdded);
            Assert.All(lbBinary.Skip(lbBinary.Count - iAdded), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void WriteLog_WritesLines_ButNeverOverwrites()
        {
            string sFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.log");

            Assert.Equal(enumStatus.Succesful, ft.fWriteLog(sFile, new[] { "one", "two" }));
            Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(sFile));
            // The second write must fail and leave the first contents unchanged.
            Assert.Equal(enumStatus.Error_IO_FileAlreadyExists, ft.fWriteLog(sFile, new[] { "three" }));
            Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(sFile));
        }
    }
}
