using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Shift4Proxy
{
    public class Startup
    {
        /// <summary>
        /// Must match the "AllowCORS" name in the controllers' EnableCors attributes.
        /// </summary>
        readonly string MyAllowSpecificOrigins = "AllowCORS";

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        //// This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddCors(option =>
            {
                // AllowCredentials cannot be combined with any-origin, so only the one configured
                // origin is allowed.
                option.AddPolicy(MyAllowSpecificOrigins, builder => builder.WithOrigins(Configuration["BRIVEREXBaseUrl"] ).AllowAnyMethod().AllowAnyHeader().AllowCredentials());
            });
            // Newtonsoft binding makes [FromBody] object a JToken, which the controllers' ToString
            // and terminalId rewrite rely on.
            services.AddControllers().AddNewtonsoftJson();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            app.UseRouting();
            app.UseAuthorization();
            // UseCors must stay between UseRouting and UseEndpoints to apply to the routed
            // controller endpoints.
            app.UseCors(options => options.WithOrigins(Configuration["BRIVEREXBaseUrl"]).AllowAnyHeader().AllowAnyMethod().AllowCredentials());
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }
    }
}
