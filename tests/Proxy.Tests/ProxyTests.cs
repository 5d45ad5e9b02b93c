using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Shift4Proxy.Tests
{
    // The proxy as Program and Startup join it, forwarding to the gateway stand-in on a loopback port.
    public class ProxyFixture : IAsyncLifetime
    {
        public WebApplication Gateway;
        public WebApplicationFactory<Program> Proxy;

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS pick a free port, so the real address is only known once
            // StartAsync has bound it.
            Gateway = Shift4Proxy.Gateway.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await Gateway.StartAsync();
            // This must come after StartAsync, since Urls holds the bound port only then.
            Proxy = WithGateway(Gateway.Urls.First());
        }

        /// <summary>
        /// This is static and public so a test can build a second proxy aimed at another address.
        /// TerminalId T42 is the value the transaction tests expect in the forwarded body.
        /// </summary>
        public static WebApplicationFactory<Program> WithGateway(string url)
        {
            return new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder.ConfigureAppConfiguration((context, config) =>
                config.AddInMemoryCollection(new Dictionary<string, string> { ["UTGUrl"] = url, ["TerminalId"] = "T42" })));
        }

        public async Task DisposeAsync()
        {
            Proxy.Dispose();
            await Gateway.DisposeAsync();
        }
    }

    /// <summary>
    /// One fixture serves the whole class, so every test shares the same gateway and its token and
    /// invoice maps. Each test therefore uses its own invoice value (G1, D1, or the operation name)
    /// so the tests cannot see each other's transactions.
    /// </summary>
    public class ProxyTests : IClassFixture<ProxyFixture>
    {
        private readonly HttpClient client;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own client on the
        /// shared proxy.
        /// </summary>
        public ProxyTests(ProxyFixture fixture)
        {
            client = fixture.Proxy.CreateClient();
        }

        /// <summary>
        /// Most calls expect 200; this overload supplies that status.
        /// </summary>
        private Task<JObject> Send(HttpMethod method, string path, string body, params (string Name, string Value)[] headers)
        {
            return Send(HttpStatusCode.OK, method, path, body, headers);
        }

        /// <summary>
        /// The status is asserted before parsing, and every answer must be a JSON object or
        /// JObject.Parse throws. A null body sends no content, as the GET and DELETE invoice calls
        /// need.
        /// </summary>
        private async Task<JObject> Send(HttpStatusCode status, HttpMethod method, string path, string body, params (string Name, string Value)[] headers)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            foreach (var header in headers)
            {
                request.Headers.Add(header.Name, header.Value);
            }
            var response = await client.SendAsync(request);
            Assert.Equal(status, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        private async Task<string> Token()
        {
            return (string)(await Send(HttpMethod.Post, "api/rest/v1/credentials/accesstoken", "{}"))["accessToken"];
        }

        private Task<JObject> Transaction(string operation, string token, string invoice)
        {
            var body = "{\"transaction\":{\"invoice\":\"" + invoice + "\"},\"device\":{\"terminalId\":\"002\"}}";
            return Send(HttpMethod.Post, "api/rest/v1/transactions/" + operation, body, ("AccessToken", token));
        }

        [Fact]
        public async Task AccessTokenForwardsOnlyTheFilteredHeaders()
        {
            var answer = await Send(HttpMethod.Post, "api/rest/v1/credentials/accesstoken", "{\"clientGuid\":\"g1\"}",
                ("InterfaceVersion", "1"), ("InterfaceName", "Front"), ("CompanyName", "Shop"), ("X-Other", "no"));

            Assert.False(string.IsNullOrEmpty((string)answer["accessToken"]));
            Assert.Equal("g1", (string)answer["body"]["clientGuid"]);
            Assert.Equal("Front", (string)answer["headers"]["InterfaceName"]);
            Assert.Equal("Shop", (string)answer["headers"]["CompanyName"]);
            Assert.Null(answer["headers"]["X-Other"]);
        }

        [Fact]
        public async Task CredentialsSaleForwardsTheBodyToAccessTokenWithoutHeaders()
        {
            var answer = await Send(HttpMethod.Post, "api/rest/v1/credentials/sale", "{\"clientGuid\":\"g2\"}", ("InterfaceName", "Front"));

            Assert.False(string.IsNullOrEmpty((string)answer["accessToken"]));
            Assert.Equal("g2", (string)answer["body"]["clientGuid"]);
            Assert.Null(answer["headers"]["InterfaceName"]);
        }

        [Theory]
        [InlineData("sale")]
        [InlineData("authorization")]
        [InlineData("refund")]
        [InlineData("capture")]
        public async Task TransactionsPutTheTerminalIdInPlaceAndForwardTheAccessToken(string operation)
        {
            var token = await Token();

            // The operation name doubles as the invoice, so the four theory runs keep four
            // separate invoice entries.
            var answer = await Transaction(operation, token, operation);

            Assert.Equal(operation, (string)answer["operation"]);
            Assert.Equal(token, (string)answer["headers"]["AccessToken"]);
            Assert.Equal("T42", (string)answer["body"]["device"]["terminalId"]);
            var refused = await Send(HttpStatusCode.Unauthorized, HttpMethod.Post, "api/rest/v1/transactions/" + operation, "{}", ("AccessToken", "unknown"));
            Assert.Equal("unknown access token", (string)refused["error"]);
        }

        [Fact]
        public async Task GetInvoiceAnswersTheKeptTransaction()
        {
            var token = await Token();
            await Transaction("sale", token, "G1");

            var answer = await Send(HttpMethod.Get, "api/rest/v1/transactions/invoice", null, ("AccessToken", token), ("Invoice", "G1"));

            Assert.Equal("sale", (string)answer["operation"]);
            Assert.Equal("G1", (string)answer["body"]["transaction"]["invoice"]);
        }

        /// <summary>
        /// DELETE removes the kept answer, so the next GET and the repeated DELETE both expect 404.
        /// </summary>
        [Fact]
        public async Task DeleteInvoiceVoidsTheTransaction()
        {
            var token = await Token();
            await Transaction("sale", token, "D1");

            var voided = await Send(HttpMethod.Delete, "api/rest/v1/transactions/invoice", null, ("AccessToken", token), ("Invoice", "D1"));
            var after = await Send(HttpStatusCode.NotFound, HttpMethod.Get, "api/rest/v1/transactions/invoice", null, ("AccessToken", token), ("Invoice", "D1"));
            await Send(HttpStatusCode.NotFound, HttpMethod.Delete, "api/rest/v1/transactions/invoice", null, ("AccessToken", token), ("Invoice", "D1"));

            Assert.Equal("D1", (string)voided["body"]["transaction"]["invoice"]);
            Assert.Equal("unknown invoice D1", (string)after["error"]);
        }

        [Fact]
        public async Task WeatherForecastAnswersTheReplacedTerminal()
        {
            // GetStringAsync throws on a non-success status, so this also asserts that the call
            // succeeds.
            Assert.Equal("\"terminalId\":\"012\"", await client.GetStringAsync("WeatherForecast"));
        }

        [Theory]
        [InlineData("http://localhost:4200", true)]
        [InlineData("http://elsewhere.test", false)]
        public async Task CorsAllowsOnlyTheFrontEndOrigin(string origin, bool allowed)
        {
            // This is a CORS preflight; only an allowed origin gets Access-Control-Allow-Origin
            // back.
            var request = new HttpRequestMessage(HttpMethod.Options, "api/rest/v1/transactions/sale");
            request.Headers.Add("Origin", origin);
            request.Headers.Add("Access-Control-Request-Method", "POST");

            var response = await client.SendAsync(request);

            Assert.Equal(allowed, response.Headers.Contains("Access-Control-Allow-Origin"));
        }

        [Fact]
        public async Task EmptyBodyIsRejected()
        {
            var response = await client.PostAsync("api/rest/v1/transactions/sale", new StringContent("", Encoding.UTF8, "application/json"));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        [Fact]
        public async Task GatewayThatDoesNotAnswerFailsTheCall()
        {
            // A separate factory points at loopback port 1, where no gateway is started, and the
            // using block disposes it.
            using (var proxy = ProxyFixture.WithGateway("http://127.0.0.1:1"))
            {
                // Assert.ThrowsAsync matches the exact type, so the failure must surface as a
                // plain Exception with the connection error as its inner exception.
                var error = await Assert.ThrowsAsync<Exception>(() => proxy.CreateClient().PostAsync("api/rest/v1/transactions/sale", new StringContent("{}", Encoding.UTF8, "application/json")));

                Assert.IsType<HttpRequestException>(error.InnerException);
            }
        }
    }
}
