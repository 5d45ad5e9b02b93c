/*
 * Serves GET /WeatherForecast with a fixed string produced by a text replace.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Shift4Proxy.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class WeatherForecastController : ControllerBase
    {
        private static readonly string[] Summaries = new[]
        {
            "Freezing", "Bracing", "Chilly", "Cool", "Mild", "Warm", "Balmy", "Hot", "Sweltering", "Scorching"
        };

        private readonly ILogger<WeatherForecastController> _logger;

        public WeatherForecastController(ILogger<WeatherForecastController> logger)
        {
            _logger = logger;
        }

        [HttpGet]
        public string Get()
        {
            // The input and the search literal are identical, so this always returns
            // "terminalId":"012" with no space after the colon.
            return "\"terminalId\":\"002\"".Replace("\"terminalId\":\"002\"", "\"terminalId\":\"012\"");
        }
    }
}
