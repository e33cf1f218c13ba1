/*
 * Turns a compiled firmware image into a bootloader byte stream. FlashTools can run an external
 * converter from ELF to Intel HEX, read the HEX lines, and parse them into one contiguous binary,
 * recording the extended linear address, the first data offset and the start address, and
 * optionally swapping bytes and padding the end. BootloaderTools wraps a binary into fixed 32-byte
 * frames, each ending in a CRC-8. The frames are an entry command, three parameter frames, an
 * optional version request and the data blocks, all sharing a rolling 4-bit counter. For CAN,
 * every frame is repacked into four 8-byte messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace MCU_BTLDR
{

    /// <summary>
    /// Result codes returned by the public methods. Succesful (0) means the out values are
    /// complete, and any other returned value ends that step early.
    /// </summary>
    public enum enumStatus
    {
        // Status
        Succesful = 0,
        Exception = 1,

        // Convert Status
        Error_Convert_ExternalToolNotFound = 2,
        Error_Convert_NoOutputFileCreated = 3,

        // File IO Status
        Error_IO_FileNotFound = 4,
        Error_IO_FileAlreadyExists = 5,

        // MCU Status
        Error_MCU_FileSizeWrong = 6,
        Error_MCU_WrongMagicNumber = 7,
        Error_MCU_VersionNotSupported = 8,
        Error_MCU_CRC32Wrong = 9,        

        // Hex Status
        Error_HEX_WrongStartCode = 10,
        Error_HEX_AsciiParsingFailed = 11,
        Error_HEX_DataLineLengthWrong = 12,
        Error_HEX_RecordTypeUnknown = 13,
        Error_HEX_ChecksumWrong = 14,
        Error_HEX_NoAscendingOrder = 15,
        Error_HEX_EndOfRecordAmbiguous = 16,
        Error_HEX_ExtendedSegmentAddressAmbiguous = 17,
        Error_HEX_StartSegmentAddressAmbigious = 18,
        Error_HEX_ExtendedLinearAddressAmbigious = 19,
        Error_HEX_StartLinearAddressAmbigious = 20,
        Error_HEX_ExtendedSegmentAddressNotSupported = 21,
        Error_HEX_StartSegmentAddressNotSupported = 22,


        // Bootloader Status
        Error_Stream_BlockSizeNotSupported = 23,
        Error_Bootloader_NoStream = 24,
        Error_Bootloader_Response_Timeout = 25,
        Error_Bootloader_Response_Checksum = 26,
        Error_Bootloader_Response_MicrocontrollerError = 27,

        

        
    }

    /// <summary>
    /// Selects the frame transport. CAN makes each 32-byte frame be repacked into four 8-byte
    /// messages, while RS485 keeps frames as built.
    /// </summary>
    public enum enumTarget
    {
        RS485 = 0,
        CAN = 1,
    }

    /// <summary>
    /// STM32 reverses every complete group of four bytes in the parsed binary, and NoChange leaves
    /// it as read.
    /// </summary>
    public enum enumByteOrder 
    {
        NoChange            = 0,
        STM32               = 1
    }

    /// <summary>
    /// The command value is shifted into the high nibble of a frame's first byte, so values must
    /// stay within 0 to 15.
    /// </summary>
    public enum enumCommands : byte
    {
        EnterBootloader     = 1,
        SetParameter        = 2,
        TransmitData        = 3,
        VersionDevice       = 4
    }


    /// <summary>
    /// Each frame holds the command and counter in byte 0, the additional information big-endian in
    /// bytes 1 and 2, then the payload, 0xFF padding and a trailing CRC-8 over all preceding bytes.
    /// </summary>
    public class BootloaderTools
    {
     
        /// <summary>
        /// Total frame length including the CRC byte. The CAN repacking reads fixed positions up to
        /// 31, so it depends on this being 32.
        /// </summary>
        private int giBlockSize = 32;
        /// <summary>
        /// Payload per data frame: 32 minus the command byte, the two additional-information bytes
        /// and the CRC byte.
        /// </summary>
        private int giBlockDataSize = 28;

        private CRC8 crc8 = new CRC8();

        /// <summary>
        /// For both targets each frame occupies this many bytes, since four CAN messages of 8 bytes
        /// also make 32. It always succeeds.
        /// </summary>
        public enumStatus fGetBlockSize(out int iBlockSize)
        {
            iBlockSize = giBlockSize;
            return enumStatus.Succesful;
        }

        /// <summary>
        /// Concatenates frames in a fixed order: EnterBootloader, the entire data length, the
        /// extended linear address, the offset, the optional VersionDevice, then one TransmitData
        /// frame per 28-byte block. The counter runs across all frames, so each frame's counter
        /// depends on how many frames precede it.
        /// </summary>
        public enumStatus fBootloaderByteStream(
            enumTarget eTarget,
            List<Byte> lbBinary,
            UInt16 usExtendedLinearAddress,
            UInt16 usOffset,
            UInt16 usAdditionalInformation,
            bool tfReadFirmwareVersion,
            out List<Byte> lbByteStream,
            out Byte[] abByteStream)
        {
            List<Byte> lbCommand = new List<Byte>();
            lbByteStream = new List<Byte>();
            // Both out parameters are assigned before the size check, so an early error still
            // returns an empty list and array.
            abByteStream = lbByteStream.ToArray();
            int iMaximumBlocks;
            int i;
            // The counter starts at 1, and fCommandAndCounter cycles it through 1 to 15, so it
            // never yields 0.
            Byte bCounter = 1;

            // Some Checks
            if (giBlockSize < 8 || giBlockSize > 255) { return enumStatus.Error_Stream_BlockSizeNotSupported; }

            // Required commands for any action using the bootloader.
            lbByteStream.AddRange(fBuildCommand(eTarget,enumCommands.EnterBootloader,usAdditionalInformation,ref bCounter));
            // The length sent is the byte count of the binary as passed in, including any gap or
            // end padding the parser added.
            lbByteStream.AddRange(fBuildCommand(eTarget,enumParameters.EntireDataLength, (UInt32)lbBinary.Count,usAdditionalInformation,ref bCounter));
            // These 16-bit values are widened to 32 bits, so the two high value bytes in their
            // frames are always 0.
            lbByteStream.AddRange(fBuildCommand(eTarget, enumParameters.ExtendedLinearAddress, usExtendedLinearAddress, usAdditionalInformation,ref bCounter));
            lbByteStream.AddRange(fBuildCommand(eTarget,enumParameters.Offset, usOffset, usAdditionalInformation,ref bCounter));

            // Optional Commands
            if (tfReadFirmwareVersion)
            { lbByteStream.AddRange(fBuildCommand(eTarget,enumCommands.VersionDevice, usAdditionalInformation,ref bCounter)); }

            
            // Rounds up. For example, 100 bytes give 100/28 = 3 with remainder 16, so there are 4
            // blocks and the last carries 16 data bytes plus padding. An empty binary gives no
            // data frames.
            iMaximumBlocks = lbBinary.Count / giBlockDataSize;
            if (lbBinary.Count % giBlockDataSize > 0) { iMaximumBlocks++; }
            for (i = 0; i < iMaximumBlocks; i++)
            { lbByteStream.AddRange(fBuildCommand(eTarget,lbBinary, i*giBlockDataSize, usAdditionalInformation,ref bCounter)); }

            abByteStream = lbByteStream.ToArray();
            return enumStatus.Succesful;
        }


        /// <summary>
        /// Parameter identifiers, written into byte 4 of a SetParameter frame.
        /// </summary>
        private enum enumParameters : byte
        {
            EntireDataLength = 1,
            ExtendedLinearAddress = 2,
            Offset = 3,
        }

        /// <summary>
        /// Builds a command-only frame: the command/counter byte, two bytes of additional
        /// information, 28 bytes of 0xFF padding and the CRC.
        /// </summary>
        private List<Byte> fBuildCommand(
            enumTarget eTarget, 
            enumCommands eCommand,
            UInt16 usAdditionalInformation,
            ref Byte bCounter)
        {
            List<Byte> lb = new List<byte>();

            lb.Add(fCommandAndCounter(eCommand,ref bCounter));
            lb.AddRange(fUshortToByteArray(usAdditionalInformation));
            fPaddingAndChecksum(ref lb);

            if (eTarget == enumTarget.CAN) { lb = fConvertToCanMessages(lb); }
            return lb;
            
        }

        /// <summary>
        /// In a SetParameter frame, byte 3 is 0, byte 4 is the parameter id, and bytes 5 to 8 hold
        /// the value most significant byte first (0x00000400 becomes 00 00 04 00). Then come 22
        /// padding bytes and the CRC.
        /// </summary>
        private List<Byte> fBuildCommand(
            enumTarget eTarget,
            enumParameters eParameter,
            UInt32 uiValue,
            UInt16 usAdditionalInformation,
            ref Byte bCounter)
        {
            List<Byte> lb = new List<byte>();

            lb.Add(fCommandAndCounter(enumCommands.SetParameter, ref bCounter));
            lb.AddRange(fUshortToByteArray(usAdditionalInformation));
            lb.Add(0);
            lb.Add((Byte)eParameter);
            lb.Add((Byte)(uiValue >> 24));
            lb.Add((Byte)(uiValue >> 16));
            lb.Add((Byte)(uiValue >> 8 ));
            lb.Add((Byte)(uiValue));

            fPaddingAndChecksum(ref lb);

            if (eTarget == enumTarget.CAN) { lb = fConvertToCanMessages(lb); }
            return lb;
        }

        /// <summary>
        /// Builds a data frame with up to giBlockDataSize bytes taken from iStart. The last block
        /// of a binary can be shorter, and the gap is filled with 0xFF before the CRC.
        /// </summary>
        private List<Byte> fBuildCommand(
            enumTarget eTarget,
            List<Byte> lbData,
            int iStart,
            UInt16 usAdditionalInformation,
            ref Byte bCounter)
        {
            List<Byte> lb = new List<byte>();
            int iMaximumDataSize;

            // Counts the bytes left from iStart, clamped to one block. From the stream builder,
            // iStart is a multiple of 28 below the count, so this is at least 1.
            iMaximumDataSize = lbData.Count - iStart;
            if (iMaximumDataSize > giBlockDataSize) { iMaximumDataSize = giBlockDataSize; }

            lb.Add(fCommandAndCounter(enumCommands.TransmitData,ref bCounter));
            lb.AddRange(fUshortToByteArray(usAdditionalInformation));
            for (int i = 0; i < iMaximumDataSize; i++)
            { lb.Add(lbData[iStart + i]); }
            fPaddingAndChecksum(ref lb);
            
            if (eTarget == enumTarget.CAN) { lb = fConvertToCanMessages(lb); }
            return lb;
        }

        /// <summary>
        /// Puts the command in the high nibble and the current counter in the low nibble, then
        /// advances the counter, wrapping 15 back to 1. For example, TransmitData (3) with counter
        /// 15 gives 0x3F and leaves the counter at 1.
        /// </summary>
        private Byte fCommandAndCounter(enumCommands eCommand,ref Byte bCounter)
        {
            Byte b;
            b = (Byte)((Byte)eCommand << 4);
            b |= bCounter;
            bCounter++;
            if (bCounter > 15) { bCounter = 1; }
            return b;
        }

        /// <summary>
        /// Fills with 0xFF up to one byte short of giBlockSize, then appends the CRC-8 of those
        /// bytes, so the frame ends up exactly giBlockSize long whenever its content fits in 31
        /// bytes.
        /// </summary>
        private void fPaddingAndChecksum(ref List<Byte> lb)
        {
            int iPaddingPositions;
            iPaddingPositions = giBlockSize - lb.Count - 1;
            for (int i = 0; i < iPaddingPositions; i++)
            {
                lb.Add(255);
            }
            // The CRC covers the command byte, header, payload and padding alike, using the table
            // for the Dallas/Maxim polynomial.
            lb.Add(crc8.fCRC8(lb.ToArray(),0,lb.Count,enumCRC8Polynomial.CRC8_DALLASMAXIM));
        }

        /// <summary>
        /// Repacks a 32-byte frame into four 8-byte CAN messages. Each message starts with its
        /// index (0 to 3) in the high nibble and half of a split byte in the low nibble. Messages 0
        /// and 1 carry the high and low nibble of frame byte 0, and messages 2 and 3 those of the
        /// CRC in byte 31. The other seven bytes of each message are frame bytes 3 to 9, 10 to 16,
        /// 17 to 23 and 24 to 30. Frame bytes 1 and 2 are not carried.
        /// </summary>
        private List<Byte> fConvertToCanMessages(List<Byte> lbInput)
        {
            List<Byte> lbOutput = new List<byte>();

            // First CAN Message
            lbOutput.Add(fCounterAndHalfByte(0,lbInput[0],true));
            lbOutput.AddRange(lbInput.Skip(3).Take(7));

            // Second CAN Message
            lbOutput.Add(fCounterAndHalfByte(1, lbInput[0],false));
            lbOutput.AddRange(lbInput.Skip(10).Take(7));

            // Third CAN Message
            lbOutput.Add(fCounterAndHalfByte(2, lbInput[31],true));
            lbOutput.AddRange(lbInput.Skip(17).Take(7));

            // Fourth CAN Message
            lbOutput.Add(fCounterAndHalfByte(3, lbInput[31],false));
            lbOutput.AddRange(lbInput.Skip(24).Take(7));

            return lbOutput;

        }

        /// <summary>
        /// For example, counter 2 with byte 0xA7 and the high half requested gives 0x20 | 0x0A =
        /// 0x2A, and the low half would give 0x27. A counter above 15 loses its upper bits.
        /// </summary>
        private Byte fCounterAndHalfByte(Byte bCounter, Byte bByte,Boolean tfIsHigh)
        {
            if (tfIsHigh) { bByte &= 0xF0; bByte >>= 4; }
            else { bByte &= 0x0F; }
            bCounter &= 0x0F;
            bCounter <<= 4;

            return (Byte)(bCounter | bByte);
           
        }

        /// <summary>
        /// Splits big-endian, so 0x1234 becomes {0x12, 0x34}.
        /// </summary>
        private Byte[] fUshortToByteArray(UInt16 us)
        {
            Byte[] ab = new byte[2];
            ab[0] = (Byte)(us >> 8);
            ab[1] = (Byte)(us );
            return ab;
        }


        

    } // End Class BootloaderTools



    public class FlashTools
    {

        

        /// <summary>
        /// Page size for the optional end patch, which depends on how far the binary reaches into
        /// its last page.
        /// </summary>
        private int giPageSize = 2048;
        /// <summary>
        /// Column width for the raw line in each log entry, with 4 more for the spaced-out fields.
        /// 43 is the length of a record with 16 data bytes, so such lines line up; longer lines are
        /// not cut.
        /// </summary>
        private int giPaddingWidth = 43;

        /// <summary>
        /// Runs the external tool with -O ihex on the ELF file, waits for it to exit, and judges
        /// success only by whether the .hex file exists afterwards.
        /// </summary>
        public enumStatus fConvertElfToHex(string sExternalTool, string sElfFile,bool tfOverwrite)
        {
            // The new file name is built by replacing the extension of the file's own name. If
            // that name has no dot, the extension is appended.
            string sHexFile = fReplaceExtension(sElfFile, "hex");
            // Both paths are quoted, so names with spaces stay single arguments.
            string sArgument = " -O ihex \"" + sElfFile + "\" \"" + sHexFile + "\"";

            // Check the two input files
            if (!File.Exists(sExternalTool)) { return enumStatus.Error_Convert_ExternalToolNotFound; }
            if (!File.Exists(sElfFile)) { return enumStatus.Error_IO_FileNotFound; }

            // Is there an .hex and we should not overwrite?
            if (File.Exists(sHexFile) && !tfOverwrite) { return enumStatus.Error_IO_FileAlreadyExists; }

            // Delete the old/existing .hex File
            if (File.Exists(sHexFile)) { File.Delete(sHexFile); }

            // Conversion performed with an external tool. 
            Process p = new Process();
            p.StartInfo.FileName = sExternalTool;
            p.StartInfo.Arguments = sArgument;
            p.StartInfo.CreateNoWindow = true;
            // Any existing .hex was deleted before the tool starts, so a file present after exit
            // comes from this run.
            p.Start();
            p.WaitForExit();
            p.Close();

            // Has a File been created?
            if (!File.Exists(sHexFile)) { return enumStatus.Error_Convert_NoOutputFileCreated; }

            return enumStatus.Succesful;
        }

        /// <summary>
        /// Returns the file's lines unchanged. If the file is missing, the out list stays empty.
        /// </summary>
        public enumStatus fReadHexFile(string sFile, out List<String> lsLines)
        {
            lsLines = new List<string>();
            string[] asLines;

            // Check if the File exists!
            if (!File.Exists(sFile)) { return enumStatus.Error_IO_FileNotFound; }
            
            // Read all lines of the File to a string array.
            asLines = File.ReadAllLines(sFile);
            lsLines = asLines.ToList();

            return enumStatus.Succesful;

        }

        /// <summary>
        /// Parses Intel HEX lines in order into one binary. Each line is checked for start code,
        /// length, hex digits, record type and checksum before its record is applied. The first
        /// failure returns at once, leaving the outputs with whatever was built so far. Gaps
        /// between data records are filled with 0xFF and segment records are refused. After the
        /// last line, a summary is logged, bytes are optionally reordered and the end is optionally
        /// padded.
        /// </summary>
        public enumStatus fParseHexLines(
            List<String> lsLines, 
            enumByteOrder eByteOrder,
            Boolean tfPatchIfRequired,
            out int iNumberBytesAdded,    
            out List<byte> lbBinary,
            out List<string> lsLog,
            out UInt16 usExtendedLinearAddress,
            out UInt16 usFirstAddressOffset,
            out UInt32 uiStartLinearAddress)
        {
            byte[] abLine;
            List<Byte> lbData;
            string sLog, sTMP;
            int iIndex;
            // Kept across lines so that the note added after a line reports the gap filled for
            // that line.
            int iNumberPaddedBytes = 0;
            // Segment-relative address just past the last data record. It is 0 until a data record
            // has been seen.
            uint uiExpectedNextAddress = 0;

            UInt16 usDataAddress;
            UInt32 uiAddress,uiAddress1;
            Byte bByteCount,bAddressHigh,bAddressLow,bByteTMP1,bByteTMP2,bTMP;

            Boolean tfEndOfFileRecordRead = false;
            Boolean tfExtendedSegmentAddressRead = false;
            Boolean tfStartSegmentAddressRead = false;
            Boolean tfExtendedLinearAddressRead = false;
            Boolean tfStartLinearAddressRead = false;
            Boolean tfAnyPaddingByte = false;

            Byte bByteOfRecordType;
            

            // Allocate the output variables
            lbBinary = new List<byte>();
            lsLog = new List<string>();
            usExtendedLinearAddress = 0;
            usFirstAddressOffset = 0;
            uiStartLinearAddress = 0;
            iNumberBytesAdded = 0;

            // Process all lines of string array. The following comments indicates all Checks that are done
            // so far.
            foreach (string sLine in lsLines)
            {
                // Each character becomes one byte, so the index arithmetic below counts
                // characters.
                abLine = System.Text.Encoding.ASCII.GetBytes(sLine);
                // A record is ':' plus 2 count digits, 4 address digits, 2 type digits, 2 digits
                // per data byte and 2 checksum digits, so a line must be 11 + 2n characters long
                // (16 data bytes need 43). That length check comes before the address, type, data
                // and checksum reads, which keeps each two-character parse and substring in range.
                lbData = new List<byte>();

                // The first character is not a ":" (or the line is blank). Not an intel hex File line.
                if (abLine.Length == 0 || abLine[0] != ':'){ return enumStatus.Error_HEX_WrongStartCode; }

                // Too short to hold the data byte count.
                if (abLine.Length < 3) { return enumStatus.Error_HEX_DataLineLengthWrong; }

                // The ASCII is not Hex.
                if (!fByteFromAscii(abLine, 1, out bByteCount)) { return enumStatus.Error_HEX_AsciiParsingFailed; }

                // Number of ASCII characters does not match with expected number from data byte count.
                if (abLine.Length != (9 + 2 * bByteCount + 2)) { return enumStatus.Error_HEX_DataLineLengthWrong; }

                // The ASCII is not Hex.
                if (!fByteFromAscii(abLine, 3, out bAddressHigh) 
                    || !fByteFromAscii(abLine, 5, out bAddressLow)) { return enumStatus.Error_HEX_AsciiParsingFailed; }
                // Calculate the Address            
                usDataAddress = bAddressHigh; usDataAddress <<= 8; usDataAddress |= bAddressLow;

                // Start of the logging string
                sLog = sLine.PadRight(giPaddingWidth, ' ') + "  -->  ";


                // Str.Begin, Str.Addr,High and Low, and Str.TypeOfRecord - Simple string ("Raw") option.
                sTMP = sLine.Substring(0, 3) + " ";
                // Splits the record into fields separated by spaces, for example ':02 0000 04 0001
                // F9'.
                sTMP += sLine.Substring(3, 4) + " ";
                sTMP += sLine.Substring(7, 2) + " ";
                // Zero-length records such as end of file have no data field to show.
                if (bByteCount > 0) { sTMP += sLine.Substring(9, 2 * bByteCount) + " "; }
                sTMP += sLine.Substring(9 + 2 * bByteCount, 2);
                sLog += sTMP.PadRight(giPaddingWidth + 4, ' ') + "  -->  ";


                // Record Type - only the 6 known record types are accepted.
                if (!fByteFromAscii(abLine, 7, out bByteOfRecordType)) { return enumStatus.Error_HEX_AsciiParsingFailed; }
                // Types 0 to 5 are the six defined by the format. Anything higher is rejected
                // before the data is read.
                if (bByteOfRecordType > 5) { return enumStatus.Error_HEX_RecordTypeUnknown; }

                
                for (int i=0;i<bByteCount;i++)
                {
                    // Data bytes - The ASCII is not Hex.
                    if (!fByteFromAscii(abLine, 9 + 2 * i, out bByteTMP1)){ return enumStatus.Error_HEX_AsciiParsingFailed; }
                    lbData.Add(bByteTMP1);
                }

                // Checksum - The ASCII is not Hex.
                if (!fByteFromAscii(abLine, 9 + 2 * bByteCount, out bByteTMP2)) { return enumStatus.Error_HEX_AsciiParsingFailed; }

                // Checksum - Check the complete line.
                if (!fChecksumHex(bByteCount, bAddressHigh, bAddressLow, bByteOfRecordType, lbData.ToArray(), bByteTMP2))
                { return enumStatus.Error_HEX_ChecksumWrong; }


                // Check specific things
                switch (bByteOfRecordType)
                {
                    // The data address is compared with where the previous record ended, both
                    // within the current extended linear address. A later address is bridged with
                    // 0xFF bytes: a previous record at 0x0000 with 16 bytes expects 0x0010, so a
                    // record at 0x0020 adds 16 padding bytes. An earlier address is an error. The
                    // first data record skips the comparison.
                    case 0x00:
                        // Addresses of the File have to be always then higher, no overwrite or lower ones.
                        uiAddress1 = (uint)usExtendedLinearAddress << 16;
                        uiAddress1 += uiExpectedNextAddress;                        
                        uiAddress = (uint)usExtendedLinearAddress << 16;
                        uiAddress += usDataAddress;                        
                        if (uiAddress1 != uiAddress && uiExpectedNextAddress != 0) 
                        {
                            if (uiAddress < uiAddress1) { return enumStatus.Error_HEX_NoAscendingOrder; }                            
                            iNumberPaddedBytes = (int)(uiAddress - uiAddress1);
                            for (int i = 0; i < iNumberPaddedBytes; i++)
                            {
                                lbBinary.Add(0xFF);                            
                            }
                            tfAnyPaddingByte = true;
                        }
                        // Save the offset address, the begin address were programming starts
                        if (uiExpectedNextAddress == 0) { usFirstAddressOffset = usDataAddress; }
                        // Only the 16-bit address within the segment is tracked. The first data
                        // record's address was kept as usFirstAddressOffset just above.
                        uiExpectedNextAddress = (uint)usDataAddress + bByteCount;

                        //Add the data to existing binary
                        lbBinary.AddRange(lbData);

                        // Log
                        sLog += "RecordType='Data record' Address='0x" + usDataAddress.ToString("X4") + "' ByteCount='" + bByteCount.ToString() + "'";
                        break;
                    // End of file may appear only once. Lines after it are still parsed.
                    case 0x01:
                        // Is it a second or higher EndOfFile record?
                        if (tfEndOfFileRecordRead) { return enumStatus.Error_HEX_EndOfRecordAmbiguous; }
                        tfEndOfFileRecordRead = true;

                        // Log
                        sLog += "RecordType='End of file'";
                        break;
                    // After the duplicate check this always returns NotSupported, ending the parse
                    // before this line's log entry is stored.
                    case 0x02:                        
                        // Is it a second or higher Extended Segment Address (i.e. 8086) record?
                        if (tfExtendedSegmentAddressRead) { return enumStatus.Error_HEX_ExtendedSegmentAddressAmbiguous; }
                        tfExtendedSegmentAddressRead = true;

                        // Log
                        uiAddress = fTwoBytesToUint(lbData,0);                        
                        sLog += "RecordType='Extended segment address' " +
                                "Address='0x" + uiAddress.ToString("X4") + "'";

                        // Change status
                        return enumStatus.Error_HEX_ExtendedSegmentAddressNotSupported;
                    // Start segment records likewise end the parse with NotSupported.
                    case 0x03:
                        // Is it a second or higher Start Segment Address (i.e. 8086) record?
                        if (tfStartSegmentAddressRead) { return enumStatus.Error_HEX_StartSegmentAddressAmbigious; }
                        tfStartSegmentAddressRead = true;

                        // Log
                        uiAddress = fTwoBytesToUint(lbData, 0);
                        uiAddress1 = fTwoBytesToUint(lbData, 2);
                        sLog += "RecordType='Start segment address' " +
                                "CodeSegment='0x" + uiAddress.ToString("X4") + "' " +
                                "Instruction pointer='" + uiAddress1.ToString("X4") + "'";

                        // Change status
                        return enumStatus.Error_HEX_StartSegmentAddressNotSupported;
                    // The two data bytes give the upper 16 bits of later addresses. They are used
                    // in the data-record comparison and returned to the caller.
                    case 0x04:
                        // Is it a second or higher Extended Linear Address record?
                        if (tfExtendedLinearAddressRead) { return enumStatus.Error_HEX_ExtendedLinearAddressAmbigious; }
                        tfExtendedLinearAddressRead = true;

                        // Log
                        uiAddress = fTwoBytesToUint(lbData, 0);
                        sLog += "RecordType='Extended linear address' " +
                                "Address='0x" + uiAddress.ToString("X4") + "'";

                        //Save to sharing variable
                        usExtendedLinearAddress = (ushort)uiAddress;

                        break;                        
                    // The four data bytes form a 32-bit address, high pair first, so 00 01 23 45
                    // gives 0x00012345.
                    case 0x05:
                        // Is it a second or higher Start Linear Address record?
                        if (tfStartLinearAddressRead) 
                        { return enumStatus.Error_HEX_StartLinearAddressAmbigious; }
                        tfStartLinearAddressRead = true;

                        // Log
                        uiAddress = fTwoBytesToUint(lbData,0);
                        uiAddress1 = fTwoBytesToUint(lbData, 2);
                        uiAddress = (uiAddress << 16) | uiAddress1;
                        sLog += "RecordType='Start linear address' Address='0x" + uiAddress.ToString("X8") + "'";

                        //Save to sharing variable
                        uiStartLinearAddress = uiAddress;

                        break;
                } // End switch
                
                
                // Log the Warning Message
                if (tfAnyPaddingByte)
                {
                    // Reset so that the note is written only for the line that needed padding,
                    // just before that line's entry.
                    tfAnyPaddingByte = false;
                    lsLog.Add("NOTE: " + iNumberPaddedBytes + " padding byte" 
                        + (iNumberPaddedBytes > 1 ? "s" : string.Empty) + " added.");
                }

                // Logging line is finished
                lsLog.Add(sLog);
            } // End of foreach

            // Nothing happened until here -> conversion of all lines was successful - No do some other things. :-)
            lsLog.Add(Environment.NewLine + "Conversion was successful.");

            // What kind of HEX file was it?
            if (!tfExtendedLinearAddressRead && !tfExtendedSegmentAddressRead && !tfStartLinearAddressRead && !tfStartSegmentAddressRead)
            { sTMP = "I08HEX"; }
            else if (tfExtendedSegmentAddressRead || tfStartSegmentAddressRead) 
            {
                if (!tfExtendedLinearAddressRead && !tfStartLinearAddressRead)
                {                    
                    sTMP = "I16HEX";
                }                
                else{ sTMP = "I32HEX"; }
            }
            else { sTMP = "I32HEX"; }
            // The type follows from which address records were seen. None gives I08HEX, segment
            // records alone give I16HEX, and any linear record gives I32HEX.
            lsLog.Add("HEX file type is " + sTMP + ".");

            // How long is the resulting Binary?
            lsLog.Add("HEX file contains " + lbBinary.Count.ToString() + " bytes.");

            // Extended linear address present in the HEX file?
            sTMP = "Extened linear address ";
            // A zero value is logged as not found whether or not a record set it. The start
            // address below is treated the same way.
            if (usExtendedLinearAddress > 0) { sTMP += "is 0x" + usExtendedLinearAddress.ToString("X4") + "."; }
            else { sTMP += "not found."; }
            lsLog.Add(sTMP);

            // First address after extended linear address
            lsLog.Add("Offset is 0x" + usFirstAddressOffset.ToString("X4") + ".");

            // Was the address for programming successfully detected?
            sTMP = "Start linear address ";
            if (uiStartLinearAddress > 0) { sTMP += "is 0x" + uiStartLinearAddress.ToString("X8") + "."; }
            else { sTMP += "not found."; }
            lsLog.Add(sTMP);

            // Start next processing step. Change the order of bytes if necessary
            switch (eByteOrder)
            {
                // Reverses each complete 4-byte group, so 11 22 33 44 becomes 44 33 22 11. A
                // trailing group of fewer than four bytes is left as is. This runs before the end
                // patch, which only appends 0xFF bytes.
                case enumByteOrder.STM32:
                    for (int i = 0; i < (lbBinary.Count / 4); i++)
                    {
                        iIndex = 4 * i;

                        // Switch 0 & 3
                        bTMP = lbBinary[iIndex];
                        lbBinary[iIndex] = lbBinary[iIndex + 3];
                        lbBinary[iIndex + 3] = bTMP;

                        // Switch 1 & 2
                        bTMP = lbBinary[iIndex + 1];
                        lbBinary[iIndex + 1] = lbBinary[iIndex + 2];
                        lbBinary[iIndex + 2] = bTMP;
                    }
                    lsLog.Add("Byte order of output binary list has been changed to STM32 byte order.");
                    break;
                default:
                    lsLog.Add("Byte order of output binary list has not been changed.");
                    break;
            }

            // When the binary reaches fewer than 128 bytes into its last 2048-byte page, 128 bytes
            // of 0xFF are appended. For example, 4100 bytes is 4 into the third page, so 128 are
            // added for 4228. 4300 is 204 in, so nothing is added. An exact multiple of the page
            // size counts as 0 in, so it is padded.
            if (tfPatchIfRequired)
            {
                // The caller gets 128 when padding was appended and 0 otherwise. It stays 0 when
                // patching is off.
                iNumberBytesAdded = 128;
                int iLength = lbBinary.Count;
                int iPage = iLength / giPageSize;
                if ((iLength - (iPage * giPageSize)) < iNumberBytesAdded)
                {
                    for (int i = 0; i < iNumberBytesAdded; i++)
                    {lbBinary.Add(0xFF);}
                }
                else { iNumberBytesAdded = 0; }
            }

            
            return enumStatus.Succesful;
            

        }


        /// <summary>
        /// Refuses to overwrite an existing log file and writes nothing in that case.
        /// </summary>
        public enumStatus fWriteLog(string sFile, string[] asLog)
        {
            // Check if the File exists!
            if (File.Exists(sFile)) { return enumStatus.Error_IO_FileAlreadyExists; }

            // Write all lines of the string array to the File.
            File.WriteAllLines(sFile, asLog);
            return enumStatus.Succesful;
        }


        // "Internal"  Methods
        private Boolean fByteFromAscii(Byte[] abData, int iStartIndex, out Byte bOutputData)
        {
            // Decodes the two ASCII hex digits at iStartIndex, most significant first, into one
            // byte; for example, '3A' gives 3*16+10 = 58. Upper and lower case are both accepted,
            // and any other character makes it return false. The caller must ensure both positions
            // exist.
            int iIndex;
            Byte bTMP = 0;
            bOutputData = 0;

            for (int i = 0; i < 2; i++)
            {
                Boolean tfCharacterParsed = false;

                iIndex = iStartIndex + i;
                // Check and convert Number characters
                if (abData[iIndex] >= 48 && abData[iIndex] <= 57) { tfCharacterParsed = true; bTMP = (Byte)(abData[iIndex] - 48); }
                // Check and convert uppercase letters
                if (abData[iIndex] >= 65 && abData[iIndex] <= 70) { tfCharacterParsed = true; bTMP = (Byte)(abData[iIndex] - 65 + 10); }
                // Check and convert lowercase letters
                if (abData[iIndex] >= 97 && abData[iIndex] <= 102) { tfCharacterParsed = true; bTMP = (Byte)(abData[iIndex] - 97 + 10); }

                bOutputData = (Byte)((16 * bOutputData) + bTMP);
                if (!tfCharacterParsed) { return false; }
            }
            return true;

        }

        /// <summary>
        /// Computes the Intel HEX checksum: the two's complement of the low byte of the sum of
        /// count, address bytes, type and data. For example, 02 00 00 04 00 01 sums to 0x07,
        /// inverts to 0xF8 and plus 1 gives 0xF9. Byte arithmetic wraps at 256.
        /// </summary>
        private Boolean fChecksumHex(Byte bByteCount, Byte bAddressHigh, Byte bAddressLow, Byte bRecordType, Byte[] abDataBytes, Byte bExpectedChecksum)
        {
            int i;
            Byte bChecksum = 0;

            bChecksum += bByteCount;
            bChecksum += bAddressHigh;
            bChecksum += bAddressLow;
            bChecksum += bRecordType;
            for (i = 0; i < abDataBytes.Length; i++)
            {
                bChecksum += abDataBytes[i];
            }
            bChecksum ^= 0xFF;
            bChecksum++;

            // Match or not match?
            if (bChecksum == bExpectedChecksum) { return true; }
            return false;            
        }

        /// <summary>
        /// Reads two bytes big-endian, so 0x12 then 0x34 gives 0x1234. The list must hold two bytes
        /// from iStart.
        /// </summary>
        private UInt32 fTwoBytesToUint(List<Byte> lbData, int iStart)
        {
            UInt32 ui;
            ui = lbData[iStart];
            ui <<= 8;
            ui |= lbData[iStart + 1];
            return ui;
        }

        /// <summary>
        /// Tracks the last dot, but any later slash or backslash resets the index to the end, so a
        /// dot in a directory name is ignored. 'a.b/c' gives 'a.b/c.hex' and 'fw/app.elf' gives
        /// 'fw/app.hex'.
        /// </summary>
        private string fReplaceExtension(
            string sFile,
            string sExtension)
        {
            int iPointIndex = sFile.Length;
            
            for (int i=0;i<sFile.Length;i++)
            {
                if (sFile[i] == '.') { iPointIndex = i; }                
                if (sFile[i] == '/' || sFile[i] == '\\') { iPointIndex = sFile.Length; }
            }
            return sFile.Substring(0, iPointIndex) + "." + sExtension;
        }

        
        
    } // End Class FlashTools

    /// <summary>
    /// Reports the running assembly's identity as text.
    /// </summary>
    public class Information
    {
        public string fVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Name + "_V" + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }

} // End Namespace
