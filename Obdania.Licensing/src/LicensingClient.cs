/*
 * Sends licensing requests over HTTP and turns each reply into a decoded record or a
 * LicensingClientException. The public methods build an absolute URI from a base-relative path.
 * POST bodies are serialized as JSON with the shared LicensingJson options, and the trial status
 * call puts its two values in an escaped query string. PerformAsync and PerformRawAsync classify
 * replies the same way: transport failures and cancellations become Network errors, 2xx replies
 * succeed, and other replies become Api errors when the body decodes as an error envelope,
 * otherwise InvalidResponse.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Obdania.Licensing;

/// <summary>
/// HTTP client for the Obdania licensing service's 6 endpoints. The client owns a
/// <see cref="HttpClient"/> — construct one and reuse it.
/// </summary>
public sealed class LicensingClient : ILicensingApi
{
    private readonly HttpClient _http;

    /// <param name="httpClient">Optional; when null the client creates and owns one.</param>
    /// <param name="baseUrl">Optional injected base URL; defaults to <see cref="LicensingConfig.BaseUrl"/>.</param>
    public LicensingClient(HttpClient? httpClient = null, Uri? baseUrl = null)
    {
        // The 15-second timeout and the baseUrl argument apply only to a client created here; an
        // injected HttpClient keeps its own timeout and BaseAddress, and baseUrl is not used.
        _http = httpClient ?? new HttpClient
        {
            BaseAddress = baseUrl ?? LicensingConfig.BaseUrl,
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    public Task<ActivateResponse> ActivateAsync(ActivateRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<ActivateRequest, ActivateResponse>("api/v1/activate", request, cancellationToken);

    public Task<ActivationCounts> DeactivateAsync(DeactivateRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<DeactivateRequest, ActivationCounts>("api/v1/deactivate", request, cancellationToken);

    public Task<ValidateResponse> ValidateAsync(ValidateRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<ValidateRequest, ValidateResponse>("api/v1/validate", request, cancellationToken);

    public Task<TrialRegisterResponse> RegisterTrialAsync(TrialRegisterRequest request, CancellationToken cancellationToken = default) =>
        PostAsync<TrialRegisterRequest, TrialRegisterResponse>("api/v1/trial/register", request, cancellationToken);

    public Task<TrialStatusResponse> TrialStatusAsync(string productId, string fingerprint,
        CancellationToken cancellationToken = default)
    {
        // Escaping keeps a value containing '&' or '=' from splitting the query, so "a&b" is sent
        // as "a%26b".
        var relative = "api/v1/trial/status?productId=" + Uri.EscapeDataString(productId)
                                                        + "&fingerprint=" + Uri.EscapeDataString(fingerprint);
        var uri = ResolveUri(relative);
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        return PerformAsync<TrialStatusResponse>(request, cancellationToken);
    }

    public async Task ResendKeyAsync(KeyResendRequest request, CancellationToken cancellationToken = default)
    {
        // Only the status code matters on success; a success body is not decoded.
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, ResolveUri("api/v1/key/resend"))
        {
            Content = JsonContent.Create(request, options: LicensingJson.Options),
        };
        // Failures still map to Network, Api or InvalidResponse exactly as in PerformAsync.
        await PerformRawAsync(httpRequest, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by the four POST endpoints that return a decoded body.
    /// </summary>
    private Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body,
        CancellationToken cancellationToken) =>
        PerformAsync<TResponse>(new HttpRequestMessage(HttpMethod.Post, ResolveUri(path))
        {
            Content = JsonContent.Create(body, options: LicensingJson.Options),
        }, cancellationToken);

    /// <summary>2xx → decoded success shape; non-2xx → decoded error envelope. Other shapes map to
    /// <see cref="LicensingClientErrorKind.InvalidResponse"/>.</summary>
    private async Task<TResponse> PerformAsync<TResponse>(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        byte[] body;
        try
        {
            // An HttpClient timeout surfaces as TaskCanceledException, and caller cancellation is
            // also reported as a Network error rather than rethrown.
            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read inside the same try, so a connection dropped mid-body is also
            // reported as a Network error.
            body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            throw LicensingClientException.Network(ex);
        }

        int statusCode = (int)response.StatusCode;
        // Accepts 200 through 299; a 300 reply falls through to the error-envelope path.
        if (response.StatusCode is >= HttpStatusCode.OK and < HttpStatusCode.MultipleChoices)
        {
            try
            {
                var decoded = JsonSerializer.Deserialize<TResponse>(body, LicensingJson.Options);
                // A JSON body of literal null decodes to null; an empty body, such as one from a
                // 204, raises JsonException. Both become InvalidResponse.
                if (decoded is null)
                {
                    throw LicensingClientException.InvalidResponse(statusCode);
                }
                return decoded;
            }
            catch (JsonException)
            {
                throw LicensingClientException.InvalidResponse(statusCode);
            }
        }

        try
        {
            // The Api exception thrown inside this try is not a JsonException, so it escapes the
            // catch below.
            var envelope = JsonSerializer.Deserialize<LicensingErrorEnvelope>(body, LicensingJson.Options);
            if (envelope is not null)
            {
                throw LicensingClientException.Api(envelope);
            }
        }
        catch (JsonException)
        {
        }
        // Reached when the body is not JSON or is literal null, for example an HTML page on a 502,
        // which gives InvalidResponse(502).
        throw LicensingClientException.InvalidResponse(statusCode);
    }

    private async Task PerformRawAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        byte[] body;
        try
        {
            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            throw LicensingClientException.Network(ex);
        }

        int statusCode = (int)response.StatusCode;
        if (response.StatusCode is >= HttpStatusCode.OK and < HttpStatusCode.MultipleChoices)
        {
            // The success body is read but ignored.
            return;
        }

        try
        {
            var envelope = JsonSerializer.Deserialize<LicensingErrorEnvelope>(body, LicensingJson.Options);
            if (envelope is not null)
            {
                throw LicensingClientException.Api(envelope);
            }
        }
        catch (JsonException)
        {
        }
        throw LicensingClientException.InvalidResponse(statusCode);
    }

    private Uri ResolveUri(string relative)
    {
        var baseAddress = _http.BaseAddress ?? LicensingConfig.BaseUrl;
        return new Uri(new Uri(baseAddress.AbsoluteUri.EndsWith('/') ? baseAddress.AbsoluteUri : baseAddress.AbsoluteUri + "/"), relative);
    }
}
