/*
 * Forwards payment transaction calls to the upstream service at the UTGUrl setting, each action
 * targeting the upstream path that matches its own route. Sale, authorization, refund and capture
 * take a JSON body, swap a fixed terminalId literal for the configured TerminalId, and POST it;
 * the invoice route is read with GET or removed with DELETE and sends no body. Every action copies
 * an allow-list of request headers onto a fresh HttpClient, then returns the upstream JSON with
 * the upstream status code. Nothing is shared between calls except the injected configuration.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace Shift4Proxy.Controllers
{   
    /// <summary>
    /// There is no class-level route, so each action declares its full path; the CORS policy name
    /// matches the one registered in Startup, which admits only the BRIVEREXBaseUrl origin.
    /// </summary>
    [ApiController]
    [EnableCors("AllowCORS")]
    public class TransactionsController : ControllerBase
    {
        /// <summary>
        /// Source of UTGUrl and TerminalId, looked up on every request rather than cached.
        /// </summary>
        private IConfiguration Configuration;

        public TransactionsController(IConfiguration config)
        {
            Configuration = config;
        }

        /// <summary>
        /// Startup registers AddNewtonsoftJson, so the body binds as a JSON token and
        /// obj.ToString() below yields JSON text.
        /// </summary>
        [HttpPost]  
        [Route("api/rest/v1/transactions/sale")]
        public async Task<object> sale([FromBody] object obj)
        {
            Console.WriteLine("test1");
            string response = "";
            try
            {
                // A new handler and client are built per call and disposed when the action
                // returns, so default headers added below never carry over to another request.
                using (var httpClientHandler = new HttpClientHandler())
                {
                    using (var client = new HttpClient(httpClientHandler))
                    {
                        //BRIVEREX system sends a null header so its not added to the briverex request reference
                        var filter = new List<string>();
                        filter.Add("interfaceversion");
                        filter.Add("interfacename");
                        filter.Add("companyname");
                        filter.Add("accesstoken");
                        foreach (var item in HttpContext.Request.Headers)
                        {
                            // Lowercasing makes the lookup ignore case, and the header keeps the
                            // caller's casing when forwarded; only the first value of a
                            // multi-valued header is sent, and any header outside the list, such
                            // as Cookie or Authorization, is dropped.
                            if (filter.Contains(item.Key.ToLower()))
                            {
                                client.DefaultRequestHeaders.Add(item.Key, item.Value[0]);
                            }
                        }
                        var json = obj.ToString();
                        // The replace is plain text, not JSON-aware, and matches only the exact
                        // spacing of the indented token output, one space after the colon. For
                        // example, with TerminalId set to 7, "terminalId": "002" is sent as
                        // "terminalId": "7"; any other terminalId value passes through unchanged,
                        // and a missing setting yields an empty string.
                        json = json.Replace("\"terminalId\": \"002\"", "\"terminalId\": \""+Configuration["TerminalId"]+"\"");
                        //Sending request to find web api POST action method  
                        var content = new StringContent(json, Encoding.Default, "application/json");
                        // The path mirrors this action's route under the UTGUrl base.
                        var result = await client.PostAsync(Configuration["UTGUrl"] + "/api/rest/v1/transactions/sale", content);
                        // Parsing lets the reply go back as JSON through the MVC formatter; a
                        // non-JSON upstream body throws here.
                        var answer = JsonConvert.DeserializeObject<object>(await result.Content.ReadAsStringAsync());
                        // HttpClient does not throw on error statuses, so upstream 4xx and 5xx
                        // replies reach the caller with their body rather than as exceptions.
                        return StatusCode((int)result.StatusCode, answer);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from the upstream call or parsing are wrapped and rethrown, leaving the
                // framework to produce the error response.
                throw new Exception(response, ex);
            }
        }

        /// <summary>
        /// Follows the same steps as sale: allow-listed headers, terminalId swap, then a POST to
        /// the matching upstream path.
        /// </summary>
        [HttpPost]
        [Route("api/rest/v1/transactions/authorization")]
        public async Task<object> authorization([FromBody] object obj)
        {
            try
            {
                
                using (var httpClientHandler = new HttpClientHandler())
                {
                    using (var client = new HttpClient(httpClientHandler))
                    {
                        //BRIVEREX system sends a null header so its not added to the briverex request reference
                        var filter = new List<string>();
                        filter.Add("interfaceversion");
                        filter.Add("interfacename");
                        filter.Add("companyname");
                        filter.Add("accesstoken");
                        foreach (var item in HttpContext.Request.Headers)
                        {
                            if (filter.Contains(item.Key.ToLower()))
                            {
                                client.DefaultRequestHeaders.Add(item.Key, item.Value[0]);
                            }
                        }
                        var json = obj.ToString();
                        json = json.Replace("\"terminalId\": \"002\"", "\"terminalId\": \"" + Configuration["TerminalId"] + "\"");
                        //Sending request to find web api POST action method  
                        var content = new StringContent(json, Encoding.Default, "application/json");

                        var result = await client.PostAsync(Configuration["UTGUrl"] + "/api/rest/v1/transactions/authorization", content);
                        var answer = JsonConvert.DeserializeObject<object>(await result.Content.ReadAsStringAsync());
                        return StatusCode((int)result.StatusCode, answer);
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrowing leaves the framework's unhandled-error handling to produce the
                // response.
                throw ex;
            }
        }

        /// <summary>
        /// Identical to authorization except for the upstream refund path it posts to.
        /// </summary>
        [HttpPost]
        [Route("api/rest/v1/transactions/refund")]
        public async Task<object> refund([FromBody] object obj)
        {
            try
            {

                using (var httpClientHandler = new HttpClientHandler())
                {
                    using (var client = new HttpClient(httpClientHandler))
                    {
                        //BRIVEREX system sends a null header so its not added to the briverex request reference
                        var filter = new List<string>();
                        filter.Add("interfaceversion");
                        filter.Add("interfacename");
                        filter.Add("companyname");
                        filter.Add("accesstoken");
                        foreach (var item in HttpContext.Request.Headers)
                        {
                            if (filter.Contains(item.Key.ToLower()))
                            {
                                client.DefaultRequestHeaders.Add(item.Key, item.Value[0]);
                            }
                        }
                        var json = obj.ToString();
                        json = json.Replace("\"terminalId\": \"002\"", "\"terminalId\": \"" + Configuration["TerminalId"] + "\"");
                        //Sending request to find web api POST action method  
                        var content = new StringContent(json, Encoding.Default, "application/json");

                        var result = await client.PostAsync(Configuration["UTGUrl"] + "/api/rest/v1/transactions/refund", content);
                        var answer = JsonConvert.DeserializeObject<object>(await result.Content.ReadAsStringAsync());
                        return StatusCode((int)result.StatusCode, answer);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Only the target path differs, so any change to header handling or the terminalId swap
        /// must be repeated in every POST action.
        /// </summary>
        [HttpPost]
        [Route("api/rest/v1/transactions/capture")]
        public async Task<object> capture([FromBody] object obj)
        {
            try
            {

                using (var httpClientHandler = new HttpClientHandler())
                {
                    using (var client = new HttpClient(httpClientHandler))
                    {
                        //BRIVEREX system sends a null header so its not added to the briverex request reference
                        var filter = new List<string>();
                        filter.Add("interfaceversion");
                        filter.Add("interfacename");
                        filter.Add("companyname");
                        filter.Add("accesstoken");
                        foreach (var item in HttpContext.Request.Headers)
                        {
                            if (filter.Contains(item.Key.ToLower()))
                            {
                                client.DefaultRequestHeaders.Add(item.Key, item.Value[0]);
                            }
                        }
                        var json = obj.ToString();
                        json = json.Replace("\"terminalId\": \"002\"", "\"terminalId\": \"" + Configuration["TerminalId"] + "\"");
                        //Sending request to find web api POST action method  
                        var content = new StringContent(json, Encoding.Default, "application/json");

                        var result = await client.PostAsync(Configuration["UTGUrl"] + "/api/rest/v1/transactions/capture", content);
                        var answer = JsonConvert.DeserializeObject<object>(await result.Content.ReadAsStringAsync());
                        return StatusCode((int)result.StatusCode, answer);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Handles DELETE on the invoice route with no request body, so nothing is rewritten; the
        /// invoice can only reach the upstream through the forwarded headers.
        /// </summary>
        [HttpDelete]
        [Route("api/rest/v1/transactions/invoice")]
        public async Task<object> _void()
        {
            try
            {

                using (var httpClientHandler = new HttpClientHandler())
                {
                    using (var client = new HttpClient(httpClientHandler))
                    {
                        var filter = new List<string>();
                        filter.Add("interfaceversion");
                        filter.Add("interfacename");
                        filter.Add("companyname");
                        filter.Add("accesstoken");
                        // invoice joins the allow-list only in the two invoice actions, so that
                        // header is forwarded on this route alone.
                        filter.Add("invoice");
                        foreach (var item in HttpContext.Request.Headers)
                        {
                            if (filter.Contains(item.Key.ToLower()))
                            {
                                client.DefaultRequestHeaders.Add(item.Key, item.Value[0]);
                            }
                        }                        
                        // DeleteAsync sends no content; the upstream reply is still parsed and
                        // returned with its status code.
                        var result = await client.DeleteAsync(Configuration["UTGUrl"] + "/api/rest/v1/transactions/invoice");
                        var answer = JsonConvert.DeserializeObject<object>(await result.Content.ReadAsStringAsync());
                        return StatusCode((int)result.StatusCode, answer);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// GET counterpart on the same route: it forwards the same five headers and returns the
        /// upstream reply with only JSON re-parsing.
        /// </summary>
        [HttpGet]
        [Route("api/rest/v1/transactions/invoice")]
        public async Task<object> _getinvoicedetails()
        {
            try
            {

                using (var httpClientHandler = new HttpClientHandler())
                {
                    using (var client = new HttpClient(httpClientHandler))
                    {
                        //BRIVEREX system sends a null header so its not added to the briverex request reference
                        var filter = new List<string>();
                        filter.Add("interfaceversion");
                        filter.Add("interfacename");
                        filter.Add("companyname");
                        filter.Add("accesstoken");
                        filter.Add("invoice");
                        foreach (var item in HttpContext.Request.Headers)
                        {
                            if (filter.Contains(item.Key.ToLower()))
                            {
                                client.DefaultRequestHeaders.Add(item.Key, item.Value[0]);
                            }
                        }
                        // The incoming query string is not appended, so only headers reach the
                        // upstream.
                        var result = await client.GetAsync(Configuration["UTGUrl"] + "/api/rest/v1/transactions/invoice");
                        var answer = JsonConvert.DeserializeObject<object>(await result.Content.ReadAsStringAsync());
                        return StatusCode((int)result.StatusCode, answer);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
