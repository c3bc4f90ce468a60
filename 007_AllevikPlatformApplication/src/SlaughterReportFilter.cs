namespace Allevik.Platform.Application;

/// <summary>
/// The slaughterhouse report's filter: dates, breeder text, customer, and the general, offal and
/// animal-group status indexes (-1 or 0 for none).
/// </summary>
public sealed record SlaughterReportFilter(DateTime From, DateTime To, string Breeder = "", int CustomerId = 0, int General = -1, int Offal = -1, int AnimalGroup = 0);
