// Stands in for the control panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>A request that failed on the way, named by its fault.</summary>
public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"The request failed: {fault}.", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>Sends a plug-in's requests under a timeout on the given clock and reads their bodies within a bound.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    public Task<HttpResponseMessage> SendAsync(
        HttpClient http, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct) =>
        RunAsync(token => http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token), timeout, ct);

    /// <summary>The body, or <see cref="PluginHttpFault.TooLarge"/> once it passes <paramref name="maxBytes"/>.</summary>
    public Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct) =>
        RunAsync(async token =>
        {
            if (response.Content.Headers.ContentLength > maxBytes)
            {
                throw new PluginHttpException(PluginHttpFault.TooLarge);
            }

            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var body = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(chunk, token)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.TooLarge);
                }

                body.Write(chunk, 0, read);
            }

            return body.ToArray();
        }, timeout, ct);

    /// <summary>Refuses an answer that came from another scheme, host or port than the one asked.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri requested)
    {
        if (response.RequestMessage?.RequestUri is { } final
            && Uri.Compare(final, requested, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new PluginHttpException(PluginHttpFault.UnexpectedResponseSource);
        }
    }

    // The caller's own cancellation passes through as such; the deadline's becomes a Timeout.
    private async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> work, TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        try
        {
            return await work(linked.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout);
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.ConnectionFailed, e);
        }
    }
}
