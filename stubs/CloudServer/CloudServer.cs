// STAND-IN: the OneDrive (Microsoft Graph v1.0) and Google Drive (Drive API v3) services, for the parts
// CloudProviders calls, serving one folder of this machine as both drives. Not the real services.
//   dotnet run --project stubs/CloudServer -- FOLDER [TOKEN] --urls http://127.0.0.1:5080
// Graph: GET /me/drive/root[:/path:] (item), .../delta (whole folder, then @odata.deltaLink),
//   GET /delta?token=N (what changed since), POST .../children (new folder), GET /content?path= (bytes).
// Drive: GET /drive/v3/files?q= ('ID' in parents, name = '...'), GET /drive/v3/files/ID[?alt=media],
//   POST /drive/v3/files (new folder), POST and PUT /upload/drive/v3/files (resumable upload).
// IDs are the base64url of the path below FOLDER ("root" for FOLDER itself). With a TOKEN, every call
// but /content needs "Authorization: Bearer TOKEN".
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Builds an ASP.NET Core app that answers the Graph and Drive calls listed above from the files
/// under one folder, reading the disk afresh for each request. Delta snapshots and upload sessions
/// are held only in memory for the app's lifetime. Main runs the app that Create returns.
/// </summary>
public static class CloudServer
{
    const string FolderMimeType = "application/vnd.google-apps.folder";

    public static void Main(string[] args)
    {
        // FOLDER and TOKEN come before the host's own options, such as --urls.
        var positional = args.TakeWhile(a => !a.StartsWith("--")).ToArray();
        Create(positional[0], positional.ElementAtOrDefault(1), args[positional.Length..]).Run();
    }

