/*
 * Helpers for turning an incoming despatch into an invoice: scaling a price by a positive factor,
 * picking a material's fixed sales or purchase price from the company's price-list setting, and
 * checking that an edited invoice input still matches the parsed despatch. Every failure surfaces
 * as ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Allevik.Platform.Application;

public static class IncomingDispatchRules
{
    public static decimal Multiply(decimal value, decimal factor)
    {
        if (factor <= 0) throw new ArgumentException("Fiyat çarpanı sıfırdan büyük olmalıdır.");
        // Decimal multiplication throws OverflowException past the decimal range regardless of
        // checked context; it is rethrown as ArgumentException. Zero or negative values pass
        // through unchanged in sign.
        try { return value * factor; } catch (OverflowException) { throw new ArgumentException("Gelen e-irsaliye fiyatı desteklenen decimal sınırını aşıyor."); }
    }
    public static decimal CompanyFixed(IReadOnlyDictionary<string, object?> material, IReadOnlyDictionary<string, object?> company, bool sales)
    {
        object? rawKind = company.GetValueOrDefault(sales ? "SatisFiyatListesiTipi" : "AlisFiyatListesiTipi");
        // A missing or DBNull setting means list 1.
        int kind = rawKind is null or DBNull ? 1 : Convert.ToInt32(rawKind, CultureInfo.InvariantCulture);
        decimal Price(string key)
        {
            object? value = material.GetValueOrDefault(key);
            return value is null or DBNull ? 0 : Convert.ToDecimal(material[key], CultureInfo.InvariantCulture);
        }
        if (kind == 0)
        {
            // For kind 0, walks lists 1 to 5 and returns 0 at the first absent FiyatS column;
            // otherwise it takes the first index whose FiyatS is positive. For example, FiyatS1=0
            // and FiyatS2=12 in purchase mode returns FiyatA2.
            for (int index = 1; index <= 5; index++) { object? list = material.GetValueOrDefault("FiyatS" + index); if (list is null or DBNull) return 0; if (Price("FiyatS" + index) > 0) return Price((sales ? "FiyatS" : "FiyatA") + index); }
            return 0;
        }
        // Kinds outside 1 to 5 yield 0; kind 3 in purchase mode reads FiyatA3.
        return kind is < 1 or > 5 ? 0 : Price((sales ? "FiyatS" : "FiyatA") + kind);
    }
    public static void ValidateTransfer(IncomingDispatchDocument source, InvoiceEditInput input, DateTime recordDate)
    {
        // The input must be a new record of type 11 or 13 with the source number and recordDate,
        // the same line count, no discount, VAT excluded, manual numbering and a currency that is
        // absent or of type 1 at rate 1.
        if (input.Id != 0 || input.Type is not (11 or 13) || input.Number != source.Number || input.Date != recordDate || input.Lines.Length != source.Lines.Length || input.GeneralDiscount != 0 || input.VatIncluded || input.NumberingMode != "manual" || input.Incoming is not null || input.Currency is { Type: not 1 } or { Rate: not 1 })
            throw new ArgumentException("Gelen e-irsaliye kimliği, türü veya kalem sayısı değiştirilemez.");
        for (int i = 0; i < input.Lines.Length; i++)
        {
            // Lines are matched by position, so input line i is checked against source line i; a
            // null Extra yields a null code.
            var line = input.Lines[i]; if (line.Id != 0 || line.Quantity != source.Lines[i].Quantity || line.Discounts.Any(d => d != 0) || line.Price < 0 || line.ExtraTax is not null || line.Currency is { Type: not 1 } or { Rate: not 1 } || line.Extra?.CustomerMaterialCode != source.Lines[i].Code)
                throw new ArgumentException("Gelen e-irsaliye miktarı/iskontosu değiştirilemez; ERP malzeme ve birim eşlemesini kontrol edin.");
        }
        // Lines sharing a non-empty sender code must all map to one MaterialId; lines with an
        // empty code are not grouped.
        foreach (var group in source.Lines.Select((line, index) => (line, index)).Where(x => !string.IsNullOrEmpty(x.line.Code)).GroupBy(x => x.line.Code)) if (group.Select(x => input.Lines[x.index].MaterialId).Distinct().Count() > 1) throw new ArgumentException("Aynı gönderen ürün koduna farklı malzemeler eşlenemez.");
    }
}
