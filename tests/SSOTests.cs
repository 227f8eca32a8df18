/*
 * Drives the example site over HTTP, picking each action with the do query value, and checks the
 * page text and the DRAVOMEX cookie it sets. Cookies and redirects are handled by hand, so each
 * test controls exactly what is sent and reads Set-Cookie itself. Tests needing a live session
 * first sign in at the portal and take the token from its auto-submitting form.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    // Needs the example (http://localhost:8080/) and the sign-in stand-in (http://localhost:8090/), as ./start
    // serves them; requests carry cookies and a Referer as a browser sends them.
    public class SSOTests
    {
        private const string Example = "http://localhost:8080/Default.aspx?";
        /// <summary>
        /// With UseCookies off, the Cookie header added in Send goes out exactly as given and no
        /// container stores replies; redirects are returned, not followed.
        /// </summary>
        private static HttpClient client = new HttpClient(new HttpClientHandler() { UseCookies = false, AllowAutoRedirect = false });

        private static HttpResponseMessage Send(string url, string cookie, string referer, string form)
        {
            HttpRequestMessage request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, url);
            if (cookie != null)
                request.Headers.Add("Cookie", cookie);
            if (referer != null)
                request.Headers.Referrer = new Uri(referer);
            if (form != null)
                request.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
            return client.SendAsync(request).Result;
        }

        private static string Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result.TrimEnd();
        }

        private static DateTime? CookieExpires(HttpResponseMessage response, string token)
        {
            // Returns null when no DRAVOMEX cookie is set, which tests use to assert none was
            // issued. A present cookie must carry the token, path / and an expiry, in that order.
            string cookie = response.Headers.Contains("Set-Cookie") ? response.Headers.GetValues("Set-Cookie").FirstOrDefault(c => c.StartsWith("DRAVOMEX=")) : null;
            if (cookie == null)
                return null;
            Assert.StartsWith("DRAVOMEX=" + token + "; path=/; expires=", cookie);
            // The expires date is turned into UTC for comparison with DateTime.UtcNow; a date in
            // the past means the cookie is being deleted.
            return DateTime.Parse(cookie.Substring(cookie.IndexOf("expires=") + 8)).ToUniversalTime();
        }

        private static string SignIn()
        {
            string page = Body(Send("http://localhost:8090/signin?ru=example", null, null, "SSOID=asha.k&Password=asha-pass"));
            // The token is the hex UserDetails value on the sign-in page; if sign-in fails there
            // is no match and Groups[1].Value is empty.
            return Regex.Match(page, "name='UserDetails' value='([0-9a-f]+)'").Groups[1].Value;
        }

        [Fact]
        public void LoginPostsToSignIn()
        {
            Assert.Contains("action='http://localhost:8090/signin' method='post'", Body(Send(Example + "do=login", null, null, null)));
            Assert.Contains("action='http://localhost:8090/signin?ru=myapp' method='post'", Body(Send(Example + "do=login&ru=myapp", null, null, null)));
        }

        [Fact]
        public void CreateSessionFromPortal()
        {
            string token = SignIn();
            // The Referer names the portal host the example accepts. The cookie should last about
            // an hour, between 59 and 61 minutes from now.
            HttpResponseMessage response = Send(Example + "do=create&app=example", null, "http://localhost:8090/signin?ru=example", "UserDetails=" + token);
            Assert.Equal("True", Body(response));
            Assert.InRange(CookieExpires(response, token).Value, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
        }

        [Fact]
        public void CreateSessionFromOtherHostOrWithoutToken()
        {
            HttpResponseMessage response = Send(Example + "do=create&app=example", null, "http://127.0.0.1:8090/signin", "UserDetails=abc");
            Assert.Contains("action='http://localhost:8090/signin?ru=example'", Body(response));
            Assert.Null(CookieExpires(response, "abc"));
            Assert.Equal("True", Body(Send(Example + "do=create&app=example&host=127.0.0.1", null, "http://127.0.0.1:8090/signin", "UserDetails=abc")));
            // Without app or a UserDetails field, the form posts to sign-in with no ru.
            Assert.Contains("action='http://localhost:8090/signin'", Body(Send(Example + "do=create", null, "http://localhost:8090/signin", "other=1")));
        }

        [Fact]
        public void AuthenticationAsksService()
        {
            Assert.Equal("True", Body(Send(Example + "do=auth&id=asha.k&password=asha-pass", null, null, null)));
            Assert.Equal("False", Body(Send(Example + "do=auth&id=asha.k&password=wrong", null, null, null)));
        }

        [Fact]
        public void SessionValueFromFormOrCookie()
        {
            string token = SignIn();
            // The output is the user name, then the roles joined by commas. A valid token in the
            // form wins over an unknown cookie.
            Assert.Equal("asha.k Admin,Clerk", Body(Send(Example + "do=session", "DRAVOMEX=" + token, null, null)));
            Assert.Equal("asha.k Admin,Clerk", Body(Send(Example + "do=session", "DRAVOMEX=unknown", null, "UserDetails=" + token)));
            Assert.Equal("no session", Body(Send(Example + "do=session", "DRAVOMEX=unknown", null, null)));
            Assert.Equal("no session", Body(Send(Example + "do=session", null, null, null)));
        }

        [Fact]
        public void UserDetailWithServiceCredentials()
        {
            string page = Body(Send(Example + "do=user&id=asha.k&wsuser=example-ws&wspassword=example-ws-secret", null, null, null));
            Assert.Contains("AadhaarId=999911112222<br>", page);
            Assert.Contains("City=Jaipur<br>", page);
            Assert.Contains("SSOID=asha.k<br>State=Rajasthan<br>TelephoneNumber=0141000001<br>", page);
            // Twenty <br> tags appear, one for each property of SSOUserDetail.
            Assert.Equal(20, Regex.Matches(page, "<br>").Count);
            Assert.Equal("no user", Body(Send(Example + "do=user&id=asha.k&wsuser=example-ws&wspassword=wrong", null, null, null)));
        }

        [Fact]
        public void IncreaseSessionResendsCookie()
        {
            string token = SignIn();
            HttpResponseMessage response = Send(Example + "do=increase", "DRAVOMEX=" + token, null, null);
            Assert.Equal("True", Body(response));
            // Extending resends the same token with a fresh hour-long expiry; an unknown or
            // missing cookie gives False.
            Assert.InRange(CookieExpires(response, token).Value, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
            Assert.Equal("False", Body(Send(Example + "do=increase", "DRAVOMEX=unknown", null, null)));
            Assert.Equal("False", Body(Send(Example + "do=increase", null, null, null)));
        }

        [Fact]
        public void BackToPortalClearsCookie()
        {
            HttpResponseMessage response = Send(Example + "do=back", "DRAVOMEX=tok1; ASP.NET_SessionId=s1", null, null);
            string page = Body(response);
            Assert.Contains("action='http://localhost:8090/sso' method='post'", page);
            // The old token is posted on to the portal's sso page in a userdetails field while its
            // cookie is expired.
            Assert.Contains("name=\"userdetails\" value=\"tok1\"", page);
            Assert.True(CookieExpires(response, "tok1") < DateTime.UtcNow);
            // The ASP.NET session cookie is also re-sent with an expiry, not only the DRAVOMEX
            // one.
            Assert.Contains("ASP.NET_SessionId=s1; path=/; expires=", string.Join("\n", response.Headers.GetValues("Set-Cookie")));
        }

        [Fact]
        public void SignOutClearsCookie()
        {
            HttpResponseMessage response = Send(Example + "do=signout", "DRAVOMEX=tok2", null, null);
            Assert.Contains("action='http://localhost:8090/signout' method='post'", Body(response));
            Assert.True(CookieExpires(response, "tok2") < DateTime.UtcNow);
            response = Send(Example + "do=signout&ru=http://localhost:8080/", "DRAVOMEX=tok3", null, null);
            string page = Body(response);
            // ru reaches the sign-out address URL-encoded, with lower-case hex escapes.
            Assert.Contains("action='http://localhost:8090/signout?ru=http%3a%2f%2flocalhost%3a8080%2f' method='post'", page);
            Assert.Contains("name=\"userdetails\" value=\"tok3\"", page);
            Assert.True(CookieExpires(response, "tok3") < DateTime.UtcNow);
            // Without a cookie, the sign-out form still posts, with an empty userdetails value.
            Assert.Contains("name=\"userdetails\" value=\"\"", Body(Send(Example + "do=signout", null, null, null)));
        }
    }
}
