using System;

namespace LANDETROCryptoStub
{
    /// <summary>
    /// Decodes the suite's stored passwords: two characters a byte, both offset by 33, the first
    /// holding the byte's multiple of 90 in its low two bits (3 read as 2) and the second the rest;
    /// the key's characters are then taken off in turn.
    /// </summary>
    public static class LANDETROCrypto
    {
        public static String SimpleDecrypt(String key, String text)
        {
            int iKey = 0;
            int iData = 0;
            int iA, iB;
            Byte bCh;
            String szDec = "";
            while (iData < text.Length)
            {
                iA = (((int)text[iData++]) - 33) & 0x03;

                if (iData == text.Length) break;

                iB = ((int)text[iData++]) - 33;

                if (iA == 0x03) iA = 0x02;
                bCh = (Byte)(iA * 90 + iB);

                if (key.Length > 0)
                {
                    bCh -= (Byte)key[iKey++];

                    if (iKey == key.Length) iKey = 0;
                }

                szDec += (Char)bCh;
            }

            return szDec;
        }
    }
}
