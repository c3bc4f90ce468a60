namespace Allevik.Platform.Server;

/// <summary>
/// The one JSON request the e-invoice bridge (005_ObroTia, BridgeInput) reads on stdin; the
/// property names are the bridge's. Which fields matter depends on Provider and Operation.
/// </summary>
internal sealed class ElectronicBridgeInput {
    public string? Operation { get; init; }
    public string? Provider { get; init; }
    public bool Archive { get; init; }
    public string? Endpoint { get; init; }
    public string? InvoiceEndpoint { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }
    public string? Uuid { get; init; }
    public string? Number { get; init; }
    public string? Date { get; init; }
    public string? Content { get; init; }
    public string? Hash { get; init; }
    public string? Format { get; init; }
    public string? Response { get; init; }
    public string? Explanation { get; init; }
    public string? Sender { get; init; }
    public string? Receiver { get; init; }
    public string? SenderTaxId { get; init; }
    public string? ReceiverTaxId { get; init; }
    public string? DeliveryType { get; init; }
    public string? InternetInfo { get; init; }
}
