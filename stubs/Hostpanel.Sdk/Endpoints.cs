// Stands in for the control panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.
using System.Text;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>A plug-in that serves calls the host routes to it.</summary>
public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>One call routed to a plug-in; <see cref="Host"/> is the host's own API for the plug-in to call back.</summary>
public sealed record PluginCall(
    PluginArea Area, PluginRouteMethod Method, string Route,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Headers, ReadOnlyMemory<byte> Body, object? Host);

/// <summary>The answer the host writes back to the caller.</summary>
public sealed record PluginReply(int Status, byte[] Body, string ContentType)
{
    public static PluginReply Problem(int status, string code) =>
        new(status, Encoding.UTF8.GetBytes($"{{\"error\":\"{code}\"}}"), "application/json");

    public static PluginReply Raw(int status, byte[] body, string contentType) => new(status, body, contentType);
}
