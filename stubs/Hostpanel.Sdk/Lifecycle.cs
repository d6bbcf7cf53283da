// Stands in for the control panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Lifecycle;

/// <summary>A plug-in that reports whether its setup works.</summary>
public interface IPluginStatus
{
    Task<PluginStatusReport> GetStatusAsync(CancellationToken ct);
}

public sealed record PluginStatusReport(PluginHealth Health, string Message);
