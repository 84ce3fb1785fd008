// Stand-in for the update server, which cannot be had here. On 127.0.0.1, at the port its caller
// gives, it serves a release feed (/latest.json: version, download URL, size and SHA-256 computed
// from a real file at each request, notes) and that file itself (/<file name>).
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace UpdateServer;

public sealed class UpdateFeedServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _version;
    private readonly string _filePath;
    private readonly string? _notes;

    public UpdateFeedServer(int port, string version, string filePath, string? notes = null)
    {
        _version = version;
        _filePath = filePath;
        _notes = notes;
        var root = $"http://127.0.0.1:{port}/";
        FeedUrl = new Uri(root + "latest.json");
        DownloadUrl = new Uri(root + Uri.EscapeDataString(Path.GetFileName(filePath)));
        _listener.Prefixes.Add(root);
        _listener.Start();
        _ = ServeAsync();
    }

    public Uri FeedUrl { get; }

    public Uri DownloadUrl { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            using var response = context.Response;
            var path = context.Request.Url!.AbsolutePath;
            if (path == FeedUrl.AbsolutePath)
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    version = _version,
                    downloadUrl = DownloadUrl,
                    sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(_filePath))).ToLowerInvariant(),
                    size = new FileInfo(_filePath).Length,
                    releaseNotes = _notes,
                });
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(bytes);
            }
            else if (path == DownloadUrl.AbsolutePath)
            {
                response.ContentType = "application/octet-stream";
                await using var file = File.OpenRead(_filePath);
                response.ContentLength64 = file.Length;
                await file.CopyToAsync(response.OutputStream);
            }
            else
            {
                response.StatusCode = 404;
            }
        }
    }

    public void Dispose() => _listener.Close();
}
