// Replacement of the maker's web service helper: basic authentication against stored credentials.
#nullable enable

using idunno.Authentication.Basic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Security.Claims;
using System.Threading.Tasks;

namespace lw.system.net
{
    public static class BasicAuthentication
    {
        /// <summary>
        /// [Authorize] asks for these basic credentials; with none stored, it lets every request in.
        /// </summary>
        public static IServiceCollection AddBasicAuthentication(this IServiceCollection services, string realm, string? username, string? password)
        {
            services.AddAuthentication(BasicAuthenticationDefaults.AuthenticationScheme)
                .AddBasic(options =>
                {
                    options.Realm = realm;
                    options.Events = new BasicAuthenticationEvents
                    {
                        OnValidateCredentials = context =>
                        {
                            if (context.Username == username && context.Password == password)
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
                if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
                    options.DefaultPolicy = new AuthorizationPolicyBuilder().RequireAssertion(_ => true).Build();
            });
            return services;
        }
    }
}
