// Stand-in for the licence server behind LicensingConfig.BaseUrl, which cannot be had.
// It listens on 127.0.0.1 only, holds no signing key, signs nothing and never answers 2xx:
// every request is refused in the client's own error envelope {"error": …, "message": …}.
using System.Net;
using System.Text.Json;

namespace LicenceServer;

/// <summary>Refuses every licensing request; a client reaches it through its baseUrl parameter.</summary>
public sealed class RefusingLicenceServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <param name="port">The caller picks the port; the server listens on http://127.0.0.1:{port}/.</param>
    public RefusingLicenceServer(int port)
    {
        BaseUrl = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUrl.AbsoluteUri);
        _listener.Start();
        _ = ServeAsync();
    }

    public Uri BaseUrl { get; }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            Refuse(context);
        }
    }

    private static void Refuse(HttpListenerContext context)
    {
        context.Request.InputStream.CopyTo(Stream.Null);
        var (status, error, message) = Answer(context.Request.HttpMethod, context.Request.Url!.AbsolutePath);
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new { error, message });
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    /// <summary>The refusal for each path the licensing client sends; anything else is a bad request.</summary>
    private static (int Status, string Error, string Message) Answer(string method, string path) => (method, path) switch
    {
        ("POST", "/api/v1/activate") => (404, "key_not_found", "This licence key is not known to this server."),
        ("POST", "/api/v1/deactivate") => (404, "fingerprint_not_found", "This computer holds no activation on this server."),
        ("POST", "/api/v1/trial/register") => (403, "trial_expired", "This server registers no trials."),
        ("POST", "/api/v1/validate") => (404, "key_not_found", "This licence is not known to this server."),
        ("GET", "/api/v1/trial/status") => (404, "fingerprint_not_found", "This computer holds no trial on this server."),
        ("POST", "/api/v1/key/resend") => (404, "key_not_found", "No licence key is known for this address."),
        _ => (400, "invalid_request", "This server does not answer that request."),
    };
}
