/*
 * Runs Account and DevinClient against the local test server that TestEnv.Server starts once per
 * run and points both service URL variables at. Account tests register a fresh random user through
 * NewName, so repeated runs and tests sharing the server data don't collide. The tests check
 * responses and thrown exceptions as well as side effects on AppSettings and the license file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ModMenuManager.Core;
using Xunit;

namespace ModMenuManager.Tests
{
    /// <summary>Konto- und Devin-Client gegen den Stand-in-Server.</summary>
    public class ServerTests
    {
        /// <summary>
        /// Server() starts the server only on the first call; later constructors reuse it and its
        /// URL variables.
        /// </summary>
        public ServerTests() { TestEnv.Server(); }

        /// <summary>
        /// Six hex characters from a new GUID give each test its own user name.
        /// </summary>
        static string NewName() => "spieler" + Guid.NewGuid().ToString("N").Substring(0, 6);

        [Fact]
        public async Task Account_RegisterCheckAndLogout()
        {
            var s = new AppSettings();
            var name = NewName();
            // A new account comes back as "pending" and not active. The token is stored in s, and
            // no license file is written.
            var res = await Account.Login(s, name, "geheim1", register: true);
            Assert.False(res.Active);
            Assert.Equal((name, "pending"), (res.User.Name, res.User.Status));
            Assert.NotNull(s.AccountToken);
            Assert.False(File.Exists(Account.LicensePath));

            // Beim nächsten Start: der gespeicherte Token.
            var check = await Account.Check(AppSettings.Load());
            Assert.Equal(name, check.User.Name);
            Assert.False(check.Active);

            // Ein unbekannter Token meldet ab.
            s.AccountToken = "unbekannt";
            // An unknown token makes Check return null and clear the stored token.
            Assert.Null(await Account.Check(s));
            Assert.Null(s.AccountToken);
        }

        [Fact]
        public async Task Account_WrongPasswordTakenNameAndChangedPassword()
        {
            var s = new AppSettings();
            var name = NewName();
            await Account.Login(s, name, "alt123", register: true);
            // Registering a taken name fails with a message containing "vergeben".
            Assert.Contains("vergeben", (await Assert.ThrowsAsync<AccountException>(() => Account.Login(new AppSettings(), name, "x", true))).Message);
            Assert.Contains("falsch", (await Assert.ThrowsAsync<AccountException>(() => Account.Login(new AppSettings(), name, "falsch", false))).Message);
            // A blank name is refused before any account is created.
            await Assert.ThrowsAsync<AccountException>(() => Account.Login(new AppSettings(), " ", "x", true));

            await Account.ChangePassword(s, "neu456");
            // After the change the old password no longer works.
            await Assert.ThrowsAsync<AccountException>(() => Account.Login(new AppSettings(), name, "alt123", false));
            // Logging in with the name upper-cased still works and returns the name as registered,
            // so names match case-insensitively.
            Assert.Equal(name, (await Account.Login(new AppSettings(), name.ToUpperInvariant(), "neu456", false)).User.Name);
        }

        [Fact]
        public async Task Account_CodesSubscriptionAndAdminAreRefused()
        {
            var s = new AppSettings();
            await Account.Login(s, NewName(), "pw1234", register: true);
            // A plain logged-in user is refused here, but not for lack of login: NeedsLogin stays
            // false.
            Assert.False((await Assert.ThrowsAsync<AccountException>(() => Account.Redeem(s, "PP-AAAA-BBBB-CCCC"))).NeedsLogin);
            await Assert.ThrowsAsync<AccountException>(() => Account.CheckoutUrl(s));
            await Assert.ThrowsAsync<AccountException>(() => Account.PortalUrl(s));
            await Assert.ThrowsAsync<AccountException>(() => Account.List(s));
            await Assert.ThrowsAsync<AccountException>(() => Account.Delete(s, "wer"));
            // SubAllowed is false against this server.
            Assert.False(Account.SubAllowed);
        }

        [Fact]
        public async Task Devin_SessionUploadSendAndPagedMessages()
        {
            // The key, organisation and session match the values TestEnv.Server handed to the
            // server.
            var c = new DevinClient(TestEnv.DevinKey, "org-test", "devin-test");
            var file = TestEnv.Write(Path.Combine(TestEnv.Dir("devin"), "Bild 1.png"), "PNG");
            // A file name with a space still uploads, and the returned URL serves back the exact
            // content.
            var url = await c.Upload(file);
            Assert.Equal("PNG", await Downloader.GetString(url));

            await c.Send("Bitte das Menü ändern", new[] { url });
            Assert.Equal("working", (await c.GetSession()).StatusDetail);
            var (all, _) = await c.GetMessages(null);
            var last = all.Last();
            // Attachments are appended to the text as a line ATTACHMENT:"<url>".
            Assert.Equal(("user", "Bitte das Menü ändern\nATTACHMENT:\"" + url + "\""), (last.Source, last.Message));

            // Mehr als eine Seite (100 je Abfrage).
            for (int i = all.Count; i <= 100; i++) await c.Send("Nachricht " + i);
            var (paged, end) = await c.GetMessages(null);
            Assert.True(paged.Count > 100);
            // Event IDs are unique, so no message repeats across the page boundary.
            Assert.Equal(paged.Select(m => m.EventId).Distinct().Count(), paged.Count);
            // Der Cursor steht nach der letzten Seite: die nächste Abfrage bringt nichts doppelt.
            Assert.Equal(paged.Last().EventId, end);
            Assert.Empty((await c.GetMessages(end)).Messages);
            // Starting from the first event returns every message after it, Count - 1 of them.
            Assert.Equal(paged.Count - 1, (await c.GetMessages(paged[0].EventId)).Messages.Count);
            await c.Send("Neu");
            Assert.Equal("Neu", (await c.GetMessages(end)).Messages.Single().Message);
        }

        [Fact]
        public async Task Devin_WrongKeyOrSessionIsRefused()
        {
            // A wrong key fails with "ungültig", an unknown session with "nicht gefunden".
            Assert.Contains("ungültig", (await Assert.ThrowsAsync<UserMessageException>(() => new DevinClient("falscher-schluessel", "org-test", "devin-test").GetSession())).Message);
            Assert.Contains("nicht gefunden", (await Assert.ThrowsAsync<UserMessageException>(() => new DevinClient(TestEnv.DevinKey, "org-test", "devin-andere").GetSession())).Message);
        }
    }
}
