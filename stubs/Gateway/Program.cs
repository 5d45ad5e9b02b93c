// Stand-in for the payment gateway that the proxy forwards to (the setting UTGUrl).
// It serves just the paths that the proxy calls and computes every answer from the request.
using System;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Shift4Proxy.Gateway
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var tokens = new ConcurrentDictionary<string, bool>();
            var invoices = new ConcurrentDictionary<string, JsonObject>();
            var app = WebApplication.CreateBuilder(args).Build();

            app.MapPost("/api/rest/v1/credentials/accesstoken", async (HttpRequest request) =>
            {
                var answer = await Received(request);
                var token = Guid.NewGuid().ToString();
                tokens[token] = true;
                answer["accessToken"] = token;
                return Results.Json(answer);
            });

            foreach (var operation in new[] { "sale", "authorization", "refund", "capture" })
            {
                app.MapPost("/api/rest/v1/transactions/" + operation, async (HttpRequest request) =>
                {
                    if (!tokens.ContainsKey(request.Headers["AccessToken"].ToString()))
                    {
                        return Error(StatusCodes.Status401Unauthorized, "unknown access token");
                    }
                    var answer = await Received(request);
                    answer["operation"] = operation;
                    var invoice = FindInvoice(answer["body"]);
                    if (invoice != null)
                    {
                        invoices[invoice] = answer;
                    }
                    return Results.Json(answer);
                });
            }

            app.MapMethods("/api/rest/v1/transactions/invoice", new[] { HttpMethods.Get, HttpMethods.Delete }, (HttpRequest request) =>
            {
                if (!tokens.ContainsKey(request.Headers["AccessToken"].ToString()))
                {
                    return Error(StatusCodes.Status401Unauthorized, "unknown access token");
                }
                var invoice = request.Headers["Invoice"].ToString();
                JsonObject answer;
                var found = HttpMethods.IsDelete(request.Method) ? invoices.TryRemove(invoice, out answer) : invoices.TryGetValue(invoice, out answer);
                return found ? Results.Json(answer) : Error(StatusCodes.Status404NotFound, "unknown invoice " + invoice);
            });

            return app;
        }

        private static async Task<JsonObject> Received(HttpRequest request)
        {
            var headers = new JsonObject();
            foreach (var header in request.Headers)
            {
                headers[header.Key] = header.Value.ToString();
            }
            return new JsonObject { ["headers"] = headers, ["body"] = await JsonNode.ParseAsync(request.Body) };
        }

        // The value of the first property named "invoice", at any depth.
        private static string FindInvoice(JsonNode node)
        {
            if (node is JsonObject obj)
            {
                foreach (var property in obj)
                {
                    var found = property.Key == "invoice" ? property.Value?.ToString() : FindInvoice(property.Value);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            else if (node is JsonArray array)
            {
                foreach (var item in array)
                {
                    var found = FindInvoice(item);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        private static IResult Error(int status, string message)
        {
            return Results.Json(new JsonObject { ["error"] = message }, statusCode: status);
        }
    }
}
