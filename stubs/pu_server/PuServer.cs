// Stand-in for the PU (package updater) server: HTTP on the address and port of its command line, basic
// authentication with its username and password, keeping packages, configurations and call-home records as
// JSON files under $HOST_STANDIN/pu-server.
//   pu-server /Address 127.0.0.1 /Port 9073 /Username test /Password correct
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using fpa_model;
using lw.arg_parser;
using lw.log;
using lw.system.text.json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using pu_model;

namespace pu_server
{
    public class ServerArgs
    {
        public string Address { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 9073;
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public static class PuServer
    {
        public static void Main(string[] args)
        {
            var arguments = Args.Parse<ServerArgs>(args, false);
            Start(arguments.Address, arguments.Port, arguments.Username, arguments.Password).WaitForShutdown();
        }

        /// <summary>
        /// Starts serving; dispose the result to stop.
        /// </summary>
        public static WebApplication Start(string address, int port, string username, string password)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://{address}:{port}");
            builder.Services.ConfigureHttpJsonOptions(options =>
            {
                options.SerializerOptions.PropertyNamingPolicy = null;
                options.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
            });
            var app = builder.Build();
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
            app.Use(async (context, next) =>
            {
                if (context.Request.Headers.Authorization != expected)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    context.Response.Headers.WWWAuthenticate = "Basic realm=\"pu-server\"";
                    return;
                }
                await next();
            });

            app.MapGet("/api/ping", () => "pong");
            app.MapPost("/api/packages", (FlexAppPackage package) =>
            {
                package.Id = Guid.NewGuid().ToString();
                PackageConverter.Fix(package);
                Save("packages", package.Id, package);
                Log.Info($"pu-server: added package '{package.Name}' as {package.Id}");
                return package;
            });
            app.MapPut("/api/configurations/{name}/flexapp", (string name, FlexAppRule rule) =>
            {
                var configuration = Load<Configuration>("configurations", name) ?? new Configuration { Name = name };
                // A rule of the same package name and filter is replaced by the new package's.
                configuration.FlexAppRules.RemoveAll(r => r.DisplayName == rule.DisplayName && r.Filter == rule.Filter);
                configuration.FlexAppRules.Add(rule);
                Save("configurations", name, configuration);
                Log.Info($"pu-server: configuration '{name}' has package {rule.PackageId} under filter '{rule.Filter}'");
                return configuration;
            });
            app.MapPost("/api/callhome", (InstallerInfo installerInfo) =>
            {
                Save("callhome", $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}", installerInfo);
                Log.Info($"pu-server: call to home for '{installerInfo.FileName}'");
                return Results.Ok();
            });
            app.Start();
            Log.Info($"pu-server: listening on http://{address}:{port}");
            return app;
        }

        private static string Folder(string kind)
        {
            return HostStandIn.Folder(Path.Combine("pu-server", kind));
        }

        private static void Save(string kind, string name, object value)
        {
            File.WriteAllText(Path.Combine(Folder(kind), name + ".json"), JsonSerializerUtil.SerializeToString(value));
        }

        private static T Load<T>(string kind, string name)
        {
            var file = Path.Combine(Folder(kind), name + ".json");
            return File.Exists(file) ? JsonSerializerUtil.DeserializeString<T>(File.ReadAllText(file)) : default;
        }
    }
}
