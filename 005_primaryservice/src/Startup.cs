using System.Security.Claims;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using idunno.Authentication.Basic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace primary_service;

/// <summary>
/// The web host's services and pipeline: the controllers behind basic authentication against the
/// stored credentials (none stored: no check), and Swagger when enabled.
/// </summary>
public class Startup
{
    public void ConfigureServices(IServiceCollection services)
    {
        var settings = Program.AppSettings!;
        services.AddControllers()
            .AddJsonOptions(options =>
            {
                options.JsonSerializerOptions.PropertyNamingPolicy = null;
                options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
            });
        services.AddAuthentication(BasicAuthenticationDefaults.AuthenticationScheme)
            .AddBasic(options =>
            {
                options.Realm = "primary-service";
                options.Events = new BasicAuthenticationEvents
                {
                    OnValidateCredentials = context =>
                    {
                        if (context.Username == settings.AuthUsername && context.Password == settings.AuthPassword)
                        {
                            context.Principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, context.Username) }, context.Scheme.Name));
                            context.Success();
                        }
                        return Task.CompletedTask;
                    }
                };
            });
        services.AddAuthorization(options =>
        {
            if (string.IsNullOrEmpty(settings.AuthUsername) && string.IsNullOrEmpty(settings.AuthPassword))
            {
                options.DefaultPolicy = new AuthorizationPolicyBuilder().RequireAssertion(_ => true).Build();
            }
        });
        if (settings.EnableSwagger == true)
        {
            services.AddSwaggerGen();
        }
    }

    public void Configure(IApplicationBuilder app)
    {
        if (Program.AppSettings!.EnableSwagger == true)
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseEndpoints(endpoints => endpoints.MapControllers());
    }
}
