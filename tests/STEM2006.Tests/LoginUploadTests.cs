using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using BelnoRel.Tools;
using STEM2006.CommonObjects;
using Xunit;

namespace STEM2006.Tests
{
    public class LoginUploadTests : ServiceTestBase
    {
        public LoginUploadTests()
        {
            TestUtil.NewDatabase();
            DatabaseClass.adduser("bob", "pw", "1", "7", "3", "team");
        }

        private static string login(string user, string pass)
        {
            return "ApplyforCode:<userName>" + user + "</userName><pass>" + pass + "</pass>";
        }

        private static List<string> logs()
        {
            List<Tlogs> list = new List<Tlogs>();
            DatabaseClass.getlogList(list);
            return list.Select(l => l.username + " " + l.loginfo).ToList();
        }

        [Fact]
        public void Login_RefusesUnknownUserAndWrongPassword_AndNeedsAGoodKey()
        {
            TcpClient c = connect();
            Assert.Equal("ApplyforCode::<error>Password error</error>", ask(c, login("bob", "bad")));
            DatabaseClass.addencrypt("0102", "short");
            Assert.Equal("ApplyforCode::<error>No code return</error>", ask(c, login("bob", "pw")));
            // "No code return" is logged after the answer; the next answer comes once it is.
            Assert.Equal("ApplyforCode::<error>There is no such user</error>", ask(c, login("nobody", "pw")));
            Assert.Equal(new[] { "bob Login", "bob No code return" }, logs());
        }

        [Fact]
        public void Login_AnswersTodaysCode()
        {
            DatabaseClass.addencrypt(RSToolsTests.PackedKey(0x5A), "key");
            TcpClient c = connect();
            string answer = ask(c, login("bob", "pw"));

            byte[] src = new byte[10];
            DateTime today = DateTime.Now;
            Assert.Equal(1, RSTools.dsf_genACD(today.Year - 2000, today.Month, today.Day, 3, 7, RSToolsTests.Key, src));
            string mac = "<mac>" + Encoding.ASCII.GetString(src) + "</mac>";
            Assert.Equal("ApplyforCode:" + mac, answer);
            Assert.Equal(new[] { "bob Login", "bob " + mac }, logs());
        }

        [Fact]
        public void Upload_WritesTheFileOnEnd_OrFailsAfterTenSeconds()
        {
            string dataDir = Path.Combine(Application.StartupPath, "Data");
            TcpClient c = connect();
            c.GetStream().Write(Encoding.ASCII.GetBytes("FileUpload:<userName>bob</userName>\r\na,1\n"), 0, 41);
            Assert.True(hasEvent(TEnumEvent.sfClientRecv));
            Assert.Equal("FileUpload:<u:<upload>File upload completed</upload>",
                ask(c, "FileUpload:<userName>bob</userName>\r\nb,2\n:end"));
            string log = logs().Single(l => l.StartsWith("bob upload file:uploadfile_bob_"));
            string file = Path.Combine(dataDir, log.Substring("bob upload file:".Length));
            Assert.Equal("a,1\nb,2\n:end", File.ReadAllText(file));
            File.Delete(file);

            DateTime start = DateTime.Now;
            c.GetStream().Write(Encoding.ASCII.GetBytes("FileUpload:<userName>bob</userName>\r\nc,3\n"), 0, 41);
            Assert.Equal(":<error>File upload failed!!</error>", Encoding.ASCII.GetString(TestUtil.Receive(c)));
            Assert.InRange((DateTime.Now - start).TotalSeconds, 9, 12);
        }
    }
}
