/*
 * Authorize against the learning server stand-in: the sign-in page's code becomes tokens, an
 * access token past its expiry is refreshed before it goes into a header, and sign-out revokes
 * the tokens on the server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using CaptivatePrime.Utils;
using Xunit;

namespace CaptivatePrime.Tests
{
    /// <summary>
    /// Joins the app collection, so it shares the one server and data folder of AppFixture, and
    /// xUnit runs it one at a time with the other classes there.
    /// </summary>
    [Collection("app")]
    public class AuthorizeTests
    {
        readonly AppFixture app;

        public AuthorizeTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public async Task The_code_becomes_tokens_and_an_expired_token_is_refreshed_then_revoked_at_sign_out()
        {
            // Clears what the secured store keeps under captivatePrimeMobile, where AuthDetails
            // lives, so no tokens left by an earlier test are used.
            app.SignOut();
            Paths.BLServerHostName = app.Server.BaseUrl;
            var authorize = Authorize.Instance;
            // The browser follows no redirect, so the server's answer comes back as the 302
            // itself, with the code in its Location.
            var redirect = await app.Browser.GetAsync(authorize.getAuthorizeUrlForUser("1001", Uri.EscapeDataString("alex.morgan@example.com")));
            Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);

            authorize.handleRedirectURL(redirect.Headers.Location.ToString(), false);

            Assert.True(authorize.isAuthorized());
            Assert.Equal("2001", authorize.getUserID());
            var first = authorize.getAuthForHeader();
            Assert.Equal(HttpStatusCode.OK, (await app.Get("/primeapi/v2/user", first)).StatusCode);

            // With expiresAt a minute in the past, getAuthForHeader has to refresh, so the header
            // differs yet still passes.
            AppFixture.Expire();
            var refreshed = authorize.getAuthForHeader(false);

            Assert.NotEqual(first, refreshed);
            Assert.Equal(HttpStatusCode.OK, (await app.Get("/primeapi/v2/user", refreshed)).StatusCode);

            await authorize.signOutAsync(authorize.GetAuthToken(true), authorize.GetAuthToken(false));
            // A 401 for the refreshed token shows the revoke reached the server.
            Assert.Equal(HttpStatusCode.Unauthorized, (await app.Get("/primeapi/v2/user", refreshed)).StatusCode);
        }
    }
}
