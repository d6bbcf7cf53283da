// Stands in for the control panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>The base of a payment gateway plug-in: it holds the plug-in's own section of the host's settings.</summary>
public abstract class PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
{
    protected ILogger Logger { get; } = logger;

    /// <summary>One setting of this plug-in, read afresh from the section named by the plug-in id.</summary>
    protected string? GetConfig(string key) => configuration.GetSection(pluginId)[key];
}
