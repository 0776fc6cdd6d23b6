// Stand-in for Google Cloud Storage: the JSON API calls that Google.Cloud.Storage.V1 makes for buckets and
// objects (get, list, delete, resumable uploads, media downloads), over HTTP on the address and
// port of its command line, keeping each bucket as a folder under $HOST_STANDIN/gcs. The client reaches it
// through STORAGE_EMULATOR_HOST=http://<address>:<port>.
//   gcs-server /Address 127.0.0.1 /Port 9023
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using lw.arg_parser;
using lw.log;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace gcs_server
{
    public class ServerArgs
    {
        public string Address { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 9023;
    }

    public static class GcsServer
    {
        /// <summary>
        /// Resumable uploads begun and not yet finished: the upload id to the bucket, object name and the bytes so far.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (string Bucket, string Name, MemoryStream Content)> Uploads = new();

        public static void Main(string[] args)
        {
            var arguments = Args.Parse<ServerArgs>(args, false);
            Start(arguments.Address, arguments.Port).WaitForShutdown();
        }

        /// <summary>
        /// Starts serving; dispose the result to stop.
        /// </summary>
        public static WebApplication Start(string address, int port)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://{address}:{port}");
            // The client sends its requests gzipped.
            builder.Services.AddRequestDecompression();
            var app = builder.Build();
            var baseUrl = $"http://{address}:{port}";
            app.Use(async (context, next) =>
            {
                // The client takes STORAGE_EMULATOR_HOST as its base address, without /storage/v1.
                foreach (var api in new[] { "", "/upload" })
                {
                    if (context.Request.Path.StartsWithSegments(api + "/b", out var rest))
                        context.Request.Path = $"{api}/storage/v1/b{rest}";
                }
                try
                {
                    await next();
                }
                catch (Exception exception)
                {
                    Log.Error($"gcs-server: {exception.GetType().Name} {exception.Message}");
                    throw;
                }
                finally
                {
                    Log.Debug($"gcs-server: {context.Request.Method} {context.Request.Path}{context.Request.QueryString} {context.Response.StatusCode}");
                }
            });
            app.UseRequestDecompression();
            app.UseRouting();

            app.MapPost("/storage/v1/b", async (HttpRequest request) =>
            {
                // Only the name is read from the request body and no project is needed; creating a
                // bucket that already exists returns it again, where Google Cloud Storage answers
                // 409 Conflict.
                var name = (await JsonNode.ParseAsync(request.Body))?["name"]?.ToString() ?? "";
                Directory.CreateDirectory(BucketFolder(name));
                return Results.Json(Bucket(name));
            });
            app.MapGet("/storage/v1/b/{bucket}", (string bucket) =>
                Directory.Exists(BucketFolder(bucket)) ? Results.Json(Bucket(bucket)) : NoBucket(bucket));
            app.MapGet("/storage/v1/b/{bucket}/o", (string bucket, string? prefix) =>
            {
                if (!Directory.Exists(BucketFolder(bucket))) return NoBucket(bucket);
                // Every matching object comes back in one response with no page token, and a
                // delimiter is ignored, unlike Google Cloud Storage, which pages its listings and
                // can group names into prefixes.
                var items = Directory.GetFiles(BucketFolder(bucket), "*", SearchOption.AllDirectories)
                    .Select(f => Path.GetRelativePath(BucketFolder(bucket), f).Replace('\\', '/'))
                    .Where(n => prefix == null || n.StartsWith(prefix)).OrderBy(n => n)
                    .Select(n => Object(bucket, n)).ToArray();
                return Results.Json(new JsonObject { ["kind"] = "storage#objects", ["items"] = new JsonArray(items) });
            });
            app.MapGet("/storage/v1/b/{bucket}/o/{*name}", (HttpRequest request, string bucket, string? alt) => Get(bucket, ObjectName(request, bucket), alt));
            app.MapDelete("/storage/v1/b/{bucket}/o/{*name}", (HttpRequest request, string bucket) =>
            {
                var name = ObjectName(request, bucket);
                var file = ObjectFile(bucket, name);
                if (!File.Exists(file)) return NoObject(bucket, name);
                File.Delete(file);
                return Results.NoContent();
            });
            app.MapPost("/upload/storage/v1/b/{bucket}/o", async (HttpRequest request, string bucket, string? name) =>
            {
                if (!Directory.Exists(BucketFolder(bucket))) return NoBucket(bucket);
                var metadata = request.ContentLength > 0 ? await JsonNode.ParseAsync(request.Body) : null;
                var id = Guid.NewGuid().ToString("N");
                Uploads[id] = (bucket, name ?? metadata?["name"]?.ToString() ?? "", new MemoryStream());
                request.HttpContext.Response.Headers.Location = $"{baseUrl}/upload/storage/v1/b/{bucket}/o?uploadType=resumable&upload_id={id}";
                return Results.Ok();
            });
            app.MapPut("/upload/storage/v1/b/{bucket}/o", async (HttpRequest request, string upload_id) =>
            {
                if (!Uploads.TryGetValue(upload_id, out var upload)) return Results.NotFound();
                await request.Body.CopyToAsync(upload.Content);
                // A chunk "bytes a-b/total" is not the last while the bytes kept fall short of the total
                // (or it is not known yet, "*"): say what is kept.
                var total = request.Headers.ContentRange.ToString().Split('/').Last();
                if (total == "*" || (total.Length > 0 && long.Parse(total) > upload.Content.Length))
                {
                    request.HttpContext.Response.Headers.Range = $"bytes=0-{upload.Content.Length - 1}";
                    return Results.StatusCode(308);
                }
                Uploads.TryRemove(upload_id, out _);
                return Save(upload.Bucket, upload.Name, upload.Content.ToArray());
            });
            app.Start();
            Log.Info($"gcs-server: listening on {baseUrl}");
            return app;
        }

        private static IResult Get(string bucket, string name, string? alt)
        {
            if (!Directory.Exists(BucketFolder(bucket))) return NoBucket(bucket);
            var file = ObjectFile(bucket, name);
            if (!File.Exists(file)) return NoObject(bucket, name);
            // Media always goes out as application/octet-stream, because no content type is
            // stored; Google Cloud Storage sends the object's own contentType.
            return alt == "media" ? Results.File(File.ReadAllBytes(file), "application/octet-stream") : Results.Json(Object(bucket, name));
        }

        private static IResult Save(string bucket, string name, byte[] content)
        {
            var file = ObjectFile(bucket, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, content);
            Log.Info($"gcs-server: stored gs://{bucket}/{name}");
            return Results.Json(Object(bucket, name));
        }

        private static string BucketFolder(string bucket)
        {
            return Path.Combine(HostStandIn.Folder("gcs"), bucket);
        }

        private static string ObjectFile(string bucket, string name) => Path.Combine(BucketFolder(bucket), name);

        /// <summary>
        /// The object name of the request's path, decoded once: the route's value keeps the client's %2F.
        /// </summary>
        private static string ObjectName(HttpRequest request, string bucket)
        {
            var path = request.HttpContext.Features.Get<IHttpRequestFeature>()!.RawTarget.Split('?')[0];
            var prefix = $"/b/{bucket}/o/";
            return Uri.UnescapeDataString(path[(path.IndexOf(prefix) + prefix.Length)..]);
        }

        private static JsonObject Bucket(string name) => new() { ["kind"] = "storage#bucket", ["id"] = name, ["name"] = name };

        private static JsonObject Object(string bucket, string name)
        {
            var file = ObjectFile(bucket, name);
            // The metadata has no generation, metageneration or contentType, which Google Cloud
            // Storage gives for every object.
            return new JsonObject
            {
                ["kind"] = "storage#object",
                ["id"] = $"{bucket}/{name}",
                ["bucket"] = bucket,
                ["name"] = name,
                ["size"] = new FileInfo(file).Length.ToString(),
                ["md5Hash"] = Convert.ToBase64String(MD5.HashData(File.ReadAllBytes(file))),
                ["updated"] = File.GetLastWriteTimeUtc(file).ToString("o")
            };
        }

        private static IResult NoBucket(string bucket) => Error(404, "The specified bucket does not exist.");

        private static IResult NoObject(string bucket, string name) => Error(404, $"No such object: {bucket}/{name}");

        private static IResult Error(int code, string message) =>
            Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: code);
    }
}
