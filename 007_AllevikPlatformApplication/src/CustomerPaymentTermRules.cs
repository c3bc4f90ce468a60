/*
 * Checks a customer payment term and converts it into a dictionary keyed by fixed field names, and
 * lists display names indexed by interval type.
 */
using System.Collections.Generic;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Application;

public static class CustomerPaymentTermRules
{
    public static Dictionary<string, object?> Values(CustomerPaymentTerm input)
    {
        if (input.Id < 0 || input.Code is null || input.Name is null || input.IntervalType > 4)
        {
            throw new CardRuleException("Ödeme vade türü geçersiz.");
        }
        // With installments on and an interval value of zero, the stored interval type is forced
        // to 4 regardless of the input's own type.
        return new()
        {
            ["OdemeKodu"] = input.Code, ["Aciklama"] = input.Name, ["Gun"] = input.Days,
            ["SabitGun"] = input.FixedDate?.Date,
            ["Taksitli"] = input.Installments, ["TaksitAraligiTuru"] = input.Installments && input.IntervalValue == 0 ? (byte)4 : input.IntervalType,
            ["TaksitAraligiDeger"] = input.IntervalValue, ["TaksitSayisi"] = input.Count
        };
    }
    public static IReadOnlyList<string> IntervalNames { get; } =
        ["", "Peşinatlı Ayın Belli Günü", "Peşinatsız Ayın Belli Günü", "Peşinatlı Taksitli", "Peşinatsız Taksitli"];
}
