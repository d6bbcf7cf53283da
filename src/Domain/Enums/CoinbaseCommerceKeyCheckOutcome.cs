namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

/// <summary>What a check of the API key came back with. A key is not checked by what it looks like.</summary>
internal enum CoinbaseCommerceKeyCheckOutcome
{
    /// <summary>
    /// The key is recognised by the server.
    /// </summary>
    Accepted = 1,

    /// <summary>
    /// The server refused the key.
    /// </summary>
    Rejected,

    /// <summary>
    /// Neither an answer nor a rejection came back: the check could not open a connection, timed out, or was answered in a shape other
    /// than either.
    /// </summary>
    NotAnswered,
}
