// Stands in for the control panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum GatewayPaymentState { Pending, Success, Declined }

public enum PaymentCancelOutcome { Cancelled, AlreadyCancelled, AlreadyConfirmed }

public enum PluginArea { WebhookHandling }

public enum PluginRouteMethod { Post }

public enum PluginHealth { Healthy, Degraded, Disabled }

public enum PluginHttpFault { Timeout, ConnectionFailed, TooLarge, UnexpectedResponseSource }
