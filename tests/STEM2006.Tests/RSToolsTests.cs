/*
 * Checks the RSTools helpers with a fixed key whose bytes are 7, 14 and so on up to 112. PackedKey
 * lays that key out as the encrypt table holds it, so it also feeds the login tests. code builds
 * an access code for December of year 26 with utcode 3 and user code 7.
 */
using System.Linq;
using System.Text;
using BelnoRel.Tools;
using Xunit;

namespace STEM2006.Tests
{
    public class RSToolsTests
    {
        public static readonly byte[] Key = Enumerable.Range(1, 16).Select(i => (byte)(i * 7)).ToArray();

        /// <summary>The key as the encrypt table keeps it: mask byte, then each key byte XORed with it, in hex.</summary>
        public static string PackedKey(byte mask)
        {
            // With mask 0x5A the text starts with 5A and then 5D, because 0x07 XOR 0x5A is 0x5D.
            // strToToHexByte drops the spaces, leaving 17 bytes.
            return mask.ToString("X2") + string.Concat(Key.Select(b => (b ^ mask).ToString("X2") + " "));
        }

        private static string code(int day, byte[] key)
        {
            byte[] src = new byte[10];
            Assert.Equal(1, RSTools.dsf_genACD(26, 12, day, 3, 7, key, src));
            return Encoding.ASCII.GetString(src);
        }

        [Fact]
        public void GetFindResultByString_NeedsBothTags()
        {
            string xml = "ApplyforCode:<userName>bob</userName><pass>pw</pass>";
            Assert.Equal("bob", RSTools.getFindResultByString(xml, "<userName>", "</userName>"));
            Assert.Equal("pw", RSTools.getFindResultByString(xml, "<pass>", "</pass>"));
            Assert.Equal("", RSTools.getFindResultByString("<pass>pw", "<pass>", "</pass>"));
            Assert.Equal("", RSTools.getFindResultByString("pw</pass>", "<pass>", "</pass>"));
        }

        [Fact]
        public void HexKey_UnpacksToThePackedKey()
        {
            byte[] packed = RSTools.strToToHexByte(PackedKey(0x5A));
            Assert.Equal(17, packed.Length);
            byte[] key = new byte[16];
            RSTools.dsf_unpack(packed, key);
            Assert.Equal(Key, key);
        }

        [Fact]
        public void GenACD_IsRepeatableAndDependsOnDayAndKey()
        {
            string first = code(14, Key);
            Assert.Matches("^[0-9]{10}$", first);
            Assert.Equal(first, code(14, Key));
            Assert.NotEqual(first, code(15, Key));
            Assert.NotEqual(first, code(14, Key.Reverse().ToArray()));

            byte[] src = new byte[10];
            // User code 70000 is above 65535, so 0 comes back and src is left all zero.
            Assert.Equal(0, RSTools.dsf_genACD(26, 12, 14, 3, 70000, Key, src));
            Assert.Equal(new byte[10], src);
        }
    }
}