    public static WebApplication Create(string folder, string accessToken, string[] args)
    {
        string root = Path.GetFullPath(folder);
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        // The Google client gzips the JSON it sends.
        builder.Services.AddRequestDecompression();
        var app = builder.Build();
        app.UseRequestDecompression();
        var deltas = new List<(string Scope, Dictionary<string, (long, DateTime)> Files)>();
        var uploads = new Dictionary<string, (string Path, string Temp)>();

        string Full(string rel)
        {
            string full = Path.GetFullPath(Path.Combine(root, rel.TrimStart('/')));
            if (full != root && !full.StartsWith(root + Path.DirectorySeparatorChar))
                throw new BadHttpRequestException("The path leaves the served folder.");
            return full;
        }
        string Rel(string full) => Path.GetRelativePath(root, full) is "." ? "" : "/" + Path.GetRelativePath(root, full).Replace('\\', '/');
        string Id(string rel) => rel == "" ? "root" : Base64Url.EncodeToString(Encoding.UTF8.GetBytes(rel));
        string RelOfId(string id) => id == "root" ? "" : Encoding.UTF8.GetString(Base64Url.DecodeFromChars(id));
        string Parent(string rel) => rel[..Math.Max(rel.LastIndexOf('/'), 0)];
        string Host(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
        // The file is read once for both digests.
        (string Sha1, string Sha256) Hashes(string full)
        {
            byte[] data = File.ReadAllBytes(full);
            return (Convert.ToHexStringLower(SHA1.HashData(data)), Convert.ToHexStringLower(SHA256.HashData(data)));
        }
        // Every file below a folder with its size and time, the state a delta link stands for.
        Dictionary<string, (long, DateTime)> Snapshot(string full) => Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories)
            .ToDictionary(Rel, f => (new FileInfo(f).Length, File.GetLastWriteTimeUtc(f)));

        object GraphItem(HttpContext ctx, string rel)
        {
            string full = Full(rel);
            var item = new Dictionary<string, object> { ["id"] = Id(rel), ["name"] = rel == "" ? "root" : Path.GetFileName(full) };
            if (rel != "") item["parentReference"] = new { id = Id(Parent(rel)), path = "/drive/root:" + Parent(rel) };
            if (Directory.Exists(full))
                item["folder"] = new { childCount = Directory.GetFileSystemEntries(full).Length };
            else
            {
                item["size"] = new FileInfo(full).Length;
                var (sha1, sha256) = Hashes(full);
                item["file"] = new { hashes = new { sha1Hash = sha1, sha256Hash = sha256 } };
                item["@microsoft.graph.downloadUrl"] = $"{Host(ctx)}/content?path={Uri.EscapeDataString(rel)}";
            }
            return item;
        }

        // A page of items whose delta link stands for the folder's snapshot.
        object DeltaPage(HttpContext ctx, string scope, Dictionary<string, (long, DateTime)> snapshot, List<object> items)
        {
            int token;
            lock (deltas) { deltas.Add((scope, snapshot)); token = deltas.Count - 1; }
            return new Dictionary<string, object> { ["value"] = items, ["@odata.deltaLink"] = $"{Host(ctx)}/delta?token={token}" };
        }

        object DriveFile(string rel)
        {
            string full = Full(rel);
            // Every field is always sent, and a fields parameter is ignored; the Drive API v3
            // sends only a few default fields unless fields asks for more.
            var file = new Dictionary<string, object>
            {
                ["kind"] = "drive#file", ["id"] = Id(rel), ["name"] = Path.GetFileName(full), ["parents"] = new[] { Id(Parent(rel)) },
                ["modifiedTime"] = File.GetLastWriteTimeUtc(full).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                ["mimeType"] = Directory.Exists(full) ? FolderMimeType : "application/octet-stream"
            };
            if (File.Exists(full))
            {
                file["size"] = new FileInfo(full).Length;
                (file["sha1Checksum"], file["sha256Checksum"]) = Hashes(full);
            }
            return file;
        }

        app.Use(async (ctx, next) =>
        {
            if (accessToken != null && !ctx.Request.Path.StartsWithSegments("/content") && ctx.Request.Headers.Authorization != "Bearer " + accessToken)
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            else
                await next();
        });

        // ---------------- Microsoft Graph ----------------
        app.MapMethods("/me/drive/{**rest}", new[] { "GET", "POST" }, async (HttpContext ctx, string rest) =>
        {
            var m = Regex.Match("/" + rest, @"^/root(?::(?<path>.*):)?(?<action>/delta|/children)?$");
            if (!m.Success) return Results.NotFound();
            string rel = m.Groups["path"].Value.TrimEnd('/');
            string full = Full(rel);
            if (!File.Exists(full) && !Directory.Exists(full)) return Results.NotFound();
            switch (m.Groups["action"].Value)
            {
                case "/delta":
                    var snapshot = Snapshot(full);
                    var items = new[] { full }.Concat(Directory.EnumerateFileSystemEntries(full, "*", SearchOption.AllDirectories))
                        .Select(f => GraphItem(ctx, Rel(f))).ToList();
                    // All items come in one page with no @odata.nextLink, whereas Graph may split
                    // a large delta over several pages.
                    return Results.Json(DeltaPage(ctx, rel, snapshot, items));
                case "/children":
                    var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
                    string created = rel + "/" + body.GetProperty("name").GetString();
                    Directory.CreateDirectory(Full(created));
                    return Results.Json(GraphItem(ctx, created), statusCode: StatusCodes.Status201Created);
                default:
                    return Results.Json(GraphItem(ctx, rel));
            }
        });

        // The items added, changed or deleted below the link's folder since the link was given.
        app.MapGet("/delta", (HttpContext ctx, int token) =>
        {
            (string Scope, Dictionary<string, (long, DateTime)> Files) before;
            lock (deltas)
            {
                if (token < 0 || token >= deltas.Count) return Results.StatusCode(StatusCodes.Status410Gone);
                before = deltas[token];
            }
            if (!Directory.Exists(Full(before.Scope))) return Results.NotFound();
            var now = Snapshot(Full(before.Scope));
            // A deleted item has no parent path, as OneDrive sends it.
            var items = now.Where(f => !before.Files.TryGetValue(f.Key, out var old) || old != f.Value).Select(f => GraphItem(ctx, f.Key))
                .Concat(before.Files.Keys.Where(f => !now.ContainsKey(f))
                    .Select(f => (object)new { id = Id(f), name = Path.GetFileName(f), deleted = new { state = "deleted" }, parentReference = new { id = Id(Parent(f)) } }))
                .ToList();
            return Results.Json(DeltaPage(ctx, before.Scope, now, items));
        });

        app.MapGet("/content", (string path) => File.Exists(Full(path))
            ? Results.File(Full(path), "application/octet-stream", enableRangeProcessing: true)
            : Results.NotFound());

        // ---------------- Google Drive ----------------
        app.MapGet("/drive/v3/files", (string q) =>
        {
            // Only the parents clause and a name clause of q are read, and any other clause, such
            // as trashed = false or a mimeType test, is ignored; the Drive API applies every
            // clause.
            var parent = Regex.Match(q ?? "", @"'([^']*)' in parents");
            if (!parent.Success) return Results.BadRequest();
            string folder = Full(RelOfId(parent.Groups[1].Value));
            var name = Regex.Match(q, @"name = '((?:[^'\\]|\\.)*)'");
            var files = !Directory.Exists(folder) ? new List<object>() : Directory.EnumerateFileSystemEntries(folder)
                .Where(f => !name.Success || Path.GetFileName(f) == Regex.Unescape(name.Groups[1].Value))
                .Select(f => DriveFile(Rel(f))).ToList();
            return Results.Json(new { kind = "drive#fileList", files });
        });

        app.MapGet("/drive/v3/files/{id}", (string id, string alt) =>
        {
            string full = Full(RelOfId(id));
            if (!File.Exists(full) && !Directory.Exists(full)) return Results.NotFound();
            return alt == "media" ? Results.File(full, "application/octet-stream", enableRangeProcessing: true) : Results.Json(DriveFile(RelOfId(id)));
        });

        app.MapPost("/drive/v3/files", async (HttpContext ctx) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
            string rel = RelOfId(body.GetProperty("parents")[0].GetString()) + "/" + body.GetProperty("name").GetString();
            if (body.TryGetProperty("mimeType", out var mime) && mime.GetString() == FolderMimeType) Directory.CreateDirectory(Full(rel));
            else File.Create(Full(rel)).Dispose();
            return Results.Json(DriveFile(rel));
        });

