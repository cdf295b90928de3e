/*
 * Drives the login and upload messages of a running TDCService against a fresh database holding
 * user bob (password pw, user code 7, utcode 3). The login tests check each error answer, the code
 * answered for today's date and what gets logged. The upload test runs two clients' uploads side
 * by side and reads back the written files through the names logged for them.
 */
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
            // For example, login("bob", "pw") gives
            // ApplyforCode:<userName>bob</userName><pass>pw</pass>.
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
            // With no key stored the login fails unanswered; the client's next message is answered.
            Assert.True(send(c, login("bob", "pw")));
            Assert.Equal("ApplyforCode::<error>Password error</error>", ask(c, login("bob", "bad")));
            DatabaseClass.addencrypt("0102", "short");
            Assert.Equal("ApplyforCode::<error>No code return</error>", ask(c, login("bob", "pw")));
            // "No code return" is logged after the answer; the next answer comes once it is.
            Assert.Equal("ApplyforCode::<error>There is no such user</error>", ask(c, login("nobody", "pw")));
            // Only logins with the right password log "bob Login", one with no key and one with
            // the short key; the wrong password and the unknown user log nothing.
            Assert.Equal(new[] { "bob Login", "bob Login", "bob No code return" }, logs());
        }

        [Fact]
        public void Login_AnswersTodaysCode()
        {
            // Stored packed with mask 0x5A, so the answer matches only if the service unpacks it
            // back to RSToolsTests.Key.
            DatabaseClass.addencrypt(RSToolsTests.PackedKey(0x5A), "key");
            TcpClient c = connect();
            string answer = ask(c, login("bob", "pw"));

            byte[] src = new byte[10];
            DateTime today = DateTime.Now;
            // Today's code for bob: the two-digit year, then utcode 3 and user code 7 as adduser
            // stored them.
            Assert.Equal(1, RSTools.dsf_genACD(today.Year - 2000, today.Month, today.Day, 3, 7, RSToolsTests.Key, src));
            string mac = "<mac>" + Encoding.ASCII.GetString(src) + "</mac>";
            Assert.Equal("ApplyforCode:" + mac, answer);
            Assert.Equal(new[] { "bob Login", "bob " + mac }, logs());
        }

        [Fact]
        public void Upload_WritesEachClientsFileOnEnd_OrFailsAfterTenSeconds()
        {
            TcpClient c = connect(), c2 = connect();
            Assert.True(send(c, "FileUpload:<userName>bob</userName>\r\na,1\n"));
            DateTime start = DateTime.Now;
            Assert.True(send(c2, "FileUpload:<userName>amy</userName>\r\nx,9\n"));
            Assert.Equal("FileUpload:<u:<upload>File upload completed</upload>",
                ask(c, "FileUpload:<userName>bob</userName>\r\nb,2\n:end"));
            // bob's two parts are joined: the file holds each part's lines after its header line,
            // up to and including :end.
            Assert.Equal("a,1\nb,2\n:end", uploaded("bob"));

            // amy's upload has no end: she is told it failed, and her next upload starts afresh.
            Assert.Equal(":<error>File upload failed!!</error>", Encoding.ASCII.GetString(TestUtil.Receive(c2)));
            // amy's failure arrives about ten seconds after her first part was sent.
            Assert.InRange((DateTime.Now - start).TotalSeconds, 9, 12);
            ask(c2, "FileUpload:<userName>amy</userName>\r\ny\n:end");
            Assert.Equal("y\n:end", uploaded("amy"));
        }

        /// <summary>Reads and deletes the file that the log names as the user's upload.</summary>
        private static string uploaded(string user)
        {
            string log = logs().Single(l => l.StartsWith(user + " upload file:"));
            // The file is in the Data folder beside the program, under the name the log gives
            // after "upload file:".
            string file = Path.Combine(Application.StartupPath, "Data", log.Substring((user + " upload file:").Length));
            string text = File.ReadAllText(file);
            File.Delete(file);
            return text;
        }
    }
}
