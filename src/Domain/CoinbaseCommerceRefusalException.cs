using System;
using Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.CoinbaseCommerce.Domain;

/// <summary>
/// A stop the connector raises, named by its kind so the caller can tell which stop it met.
/// </summary>
public sealed class CoinbaseCommerceRefusalException : Exception
{
    /// <summary>
    /// The constructor is internal, so code outside this assembly can catch this exception but
    /// never raise one.
    /// </summary>
    internal CoinbaseCommerceRefusalException(CoinbaseCommerceRefusalKind kind, string message) : base(message)
    {
        Kind = kind;
    }

    /// <summary>Which stop this is.</summary>
    internal CoinbaseCommerceRefusalKind Kind { get; }
}
