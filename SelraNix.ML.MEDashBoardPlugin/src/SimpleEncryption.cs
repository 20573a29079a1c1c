/*
 * Reversibly encodes a string as printable characters, and SimpleDecrypt undoes the encoding. Each
 * character's low byte is shifted by the next key character modulo 256 and becomes two characters.
 * The first character carries the byte divided by 90 in its two low bits, padded with random bits,
 * and the second carries the remainder.
 */
using System;

namespace SelraNix.ML.MEDashBoardPlugin
{
    class SimpleEncryption
    {
        static private String szKey = "{ENCRYPTION-KEY-PLACEHOLDER}";

        public static String SimpleDecrypt(String szEncData)
        {
            int iKey = 0;
            int iData = 0;
            int iA, iB;
            Byte bCh;
            String szDec = "";
            while (iData < szEncData.Length)
            {
                // Only the two low bits of the first character matter, and an odd-length input
                // drops its last character.
                iA = (szEncData[iData++] - 33) & 0x03;

                if (iData == szEncData.Length) break;

                iB = szEncData[iData++] - 33;

                // A value of 3 arises when the encoder sets a random low bit on a quotient of 2,
                // so it maps back to 2.
                if (iA == 0x03) iA = 0x02;
                // Example: a pair giving iC 90 (low bits 2) and iB 20 yields 2*90+20 = 200 before
                // the key is subtracted.
                bCh = (Byte)(iA * 90 + iB);

                if (szKey.Length > 0)
                {
                    // Byte subtraction wraps modulo 256, which undoes the wrapping addition in
                    // SimpleEncrypt.
                    bCh -= ((byte)szKey[iKey++]);

                    if (iKey == szKey.Length) iKey = 0;
                }

                szDec += (Char)bCh;
            }

            return szDec;
        }

        public static String SimpleEncrypt(String szData)
        {
            int iKey = 0;
            int iData = 0;
            int iA, iB, iC;
            Byte bCh;
            String szEnc = "";
            while (iData < szData.Length)
            {
                if (szKey.Length == 0)
                {
                    bCh = (Byte)szData[iData++];
                }
                else
                {

                    bCh = (Byte)((Byte)szData[iData++] + (Byte)szKey[iKey++]);

                    if (iKey == szKey.Length) iKey = 0;
                }

                // bCh is at most 255, so iA is 0, 1 or 2 and fits in two bits.
                iA = bCh / 90;
                iB = bCh % 90;
                System.Random r = new Random();

                // iC is random below 90 with its low two bits replaced by iA, so the same input
                // encodes differently on each call but decodes the same.
                iC = (Byte)(r.Next(32767) % 90);
                iC &= ~0x03;
                iC |= iA;
                if (iA == 0x02)
                {
                    iC |= r.Next(32767) % 0x02;
                }

                // Adding 33 keeps both characters in printable ASCII, at most 124 and 122.
                szEnc += (Char)((Byte)iC + 33);
                szEnc += (Char)((Byte)iB + 33);
            }

            return szEnc;
        }

    }
}
