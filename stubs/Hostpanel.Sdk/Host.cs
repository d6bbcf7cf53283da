// Stands in for the control panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Host;

/// <summary>The host's payment side, as a plug-in may call it.</summary>
public interface IPluginHostPaymentApi
{
    /// <summary>Asks the host to read the order's payment status from the gateway again.</summary>
    Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct);
}
