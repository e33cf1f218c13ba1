/*
 * Turns an ELF file into a bootloader byte stream from the command line. objcopy writes a HEX file
 * beside the ELF file, and its lines are read and parsed into a binary list with STM32 byte order
 * and page patching. The parse log is saved next to the HEX file, and the binary and its addresses
 * become the stream for RS485 or CAN. Each step returns an enumStatus, and the first one other
 * than Succesful ends the run through fFailed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MCU_BTLDR;

namespace MCU_BTLDR.Example
{
    // Usage: dotnet run --project example -- <objcopy> <file.elf> [RS485|CAN]
    class Program
    {
        static int Main(string[] asArguments)
        {
            FlashTools ft = new FlashTools();
            BootloaderTools bt = new BootloaderTools();
            enumStatus eStatus;
            enumTarget eTarget = enumTarget.RS485;
            // The HEX path is the ELF path with its extension swapped (app.elf gives app.hex),
            // which is where the conversion writes it.
            string sHexFile = Path.ChangeExtension(asArguments[1], "hex");

            if (asArguments.Length > 2) { eTarget = Enum.Parse<enumTarget>(asArguments[2], true); }

            eStatus = ft.fConvertElfToHex(asArguments[0], asArguments[1], true);
            if (eStatus != enumStatus.Succesful) { return fFailed(eStatus); }

            eStatus = ft.fReadHexFile(sHexFile, out List<string> lsLines);
            if (eStatus != enumStatus.Succesful) { return fFailed(eStatus); }

            eStatus = ft.fParseHexLines(lsLines, enumByteOrder.STM32, true, out _, out List<byte> lbBinary,
                out List<string> lsLog, out ushort usExtendedLinearAddress, out ushort usOffset, out _);
            if (eStatus != enumStatus.Succesful) { return fFailed(eStatus); }

            eStatus = ft.fWriteLog(Path.ChangeExtension(sHexFile, "log"), lsLog.ToArray());
            if (eStatus != enumStatus.Succesful) { return fFailed(eStatus); }

            eStatus = bt.fBootloaderByteStream(eTarget, lbBinary, usExtendedLinearAddress, usOffset, 0, false, out _, out byte[] abByteStream);
            if (eStatus != enumStatus.Succesful) { return fFailed(eStatus); }

            Console.WriteLine(new Information().fVersion());
            foreach (string sLine in lsLog) { Console.WriteLine(sLine); }
            Console.WriteLine("Byte stream for " + eTarget + ": " + abByteStream.Length + " bytes.");
            return 0;
        }

        static int fFailed(enumStatus eStatus)
        {
            Console.WriteLine(eStatus);
            return 1;
        }
    }
}
