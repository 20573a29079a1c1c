using System;
using System.Text;

namespace SelraNix.ML.AST.WdPFolders
{
    static class EncryptDecrypt
    {
        static void SimpleDecryptJob(byte[] szEncData, ref byte[] szData, int usQuotientDim)
        {
            string szPassword = "{DECRYPTION-PASSWORD-PLACEHOLDER}";
            byte[] szPasswordArr = StringToByteArray(szPassword);
            int ulData = 0;
            int ulPassword = 0, ulEnc = 0;

            while (ulEnc < szEncData.Length)
            {
                // Each output byte comes from two input bytes, both offset by 33; the first is
                // masked by usQuotientDim. For example, 'B','C' give (33&3)=1 and 34, so
                // 1*90+34=124.
                int ucByte = (szEncData[ulEnc++] - 33) & usQuotientDim;

                if (szEncData[ulEnc] == 0)
                    break;

                int ucRemainder = szEncData[ulEnc++] - 33;

                if (ucByte == 3)
                    ucByte = 2;

                byte outByte = (byte)((ucByte * 90 + ucRemainder));

                if (szPasswordArr[0] != 0)
                {
                    outByte -= szPasswordArr[ulPassword++];

                    // The password array's trailing zero from StringToByteArray wraps the key
                    // index back to the start.
                    if (szPasswordArr[ulPassword] == 0)
                        ulPassword = 0;
                }

                szData[ulData++] = outByte;
            }

            // szData needs room for the decoded bytes plus this zero terminator.
            szData[ulData] = 0;
        }

        internal static void SimpleDecrypt(byte[] szEncData, ref byte[] szData)
        {
            // A leading space (32) marks Base64 input, which is decoded and then uses the wider
            // 1023 mask.
            if (szEncData[0] == 32)
            {
                char[] tmp = new char[szEncData.Length - 1];

                for (int i = 1; i < szEncData.Length; i++)
                    tmp[i - 1] = (char)(szEncData[i]);

                byte[] szStringDecoded = Convert.FromBase64CharArray(tmp, 0, tmp.Length - 1);

                SimpleDecryptJob(szStringDecoded, ref szData, 1023);
            }
            else
            {
                SimpleDecryptJob(szEncData, ref szData, 3);
            }
        }

        internal static string ByteArrayToString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 0)
                    break;

                sb.Append((char)data[i]);
            }

            return sb.ToString();
        }

        internal static byte[] StringToByteArray(string s)
        {
            byte[] ret = new byte[s.Length + 1];

            for (int i = 0; i < s.Length; i++)
            {
                ret[i] = (byte)s[i];
            }

            // The decrypt routine relies on this zero to detect the end of the password.
            ret[s.Length] = 0;

            return ret;
        }
    }
}
