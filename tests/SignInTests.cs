/*
 * Checks sign-in, sign-out and refused sign-ins by driving the site over HTTP and counting
 * user_action journal rows before and after each step. A Site with no session sees no menu
 * options, which the tests detect when the option class is absent from the index.
 */
using System;
using Xunit;

namespace Tests
{
    /// <summary>Sign in, the menu and sign out, over HTTP against the started site.</summary>
    public class SignInTests
    {
        /// <summary>
        /// Counts the journal rows for one action id; tests compare counts taken before and after,
        /// so rows left by other tests do not matter.
        /// </summary>
        private static long Journal(string ActionId)
        {
            return Convert.ToInt64(Site.Scalar("SELECT COUNT(*) FROM user_action WHERE action_id = @P0", ActionId));
        }

        [Fact]
        public void SigningInLandsOnTheIndexWithTheMenuAndSigningOutEndsTheSession()
        {
            // Both counts are taken before the new Site signs in, so each step expects exactly one
            // more row.
            long Logins = Journal("USER:LOGIN"), Logouts = Journal("USER:LOGOUT");
            var Browser = new Site();
            // SignIn posts the form and follows the redirect, and the Get of Url then reloads that
            // landing page.
            var Index = Browser.SignIn().Get(Browser.Url);
            Assert.Equal(Site.Root + "index.aspx", Browser.Url);
            Assert.Contains("id=\"module-CONFIG\"", Index);
            Assert.Contains(">Modules</a>", Index);
            Assert.Equal(Logins + 1, Journal("USER:LOGIN"));

            var SignIn = Browser.Get("logout.aspx");
            // Sign-out redirects to the root, which shows the sign-in form with its gatekey field.
            Assert.Equal(Site.Root, Browser.Url);
            Assert.Contains("name=\"gatekey\"", SignIn);
            Assert.DoesNotContain("class=\"option\"", Browser.Get("index.aspx"));
            Assert.Equal(Logouts + 1, Journal("USER:LOGOUT"));
        }

        [Theory]
        [InlineData("admin", "wrong", "No account found matching the given credentials.")]
        [InlineData("", "changeme", "Both login and password are required.")]
        public void ARefusedSignInComesBackWithTheErrorAndNoSession(string Login, string Password, string Error)
        {
            var Browser = new Site();
            var Page = Browser.Post("default.aspx", "login", Login, "gatekey", Password);
            Assert.Equal(Site.Root, Browser.Url);
            Assert.Contains(Error, Page);
            // The refused form comes back with the typed login filled in again.
            Assert.Contains("name=\"login\" value=\"" + Login + "\"", Page);
            Assert.DoesNotContain("class=\"option\"", Browser.Get("index.aspx"));
        }

        [Fact]
        public void TheUserOfADeactivatedClientIsRefused()
        {
            // Deactivates client 1, the client of the account signed in below; finally reactivates
            // it even when an assertion fails, because later tests sign in as that account.
            Site.Scalar("UPDATE client SET deactivated = TRUE WHERE client_id = 1");
            try
            {
                var Browser = new Site();
                var Page = Browser.Post("default.aspx", "login", "admin", "gatekey", "changeme");
                Assert.Equal(Site.Root, Browser.Url);
                // A deactivated client gets the same message as wrong credentials.
                Assert.Contains("No account found matching the given credentials", Page);
                Assert.DoesNotContain("class=\"option\"", Browser.Get("index.aspx"));
            }
            finally
            {
                Site.Scalar("UPDATE client SET deactivated = FALSE WHERE client_id = 1");
            }
        }
    }
}
