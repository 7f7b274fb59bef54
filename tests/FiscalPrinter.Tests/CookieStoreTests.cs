/*
 * Checks that CookieStore keeps the interactive and the device session cookie in files under the
 * folder it is given, and reads them back only for the domain of the configured base URL. It also
 * checks that the stored file is removed when the cookie is cleared or has expired. Each test
 * loads settings with TestFolder.LoadSettings before it creates a store, since whether a cookie is
 * returned depends on that url.base.
 */
using System;
using System.IO;
using System.Net;
using Xunit;

namespace FiscalPrinter.Tests
{
    public class CookieStoreTests
    {
        /// <summary>
        /// Builds a CookieInfo whose cookie has the fixed session cookie name, the value token-1
        /// and the path /. A null expires leaves the cookie with no expiry. The other fields are
        /// fixed, so a round trip can be compared field by field.
        /// </summary>
        private static CookieStore.CookieInfo Session(bool interactive, string domain, DateTime? expires = null)
        {
            var cookie = new Cookie(CookieStore.SessionCookieName, "token-1", "/", domain);
            if (expires != null)
                cookie.Expires = expires.Value;
            return new CookieStore.CookieInfo { IsInteractive = interactive, Username = "demo", OrganizationTitle = "Demo Org", LastRequest = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), Cookie = cookie };
        }

        [Fact]
        public void SavedSessionIsReadBackByANewStore()
        {
            using (var folder = new TestFolder())
            {
                folder.LoadSettings(@"{ ""url.base"": ""https://api.service.example"" }");
                // The cookie domain .service.example has a leading dot, so it covers the api
                // subdomain of the base URL. Writing with one store and reading with another shows
                // that the session comes from the file, not from memory.
                new CookieStore(folder.Path).SetInteractiveSessionCookie(Session(true, ".service.example"));

                var info = new CookieStore(folder.Path).FindInteractiveSessionCookie();

                Assert.True(File.Exists(folder.File("interactive.cookie")));
                Assert.True(info.IsInteractive);
                Assert.Equal("token-1", info.Cookie.Value);
                Assert.Equal("demo", info.Username);
                Assert.Equal("Demo Org", info.OrganizationTitle);
                // LastRequest was given as UTC. Converting the value read back to UTC lets the
                // assertion hold whether the store returns it as local or as UTC time.
                Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), info.LastRequest.Value.ToUniversalTime());
                // Only the interactive slot was written, so the device slot stays empty.
                Assert.Null(new CookieStore(folder.Path).FindDeviceSessionCookie());
            }
        }

        [Fact]
        public void SessionOfAnotherDomainIsDropped()
        {
            using (var folder = new TestFolder())
            {
                folder.LoadSettings(@"{ ""url.base"": ""https://other.example"" }");
                var store = new CookieStore(folder.Path);
                // service.example is neither other.example nor a parent domain of it, so the
                // stored device session is not returned.
                store.SetDeviceSessionCookie(Session(false, "service.example"));

                Assert.Null(store.FindDeviceSessionCookie());
            }
        }

        [Fact]
        public void NullOrExpiredCookieRemovesTheStoredSession()
        {
            using (var folder = new TestFolder())
            {
                folder.LoadSettings(@"{ ""url.base"": ""https://service.example"" }");
                var store = new CookieStore(folder.Path);
                store.SetDeviceSessionCookie(Session(false, "service.example"));
                // Saving a cookie that expired a day ago deletes the device.cookie file that the
                // previous call wrote.
                store.SetDeviceSessionCookie(Session(false, "service.example", DateTime.Now.AddDays(-1)));
                Assert.False(File.Exists(folder.File("device.cookie")));
                Assert.Null(store.FindDeviceSessionCookie());

                store.SetInteractiveSessionCookie(Session(true, "service.example"));
                var signedOut = store.FindInteractiveSessionCookie();
                // Clearing Cookie on an otherwise valid CookieInfo also deletes
                // interactive.cookie.
                signedOut.Cookie = null;
                store.SetInteractiveSessionCookie(signedOut);
                Assert.False(File.Exists(folder.File("interactive.cookie")));
            }
        }
    }
}
