// Stand-in for the AttachMe web service: only what the SDK calls, checked and answered as the SDK expects.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace AttachMeServer
{
    public class User
    {
        public String Key { get; set; }
        public String Secret { get; set; }
        public long UploadSize { get; set; }
        public int ExpireDays { get; set; }
    }

    public class Program
    {
        public static void Main(String[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(String[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var users = app.Configuration.GetSection("Users").Get<User[]>();
            var storage = app.Configuration["Storage"];
            var api = app.MapGroup("/api/v1");
            api.AddEndpointFilter(async (context, next) =>
            {
                var user = SignedInUser(context.HttpContext.Request, users);
                if (user == null)
                {
                    return Answer(false, "Authentication failed.", null, 401);
                }
                context.HttpContext.Items["user"] = user;
                return await next(context);
            });
            api.MapGet("test", () => Answer(true, "OK", null));
            api.MapGet("user/me/quotas", (HttpContext context) =>
            {
                var user = (User)context.Items["user"];
                return Answer(true, "OK", new { uploadSize = user.UploadSize, expireDays = user.ExpireDays });
            });
            api.MapPost("attachment", async (HttpRequest request) =>
            {
                var user = (User)request.HttpContext.Items["user"];
                var files = request.HasFormContentType ? (await request.ReadFormAsync()).Files : new FormFileCollection();
                if (files.Count == 0)
                {
                    return Answer(false, "No file to attach.", null, 400);
                }
                if (files.Sum(file => file.Length) > user.UploadSize)
                {
                    return Answer(false, "The files are larger than the upload size of " + user.UploadSize + " bytes.", null, 413);
                }
                var id = Guid.NewGuid().ToString("N");
                var folder = Directory.CreateDirectory(Path.Combine(storage, id)).FullName;
                foreach (var file in files)
                {
                    using (var stream = File.Create(Path.Combine(folder, Path.GetFileName(file.FileName))))
                    {
                        await file.CopyToAsync(stream);
                    }
                }
                var url = request.Scheme + "://" + request.Host + "/api/v1/attachment/" + id;
                return Answer(true, "OK", new { url, expires = DateTime.UtcNow.AddDays(user.ExpireDays).ToString("o") });
            });
            return app;
        }

        private static IResult Answer(bool success, String message, Object data, int status = 200)
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return Results.Json(new { apiLevel = "1", timestamp, success, message, data }, statusCode: status);
        }

        private static User SignedInUser(HttpRequest request, User[] users)
        {
            var header = request.Headers["X-Authenticate"].ToString();
            var key = header.Split(';').FirstOrDefault(part => part.StartsWith("key="));
            var user = users.FirstOrDefault(candidate => "key=" + candidate.Key == key);
            if (user == null)
            {
                return null;
            }
            var message = header + ";method=" + request.Method + ";path=" + request.PathBase + request.Path;
            var hash = HMACSHA1.HashData(Encoding.UTF8.GetBytes(user.Secret), Encoding.UTF8.GetBytes(message));
            return Convert.ToHexStringLower(hash) == request.Headers["X-Authenticate-Hash"].ToString() ? user : null;
        }
    }
}
