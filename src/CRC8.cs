/*
 * Computes an 8-bit CRC over a byte range with a 256-entry lookup table built from the chosen
 * polynomial. fCRC8 rebuilds the table on every call, starts from 0, folds each byte through the
 * table most significant bit first, and applies no final XOR.
 */
namespace MCU_BTLDR
{
    enum enumCRC8Polynomial
    {
        CRC8 = 0xD5,
        CRC8_CCITT = 0x07,
        CRC8_DALLASMAXIM = 0x31, // This is the one I use  ;)
        CRC8_SAEJ1850 = 0x1D,
        CRC8_WCDMA = 0x9B,
    }

    class CRC8
    {
        public byte fCRC8(byte[] abInputData, int iStartIndex, int iLength, enumCRC8Polynomial ePolynomial)
        {
            byte[] abCrcTable = fBuildCRC8Table(ePolynomial);
            int i;
            byte bCrc = 0;
            for (i = 0; i < iLength; i++)
            {
                bCrc = abCrcTable[(bCrc ^ abInputData[iStartIndex + i])];
            }

            return bCrc;
        }

        private byte[] fBuildCRC8Table(enumCRC8Polynomial ePolynomial)
        {
            byte[] abCrcTable = new byte[256];
            int i;
            int j;
            int crc;
            for (i = 0; i < 256; i++)
            {
                crc = i;
                for (j = 0; j < 8; j++)
                {
                    // Only bit 7 decides the XOR. Bits shifted above bit 7 never flow back into
                    // the low byte, and the byte cast below drops them.
                    if ((crc & 0x80) != 0)
                        crc = (crc << 1) ^ (int)ePolynomial;
                    else
                        crc <<= 1;
                }
                abCrcTable[i] = (byte)crc;
            }

            return abCrcTable;
        }


    }
}
