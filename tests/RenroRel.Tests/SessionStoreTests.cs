/*
 * Tests that SessionStore round-trips a record through the sandboxed session file, keeps the raw
 * token out of that file's text, and removes the file on Clear. They also check that an unreadable
 * file loads as no session and is deleted.
 */
using System.IO;
using Xunit;

namespace RenroRel.Tests
{
    public class SessionStoreTests
    {
        public SessionStoreTests()
        {
            // Touching Sandbox runs its static constructor before any save, and this check halts
            // the test if the session path still lies outside the temporary root.
            Assert.StartsWith(Sandbox.Root, Sandbox.SessionFile);
        }

        [Fact]
        public void SavedSessionIsReadBackAndClearedOnLogout()
        {
            SessionStore.Save(new SessionRecord { user_id = 7, username = "lin", access_token = "tok'en", portal_url = "http://127.0.0.1:1" });
            Assert.DoesNotContain("tok'en", File.ReadAllText(Sandbox.SessionFile));

            SessionRecord loaded = SessionStore.Load();
            Assert.Equal(7, loaded.user_id);
            Assert.Equal("lin", loaded.username);
            Assert.Equal("tok'en", loaded.access_token);
            Assert.Equal("http://127.0.0.1:1", loaded.portal_url);

            SessionStore.Clear();
            Assert.False(File.Exists(Sandbox.SessionFile));
            Assert.Null(SessionStore.Load());
        }

        [Fact]
        public void DamagedFileReadsAsNoSessionAndIsDeleted()
        {
            SessionStore.Save(new SessionRecord { user_id = 1, access_token = "t" });
            // Four arbitrary bytes replace the saved contents, so Load must fail to decode them.
            File.WriteAllBytes(Sandbox.SessionFile, new byte[] { 1, 2, 3, 4 });

            Assert.Null(SessionStore.Load());
            Assert.False(File.Exists(Sandbox.SessionFile));
        }
    }
}
