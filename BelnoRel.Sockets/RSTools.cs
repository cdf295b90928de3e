using System;
using System.Security.Cryptography;

namespace BelnoRel.Tools
{
    /// <summary>
    /// Text, hex and access-code helpers used by the login and upload messages.
    /// </summary>
    public static class RSTools
    {
        /// <summary>
        /// Text between the first startTag and the endTag after it; "" when either is missing.
        /// </summary>
        public static string getFindResultByString(string src, string startTag, string endTag)
        {
            int start = src.IndexOf(startTag);
            if (start < 0) return "";
            start += startTag.Length;
            int end = src.IndexOf(endTag, start);
            if (end < 0) return "";
            return src.Substring(start, end - start);
        }

        /// <summary>
        /// Hex text to bytes, two digits a byte, spaces ignored.
        /// </summary>
        public static byte[] strToToHexByte(string hex)
        {
            hex = hex.Replace(" ", "");
            byte[] buf = new byte[hex.Length / 2];
            for (int i = 0; i < buf.Length; i++)
                buf[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return buf;
        }

        /// <summary>
        /// packed: a mask byte, then the 16 key bytes each XORed with it; writes the plain key.
        /// </summary>
        public static void dsf_unpack(byte[] packed, byte[] key)
        {
            for (int i = 0; i < 16; i++)
                key[i] = (byte)(packed[i + 1] ^ packed[0]);
        }

        /// <summary>
        /// Writes a day's 10-digit access code into src: the date and the user's codes packed into
        /// one block, encrypted with AES-128 under key. Returns 1, or 0 when a value is out of range.
        /// </summary>
        public static int dsf_genACD(int year, int month, int day, int utcode, int usercode, byte[] key, byte[] src)
        {
            if (year < 0 || year > 99 || month < 1 || month > 12 || day < 1 || day > 31 ||
                utcode < 0 || utcode > 65535 || usercode < 0 || usercode > 65535)
                return 0;
            byte[] block = new byte[16];
            block[0] = (byte)year;
            block[1] = (byte)month;
            block[2] = (byte)day;
            block[3] = (byte)(utcode / 256);
            block[4] = (byte)(utcode % 256);
            block[5] = (byte)(usercode / 256);
            block[6] = (byte)(usercode % 256);
            byte[] code;
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = key;
                using (ICryptoTransform enc = aes.CreateEncryptor())
                    code = enc.TransformFinalBlock(block, 0, 16);
            }
            for (int i = 0; i < 10; i++)
                src[i] = (byte)('0' + code[i] % 10);
            return 1;
        }
    }
}
