/*
 * Drives CallHelper through an HttpClient built on RecordingHandler, so no network is used. Each
 * test sets a status and body to answer, or an exception to throw, and makes one call. It then
 * checks the captured request and what landed in the HttpMessage or the token result. The last two
 * tests use no HTTP: one works on JSON parsed to ExpandoObject, the other on HttpMessage.Clone.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TORLANEX.PublicApiDemoForm.Models;
using Xunit;

namespace TORLANEX.PublicApiDemoForm.Tests
{
    public class CallHelperTests
    {
        /// <summary>
        /// Records the request and its body, then gives the set answer or throws the set failure.
        /// </summary>
        private class RecordingHandler : HttpMessageHandler
        {
            private readonly HttpStatusCode status;
            private readonly string answer;
            private readonly Exception failure;

            public RecordingHandler(HttpStatusCode status, string answer, Exception failure = null)
            {
                this.status = status;
                this.answer = answer;
                this.failure = failure;
            }

            public HttpRequestMessage Request { get; private set; }

            public string Body { get; private set; }

            /// <summary>
            /// Records the request and reads its body before throwing, so a failing test can still
            /// inspect what was sent.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Request = request;
                Body = request.Content == null ? null : await request.Content.ReadAsStringAsync();
                if (failure != null)
                {
                    throw failure;
                }

                // The answer is given whatever the status, so a refused log-on still has a JSON
                // body to parse.
                return new HttpResponseMessage(status) { Content = new StringContent(answer, Encoding.UTF8) };
            }
        }

        [Fact]
        public void SendPostsBodyAndHeadersAndFillsTheAnswer()
        {
            var handler = new RecordingHandler(HttpStatusCode.OK, @"{""IsError"":false}");
            var message = new HttpMessage();
            // Default rows 0 and 1 are the token and culture headers, as the later asserts on
            // their titles show.
            message.RequestHeaders[0].HeaderValue = "token";
            message.RequestHeaders[1].HeaderValue = "en-US";

            // The callback returns the raw body only on success, so result stays unformatted while
            // Response holds the indented form asserted below.
            var result = CallHelper.SendHttpMessage(message, new HttpClient(handler), (body, success) => success ? body : null);

            Assert.Equal(HttpMethod.Post, handler.Request.Method);
            Assert.Equal("application/json", handler.Request.Content.Headers.ContentType.MediaType);
            // The default body is not empty, which is why the call goes as POST here.
            Assert.Equal(message.RequestBody, handler.Body);
            Assert.Equal("token", handler.Request.Headers.GetValues("Authentication-Token").Single());
            Assert.Equal("en-US", handler.Request.Headers.GetValues("CultureName").Single());
            Assert.Equal(@"{""IsError"":false}", result);
            Assert.Equal("{" + Environment.NewLine + @"  ""IsError"": false" + Environment.NewLine + "}", message.Response);
            Assert.Equal("200 OK", message.Messages);
            Assert.NotEqual(default(DateTime), message.RunDate);
        }

        [Fact]
        public void SendWithoutBodyGoesAsGetWithNoContent()
        {
            var handler = new RecordingHandler(HttpStatusCode.OK, "not json");
            // An empty body switches to GET; a null callback is accepted, and a non-JSON answer is
            // stored in Response unchanged.
            var message = new HttpMessage { RequestBody = "" };

            CallHelper.SendHttpMessage(message, new HttpClient(handler), null);

            Assert.Equal(HttpMethod.Get, handler.Request.Method);
            Assert.Null(handler.Request.Content);
            Assert.Equal("not json", message.Response);
        }

        [Fact]
        public void SendWithoutUrlThrows()
        {
            var message = new HttpMessage { Url = "" };

            // Assert.Throws matches the exact type, so the helper must throw a plain Exception,
            // not a subclass.
            var error = Assert.Throws<Exception>(() => CallHelper.SendHttpMessage(message, new HttpClient(), null));

            Assert.Equal("The request URL is not set", error.Message);
        }

        [Fact]
        public void SendToUnreachableServerGivesNullAndTheReason()
        {
            var handler = new RecordingHandler(HttpStatusCode.OK, "", new HttpRequestException("Connection refused"));
            // Messages starts out set, so the test proves the failure text replaces it.
            var message = new HttpMessage { Messages = "200 OK" };

            // The handler throws the HttpRequestException; the helper catches it, returns null and
            // writes the reason into Messages.
            var result = CallHelper.SendHttpMessage(message, new HttpClient(handler), (body, success) => body);

            Assert.Null(result);
            Assert.Equal("Exception processing http call: 'Connection refused'!", message.Messages);
        }

        [Fact]
        public void LogOnReadsTokenAndExpiresWithEscapedCredentials()
        {
            var handler = new RecordingHandler(HttpStatusCode.OK,
                @"{""IsError"":false,""Errors"":[],""Data"":{""Token"":""abc"",""Expires"":""2026-12-14T21:00:00Z""}}");

            var token = CallHelper.SendAuthenticationMessage(new HttpClient(handler), "http://localhost:1900/api/", "a+b@x.org", "p&w d");

            Assert.Equal("/api/logon/getauthenticationtoken", handler.Request.RequestUri.AbsolutePath);
            // Worked example of escaping: plus becomes %2B, the at sign %40, the ampersand %26 and
            // the space %20, so each credential stays a single query value.
            Assert.Equal("?email=a%2Bb%40x.org&password=p%26w%20d", handler.Request.RequestUri.Query);
            Assert.Equal("abc", token.Token);
            // Expires is compared in UTC, so the test passes in any local time zone.
            Assert.Equal(new DateTime(2026, 12, 14, 21, 0, 0, DateTimeKind.Utc), token.Expires.ToUniversalTime());
            Assert.Null(token.AuthResultMessage);
        }

        [Fact]
        public void LogOnRefusedGivesTheFirstError()
        {
            var handler = new RecordingHandler(HttpStatusCode.Unauthorized,
                @"{""IsError"":true,""Errors"":[{""Code"":401,""Message"":""Wrong e-mail or password""}]}");

            // A 401 answer is still parsed: the first listed error's code and message make up
            // AuthResultMessage, and Token stays null.
            var token = CallHelper.SendAuthenticationMessage(new HttpClient(handler), "http://localhost:1900/api/", "a@x.org", "");

            Assert.Null(token.Token);
            Assert.Equal("Error code: 401, Auth error: 'Wrong e-mail or password'", token.AuthResultMessage);
        }

        [Fact]
        public void ThrowErrorFromResultThrowsOnlyForAListedError()
        {
            var failed = JsonConvert.DeserializeObject<ExpandoObject>(
                @"{""IsError"":true,""Errors"":[{""Code"":400,""Message"":""Unknown EntityType""}]}");
            var passed = JsonConvert.DeserializeObject<ExpandoObject>(@"{""IsError"":false,""Errors"":[]}");

            // IsError with a listed error throws with the code and description; IsError false with
            // an empty list returns quietly.
            var error = Assert.Throws<Exception>(() => CallHelper.ThrowErrorFromResult(failed));
            CallHelper.ThrowErrorFromResult(passed);

            Assert.Equal("Error code: 400, error description: Unknown EntityType", error.Message);
        }

        [Fact]
        public void CloneHoldsItsOwnCopyOfTheSourceHeaders()
        {
            var message = new HttpMessage
            {
                Url = "http://localhost:1900/api/PublicApi/GetEntityListByQuery?page=2",
                Messages = "200 OK",
                RunDate = new DateTime(2026, 12, 14, 20, 0, 0)
            };
            // Dropping the third header shows that the clone copies the current rows rather than a
            // default set.
            message.RequestHeaders.RemoveAt(2);
            message.RequestHeaders[0].HeaderValue = "old";

            var clone = message.Clone();
            // Changed after cloning; the clone keeps the old value, so its header rows are its own
            // copies.
            message.RequestHeaders[0].HeaderValue = "new";

            Assert.Equal(new[] { "Authentication-Token", "CultureName" }, clone.RequestHeaders.Select(h => h.HeaderTitle));
            Assert.Equal("old", clone.RequestHeaders[0].HeaderValue);
            // ToString gives the run date in brackets, the URL's query part and the status
            // message.
            Assert.Equal($"[{message.RunDate}] ?page=2 - 200 OK", clone.ToString());
        }
    }
}
