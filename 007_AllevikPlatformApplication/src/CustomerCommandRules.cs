/*
 * Turns a customer context-menu command into a set of field changes plus a message, without
 * touching any stored record. Change reads the customer's current type, previous type and flags,
 * then returns only the fields that would actually differ, keyed by column name. Forwarded marks
 * the types that "send" commands move a customer into, which the restore command (send-5) is
 * limited to. Unknown commands and restores that cannot be resolved throw CardRuleException with a
 * 400 or 409 status.
 */
namespace Allevik.Platform.Application;

public static class CustomerContextRules
{
    /// <summary>
    /// The set 3, 4, 6, 7, 90 matches exactly the targets of send-0 to send-4.
    /// </summary>
    public static bool Forwarded(short type) => type is 3 or 4 or 6 or 7 or 90;

    public static CustomerContextChange Change(string command, short type, short? previous, bool? active, bool? risk, bool? overdue)
    {
        var changes = new Dictionary<string, object?>();
        string message;

        switch (command)
        {
            case "active":
            case "passive":
            {
                var value = command == "active";
                // A null current flag differs from both true and false, so it always produces a
                // change.
                if (active != value) changes["Aktif"] = value;
                message = value ? "Cari Kullanıma Alındı" : "Cari Kullanım Dışına Alındı";
                break;
            }
            case "risk-on":
            case "risk-off":
            {
                var value = command == "risk-on";
                if (risk != value) changes["MobilSatisRiskInsiyatifli"] = value;
                message = value ? "Cari Mobil Satış Risk İnsiyatifi Verildi" : "Cari Mobil Satış Risk İnsiyatifi Kaldırıldı";
                break;
            }
            case "overdue-on":
            case "overdue-off":
            {
                var value = command == "overdue-on";
                if (overdue != value) changes["MobilSatisdaGunuGecInsiyatifi"] = value;
                message = value ? "Cari Mobil Günü Geçmiş İnsiyatifi Verildi" : "Cari Mobil Günü Geçmiş İnsiyatifi Kaldırıldı";
                break;
            }
            case "send-0":
            case "send-1":
            case "send-2":
            case "send-3":
            case "send-4":
            {
                var target = command switch
                {
                    "send-0" => (short)90,
                    "send-1" => (short)7,
                    "send-2" => (short)3,
                    "send-3" => (short)4,
                    _ => (short)6
                };
                if (type != target)
                {
                    changes["Turu"] = target;
                    // The previous type is kept only when leaving a non-forwarded type, or when
                    // none is stored yet. For example, type 1 sent to 3 stores 1; then sending 3
                    // to 7 keeps 1, so a restore returns to 1.
                    if (!Forwarded(type) || previous is null) changes["ArsivOncekiTuru"] = type;
                }
                message = target == 90 ? "Cari Arşive Gönderildi" : target == 7 ? "Cari Avukata Gönderildi" : target == 3 ? "Cari E-Ticarete Gönderildi" : target == 4 ? "Cari Toptancıya Gönderildi" : "Cari Müstahsile Gönderildi";
                break;
            }
            case "send-5":
            {
                if (!Forwarded(type)) throw new CardRuleException("Cari gönderilen bir türde değil.", 409, null);
                // A missing previous type, or one equal to the current type, is accepted only from
                // the archive (90), which restores to 0. From any other forwarded type this case
                // throws.
                var restored = previous is null || previous.Value == type ? type == 90 ? (short)0 : throw new CardRuleException("Carinin önceki türü kayıtlı değil; geri alma yapılamaz.", 409, null) : previous.Value;
                changes["Turu"] = restored;
                changes["ArsivOncekiTuru"] = null;
                message = type == 90 ? "Cari Arşivden Geri Alındı" : type == 7 ? "Cari Avukattan Geri Alındı" : type == 3 ? "Cari E-Ticaretten Geri Alındı" : type == 4 ? "Cari Toptancıdan Geri Alındı" : "Cari Müstahsilden Geri Alındı";
                break;
            }
            default:
                throw new CardRuleException("Cari sağ tık komutu geçersiz.", 400, null);
        }

        return new CustomerContextChange(changes, message);
    }
}

/// <summary>
/// Status and Hidden default to "all".
/// </summary>
public sealed record CustomerCurrencyTotalsFilter(DateTime From, DateTime To, string Status = "all", string Hidden = "all", bool HideTry = false);

public sealed record CustomerCurrencyBucket(int? CurrencyId, decimal Debit, decimal Credit, decimal Balance, decimal ForeignDebit, decimal ForeignCredit, decimal ForeignBalance);

public sealed record CustomerCurrencyDefinition(int Id, string Code, decimal Rate);
