namespace Allevik.Platform.Application;

/// <summary>
/// The customer type filter of the list: "all", "standard" (without the cards sent to e-commerce,
/// a lawyer or the archive), "with-lawyer" (standard plus the lawyer's cards) or one type code.
/// </summary>
public static class CustomerListFilters
{
  public static readonly (short Value, string Label)[] Types =
  [
    (1, "Alıcı"), (2, "Satıcı"), (0, "Alıcı+Satıcı"), (3, "E-Ticaret"), (4, "Toptancı"), (5, "Kefil"), (6, "Müstahsil"),
    (7, "Avukat"), (8, "Diğer"), (10, "Potansiyel Müşteri"), (90, "Arşiv")
  ];

  public static readonly short[] StandardExcluded = [3, 7, 90];

  public static readonly short[] WithLawyerTypes = Types.Select(t => t.Value).Where(v => v == 7 || !StandardExcluded.Contains(v)).ToArray();

  public static bool IsValid(string? type) =>
    type is "all" or "standard" or "with-lawyer" || short.TryParse(type, out var value) && Types.Any(t => t.Value == value);

  public static bool Matches(string type, short value) => type switch
  {
    "all" => true,
    "standard" => !StandardExcluded.Contains(value),
    "with-lawyer" => WithLawyerTypes.Contains(value),
    _ => short.Parse(type) == value
  };

  /// <summary>
  /// The types offered to a user, without those closed to them.
  /// </summary>
  public static object[] VisibleTypes(IReadOnlyCollection<short> hidden) =>
    Types.Where(t => !hidden.Contains(t.Value)).Select(t => (object)new { value = t.Value.ToString(), label = t.Label }).ToArray();
}
