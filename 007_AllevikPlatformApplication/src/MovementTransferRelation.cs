using System;
using System.Collections.Generic;

namespace Allevik.Platform.Application;

/// <summary>
/// A movement table and its column that points at the card whose movements move to another card.
/// </summary>
public sealed record MovementTransferRelation(string Table, string Column);

public static class CustomerTransferRules
{
    public static IReadOnlyList<MovementTransferRelation> Relations { get; } =
    [
        new("CariHareketleri", "CariId"), new("Belgeler", "CariId"), new("Siparisler", "CariId"), new("Teklifler", "CariId"),
        new("Cekler", "VerenCariId"), new("Senetler", "VerenCariId")
    ];
    public static void Validate(string source, string target) => MovementTransferRules.Validate(source, target, "Cari");
}

public static class MaterialTransferRules
{
    public static IReadOnlyList<MovementTransferRelation> Relations { get; } =
        [new("BelgeDetaylari", "MalzemeId"), new("SiparisDetaylari", "MalzemeId")];
    public static void Validate(string source, string target) => MovementTransferRules.Validate(source, target, "Malzeme");
}

internal static class MovementTransferRules
{
    /// <summary>
    /// Both card codes are given and differ (ignoring case and surrounding spaces).
    /// </summary>
    internal static void Validate(string source, string target, string card)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target)) throw new CardRuleException(card + " aktarımı için kaynak ve hedef kodu girin.", 400);
        if (string.Equals(source.Trim(), target.Trim(), StringComparison.OrdinalIgnoreCase)) throw new CardRuleException(card + " aktarımında kaynak ve hedef aynı olamaz.", 400);
    }
}
