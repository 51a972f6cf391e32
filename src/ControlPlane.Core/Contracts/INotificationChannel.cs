using System.Text;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// One way of telling an operator something happened.
///
/// A peer of <c>ICloudVaultAdapter</c> and the ACME adapter, not a wrapper around them: a
/// channel is configured by whoever runs the install, not authenticated *as* the cert holder,
/// and is looked up by name rather than injected singly.
///
/// <b>A channel is responsible for redacting its own <see cref="ChannelConfig.Secret"/></b> from
/// anything it returns in a <see cref="DeliveryResult"/>. Anywhere a channel can forget, it will.
/// </summary>
public interface INotificationChannel
{
    /// <summary>The channel's registry key and the wire value of <c>NotificationChannel.Type</c>.</summary>
    string Type { get; }

    /// <summary>
    /// Delivers <paramref name="message"/>. MAY throw for an unusable
    /// <see cref="ChannelConfig.ConfigJson"/> (e.g. a malformed webhook URL) — that is a
    /// configuration error, not a delivery failure, and the caller surfaces it as such.
    /// A delivery *failure* is returned in the result, never thrown.
    /// </summary>
    Task<DeliveryResult> SendAsync(NotificationMessage message, ChannelConfig config, CancellationToken ct);
}

/// <summary>What is being said. Deliberately not the DB entity — a channel needs no surface identity or timestamps.</summary>
public sealed record NotificationMessage(string Title, string? Detail, string Severity, string Type, string? EntityType, string? EntityId);

/// <summary>A channel's configuration and its (already-unprotected) secret. The secret is never printed.</summary>
public sealed record ChannelConfig(string ConfigJson, string? Secret)
{
    /// <summary>
    /// This replaces the default listing, which would print Secret in clear. A property added to
    /// this record is left out of ToString unless it is appended here.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // ConfigJson is printed in full. Secret shows only "***" when set and nothing when null.
        builder.Append("ConfigJson = ").Append(ConfigJson)
            .Append(", Secret = ").Append(Secret is null ? null : "***");
        return true;
    }
}
