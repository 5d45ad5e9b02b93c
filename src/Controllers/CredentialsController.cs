/*
 * Relays credential requests to the upstream service whose base address comes from the UTGUrl
 * setting. Each action builds its own HttpClient, posts the incoming JSON body, and answers with
 * the upstream body and status code. The only state is the injected configuration, and nothing is
 * kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace Shift4Proxy.Controllers
{
    [Route("api/rest/v1/credentials/[action]")]
    [ApiController]
    [EnableCors("AllowCORS")]
    public class CredentialsController : ControllerBase
    {
        private IConfiguration Configuration;

        public CredentialsController(IConfiguration config)
        {
            Configuration = config;
        }
        [HttpPost]
        public async Task<object> accesstoken([FromBody] object obj)
        {
            string response = "";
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
                        // Names are lowercased before the lookup, so matching ignores case, while
                        // the forwarded header keeps the caller's casing and only its first value;
                        // unlike the transaction routes, no accesstoken header is forwarded here.
                        foreach (var item in HttpContext.Request.Headers)
                        {
                            if (filter.Contains(item.Key.ToLower()))
                            {
                                client.DefaultRequestHeaders.Add(item.Key, item.Value[0]);
                            }
                        }

                        //Sending request to find web api POST action method  
                        var content = new StringContent(obj.ToString(), Encoding.Default, "application/json");

                        var result = await client.PostAsync(Configuration["UTGUrl"] + "/api/rest/v1/credentials/accesstoken", content);
                        response = await result.Content.ReadAsStringAsync();
                        // The upstream body is parsed only so it can go back out as JSON; a
                        // non-JSON body throws here and reaches the catch below.
                        var answer = JsonConvert.DeserializeObject<object>(response);
                        return StatusCode((int)result.StatusCode, answer);
                    }
                }
            }
            catch (Exception ex)
            {
                // The wrapped exception's message is the raw upstream body when reading succeeded,
                // or empty if the failure came before it.
                throw new Exception(response, ex);
            }
        }

        /// <summary>
        /// With no verb attribute this action answers any HTTP method on its route; it copies no
        /// request headers and posts the body to the same upstream accesstoken path as the action
        /// above.
        /// </summary>
        public async Task<object> sale([FromBody] object obj)
        {
            string response = "";
            try
            {
                using (var httpClientHandler = new HttpClientHandler())
                {
                    using (var client = new HttpClient(httpClientHandler))
                    {
                        var content = new StringContent(obj.ToString(), Encoding.Default, "application/json");

                        var result = await client.PostAsync(Configuration["UTGUrl"] + "/api/rest/v1/credentials/accesstoken", content);
                        response = await result.Content.ReadAsStringAsync();
                        var answer = JsonConvert.DeserializeObject<object>(response);
                        return StatusCode((int)result.StatusCode, answer);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(response, ex);
            }
        }
    }
}
