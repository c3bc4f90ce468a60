namespace Allevik.Platform.Server;

/// <summary>The SMS provider account a bulk message is sent through.</summary>
internal sealed record BulkSmsSettings;

/// <summary>What one IBulkMessageTransport send answered.</summary>
internal sealed record BulkTransportResult;
