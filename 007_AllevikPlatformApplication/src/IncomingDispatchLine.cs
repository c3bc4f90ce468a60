namespace Allevik.Platform.Application;

/// <summary>
/// One DespatchLine of a received e-dispatch: Code is the sender's item code, Price the single
/// price the line may carry (null when it has none).
/// </summary>
public sealed record IncomingDispatchLine(string Number, string Code, string Name, string Description, string Unit, decimal Quantity, decimal? Price, string Currency);
