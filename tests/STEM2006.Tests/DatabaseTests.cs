/*
 * Exercises DatabaseClass against a database that TestUtil.NewDatabase makes fresh for each test.
 * It covers the log table with its day listings, user rows with their lookups, role rows and the
 * stored code key. Each test writes rows through DatabaseClass, reads them back into the entity
 * lists and checks their fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace STEM2006.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Each test starts from a new database, so every table below starts empty.
        /// </summary>
        public DatabaseTests()
        {
            TestUtil.NewDatabase();
        }

        [Fact]
        public void Logs_AddListByDayAndClear()
        {
            DatabaseClass.addlog("bob", "Login");
            DatabaseClass.addlog("ann", "upload file:x.csv");
            List<Tlogs> logs = new List<Tlogs>();
            DatabaseClass.getlogList(logs);
            Assert.Equal(new[] { "bob Login", "ann upload file:x.csv" }, logs.Select(l => l.username + " " + l.loginfo));
            // dateTime is set when the row is added, so it lies within a minute of now.
            Assert.True((DateTime.Now - logs[0].dateTime).Duration() < TimeSpan.FromMinutes(1));

            List<Tlogdt> days = new List<Tlogdt>();
            DatabaseClass.getlogdtList(days);
            // Gives one entry per day, holding the date with no time: the two logs written today
            // give just today.
            Assert.Equal(new[] { DateTime.Today }, days.Select(d => d.dateTime));

            logs.Clear();
            // The day is passed as short-date text; yesterday's text finds no rows.
            DatabaseClass.getlogdayList(logs, DateTime.Today.ToString("d"));
            Assert.Equal(2, logs.Count);
            logs.Clear();
            DatabaseClass.getlogdayList(logs, DateTime.Today.AddDays(-1).ToString("d"));
            Assert.Empty(logs);

            DatabaseClass.clearlog();
            DatabaseClass.getlogList(logs);
            Assert.Empty(logs);
        }

        [Fact]
        public void Users_AddCheckFindUpdateDelete()
        {
            // The arguments follow Tuser's field order (username, password, userlevel, usercode,
            // utcode, utname), as the read-back below shows.
            DatabaseClass.adduser("bob", "pw", "1", "7", "3", "team");
            Assert.True(DatabaseClass.checkusername("bob"));
            Assert.False(DatabaseClass.checkusername("nobody"));
            Assert.True(DatabaseClass.checkusercode("7"));
            Assert.False(DatabaseClass.checkusercode("8"));

            List<Tuser> users = new List<Tuser>();
            DatabaseClass.getusernameList("bob", users);
            Tuser u = Assert.Single(users);
            Assert.Equal(new[] { "bob", "pw", "1", "7", "3", "team" },
                new[] { u.username, u.password, u.userlevel, u.usercode, u.utcode, u.utname });

            DatabaseClass.updateuser("bob", "new", "7", "4", "crew");
            users.Clear();
            DatabaseClass.getusercodeList("7", users);
            Assert.Equal("new", Assert.Single(users).password);
            Assert.Equal("4", users[0].utcode);

            DatabaseClass.adduser("ann", "pw2", "2", "9", "3", "team");
            // deleteuser takes the user code, so only bob, with code 7, goes and ann stays.
            DatabaseClass.deleteuser("7");
            users.Clear();
            DatabaseClass.getuserList(users);
            Assert.Equal("ann", Assert.Single(users).username);
        }

        [Fact]
        public void Roles_AddAndList()
        {
            DatabaseClass.addrole(new Trole { rname = "admin", notes = "all rights" });
            List<Trole> roles = new List<Trole>();
            DatabaseClass.getroleList(roles);
            Assert.Equal("admin all rights", roles.Select(r => r.rname + " " + r.notes).Single());
        }

        [Fact]
        public void Key_KeepsOnlyTheLastAndClears()
        {
            // A second addencrypt replaces the first, so only the last key and its info remain.
            DatabaseClass.addencrypt("AA", "first");
            DatabaseClass.addencrypt("BB", "second");
            List<Tencrypt> keys = new List<Tencrypt>();
            DatabaseClass.getencryptList(keys);
            Assert.Equal("BB second", keys.Select(k => k.code + " " + k.info).Single());

            // clearencrypt takes the key row that was read back.
            DatabaseClass.clearencrypt(keys[0]);
            keys.Clear();
            DatabaseClass.getencryptList(keys);
            Assert.Empty(keys);
        }
    }
}