        // A resumable upload: the POST names the file and gives the session's URL, each PUT sends a
        // range of the bytes, answered 308 until the last one makes the file.
        app.MapPost("/upload/drive/v3/files", async (HttpContext ctx) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
            string parent = body.TryGetProperty("parents", out var parents) ? parents[0].GetString() : "root";
            string uploadId = Guid.NewGuid().ToString("N");
            lock (uploads) uploads[uploadId] = (RelOfId(parent) + "/" + body.GetProperty("name").GetString(), Path.GetTempFileName());
            ctx.Response.Headers.Location = $"{Host(ctx)}/upload/drive/v3/files?uploadType=resumable&upload_id={uploadId}";
            return Results.Ok();
        });

        app.MapPut("/upload/drive/v3/files", async (HttpContext ctx, string upload_id) =>
        {
            (string Path, string Temp) upload;
            lock (uploads) if (!uploads.TryGetValue(upload_id, out upload)) return Results.NotFound();
            // "bytes 0-262143/600000", or "bytes */600000" to ask what has arrived.
            var range = Regex.Match(ctx.Request.Headers.ContentRange.ToString(), @"^bytes (?:(\d+)-\d+|\*)/(\d+|\*)$");
            if (!range.Success) return Results.BadRequest();
            await using (var temp = new FileStream(upload.Temp, FileMode.Open))
            {
                if (range.Groups[1].Success)
                {
                    temp.SetLength(long.Parse(range.Groups[1].Value));
                    temp.Seek(0, SeekOrigin.End);
                    await ctx.Request.Body.CopyToAsync(temp);
                }
                if (range.Groups[2].Value == "*" || temp.Length < long.Parse(range.Groups[2].Value))
                {
                    if (temp.Length > 0) ctx.Response.Headers.Range = $"bytes=0-{temp.Length - 1}";
                    return Results.StatusCode(308);
                }
            }
            // A file already at that path is overwritten, whereas Google Drive allows two files of
            // the same name in one folder and would add a second one.
            File.Move(upload.Temp, Full(upload.Path), true);
            lock (uploads) uploads.Remove(upload_id);
            return Results.Json(DriveFile(upload.Path));
        });

        return app;
    }
}
