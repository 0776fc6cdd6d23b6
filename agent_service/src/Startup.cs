/*
 * Sets up the agent service's web host from Program.AppSettings. JSON keeps property names as
 * declared and writes enums as their names. Swagger is registered and served only when
 * EnableSwagger is true.
 */
using System.Text.Json.Serialization;
using lw.system.net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;

namespace agent_service {
    /// <summary>
    /// The web host's services and pipeline: the controllers behind basic authentication against
    /// the stored credentials (none stored: no check), and Swagger when enabled.
    /// </summary>
    public class Startup {
        public void ConfigureServices(IServiceCollection services) {
            var settings = Program.AppSettings;
            services.AddControllers()
                .AddJsonOptions(options => {
                    // A null policy keeps the C# property names unchanged instead of turning them
                    // to camelCase.
                    options.JsonSerializerOptions.PropertyNamingPolicy = null;
                    options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
                });
            services.AddBasicAuthentication("agent-service", settings.AuthUsername, settings.AuthPassword);
            // EnableSwagger is nullable, so null leaves Swagger off here and in Configure alike.
            if (settings.EnableSwagger == true) {
                services.AddSwaggerGen(options => options.SwaggerDoc("v1", new OpenApiInfo { Title = "agent-service", Version = "v1" }));
            }
        }

        public void Configure(IApplicationBuilder app) {
            if (Program.AppSettings.EnableSwagger == true) {
                app.UseSwagger();
                app.UseSwaggerUI();
            }
            // Routing must come before authentication and authorization, and those before the
            // endpoints, so that [Authorize] on the controllers is checked for the route that
            // matched.
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
