/// <summary>
/// The one JSON request ElectronicBridge reads from stdin. Which fields matter depends on Provider
/// and Operation; TestList reuses Date, Number, Response and DeliveryType for its query window.
/// </summary>
public sealed class BridgeInput {
  public string Operation { get; set; }
  public string Provider { get; set; }
  public bool Archive { get; set; }
  public string Endpoint { get; set; }
  public string InvoiceEndpoint { get; set; }
  public string Username { get; set; }
  public string Password { get; set; }
  public string Uuid { get; set; }
  public string Number { get; set; }
  public string Date { get; set; }
  public string Content { get; set; }
  public string Hash { get; set; }
  public string Format { get; set; }
  public string Response { get; set; }
  public string Explanation { get; set; }
  public string Sender { get; set; }
  public string Receiver { get; set; }
  public string SenderTaxId { get; set; }
  public string ReceiverTaxId { get; set; }
  public string DeliveryType { get; set; }
  public string InternetInfo { get; set; }
}
