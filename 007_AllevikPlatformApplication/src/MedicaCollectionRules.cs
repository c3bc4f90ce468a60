/*
 * Turns a Medica collection into the voucher records it is written as. Money derives the TL and
 * foreign amounts and the rate, and Type picks the header type from the kind and refund flag.
 * Build combines both into an ImportedRecordGraph: a header, an optional bank movement, and a
 * customer entry whose references point at earlier records in the graph by index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using static Allevik.Platform.Application.Medica.CollectionIntegrationModel;

namespace Allevik.Platform.Application
{
    public sealed record MedicaCollectionMoney(decimal Paid, decimal Exchanged, decimal Rate,
        int Currency);
    public static class MedicaCollectionRules
    {
        /// <summary>
        /// A missing or null field reads as an empty string, formatted invariantly.
        /// </summary>
        private static string S(IReadOnlyDictionary<string, object?> row, string field) =>
            Convert.ToString(row.GetValueOrDefault(field), CultureInfo.InvariantCulture) ?? "";
        /// <summary>
        /// Missing, null and DBNull fields all read as 0.
        /// </summary>
        private static decimal N(IReadOnlyDictionary<string, object?> row, string field) =>
            row.GetValueOrDefault(field) is null or DBNull ? 0
                : Convert.ToDecimal(row[field], CultureInfo.InvariantCulture);

        public static MedicaCollectionMoney Money(MedicaDocument doc)
        {
            Root source = doc.Collection ?? throw new ArgumentException(
                "Medica tahsilat bilgisi eksik.");
            // Signs are dropped here; direction comes only from the refund flag in Build.
            var exchanged = Math.Abs(source.ExchangedAmount);
            var paid = Math.Abs(source.PaidAmount);
            decimal rate;
            try
            {
                // The rate is TL per foreign unit: paid 100 and exchanged 3200 give 32. Paid 0
                // raises DivideByZeroException, an ArithmeticException, so the rate becomes 1.
                rate = exchanged / paid;
            }
            catch (ArithmeticException)
            {
                rate = 1;
            }
            return new MedicaCollectionMoney(paid, exchanged, rate,
                MedicaNativeRules.DovizTuruGetir(source.Currency?.IsoCode));
        }

        /// <summary>
        /// The header type of a collection kind: cash 1 (2 for a refund), bank 2 (4 for a refund),
        /// POS 2 and exchange difference 90, the same codes as the kinds' numbering series.
        /// </summary>
        static short Type(MedicaDocument doc) => doc.Kind switch
        {
            "cash" => (short)(doc.Refund ? 2 : 1), "bank" => (short)(doc.Refund ? 4 : 2),
            "pos" => 2, "exchange" => 90,
            _ => throw new ArgumentException("Bilinmeyen Tahsilat Türü: " + doc.Payment)
        };

        /// <summary>
        /// The collection's records: a cash voucher (KasaFisleri), a bank voucher (BankaFisleri)
        /// with its movement, or a customer voucher (CariHareketFisleri, POS with its bank
        /// movement), each with the customer entry. Amounts are in TL (the exchanged amount); the
        /// paid amount is the foreign amount. A collection credits the customer, a refund debits
        /// it. The header carries Ozelkod = Reference, which the duplicate check reads.
        /// </summary>
        public static ImportedRecordGraph Build(MedicaDocument doc, string number, int customerId,
            int salesId, IReadOnlyDictionary<string, object?> customer,
            IReadOnlyDictionary<string, object?>? account, ImportedRecordActor actor, bool hidden)
        {
            var source = doc.Collection ?? throw new ArgumentException("Medica tahsilat bilgisi eksik.");
            var money = Money(doc);
            // Type throws for any kind other than cash, bank, pos or exchange, so the switch below
            // only sees those four kinds.
            var type = Type(doc);
            var amount = money.Exchanged;
            var date = doc.Date;
            // +1 for a collection and -1 for a refund, written as GirisCikisKodu on entries and
            // movements.
            var sign = doc.Refund ? -1 : 1;
            var description = (doc.Refund ? "Medica İade: " : "Medica Tahsilat: ") + doc.Payment +
                " | Hasta: " + S(customer, "Adi") + " | Kaydeden: " + source.CreatedByUser?.FullName;
            // Returns a fresh dictionary on each call, so the header, entries and movements can be
            // changed independently.
            Dictionary<string, object?> Common() => new()
            {
                ["SirketKodu"] = actor.Company, ["BolumKodu"] = actor.Department, ["Tarih"] = date,
                ["No"] = number, ["GizliBelge"] = hidden, ["PlasiyerId"] = salesId,
                ["Aciklama"] = description, ["DovizTuru"] = money.Currency, ["DovizKuru"] = money.Rate
            };
            var header = Common();
            header["Turu"] = type; header["Durumu"] = 0; header["BelgeNo"] = "Medicasimple";
            header["Ozelkod"] = doc.Reference; header["EklemeZamani"] = actor.Now;
            header["EkleyenKullaniciId"] = actor.UserId; header["EkleyenKullaniciAdiSoyadi"] = actor.UserName;
            // The customer entry of every kind; its document reference is filled by the writer.
            Dictionary<string, object?> Current(int module, int entryType)
            {
                var entry = Common();
                entry["CariId"] = customerId; entry["HareketModul"] = module; entry["Turu"] = entryType;
                // The customer entry takes a collection as Alacak and a refund as Borc; the bank
                // movement below mirrors this the other way round.
                entry["GirisCikisKodu"] = sign; entry["Borc"] = doc.Refund ? amount : 0m;
                entry["Alacak"] = doc.Refund ? 0m : amount; entry["Tutar"] = amount; entry["AcikTutar"] = amount;
                entry["DovizTutar"] = money.Paid; entry["BelgeNo"] = number; entry["BelgeOzelKodu"] = doc.Reference;
                entry["Vade"] = date; entry["KayitTarihi"] = actor.Now; entry["AmbarId"] = -1;
                return entry;
            }
            Dictionary<string, object?> BankMovement(int module, int movementType, object? bankId)
            {
                var movement = Common();
                movement["CariId"] = customerId; movement["HareketModul"] = module; movement["Turu"] = movementType;
                movement["GirisCikisKodu"] = sign; movement["Borc"] = doc.Refund ? 0m : amount;
                movement["Alacak"] = doc.Refund ? amount : 0m; movement["Tutar"] = amount;
                movement["DovizTutar"] = money.Paid; movement["BankaId"] = bankId ?? 0; movement["KasaId"] = 0;
                movement["KayitTarihi"] = actor.Now;
                return movement;
            }
            // The account id is the account row's PosId for POS and its ID otherwise, or 0 when
            // there is no account row.
            var accountId = account is null ? 0 : Convert.ToInt32(account.GetValueOrDefault(doc.Kind == "pos" ? "PosId" : "ID") ?? 0, CultureInfo.InvariantCulture);
            switch (doc.Kind)
            {
                case "cash":
                    header["KasaId"] = accountId; header["CariId"] = customerId; header["BankaHesapId"] = 0;
                    header["CekSenId"] = 0; header["Borc"] = doc.Refund ? 0m : amount;
                    header["Alacak"] = doc.Refund ? amount : 0m; header["Toplam"] = amount; header["DovizToplami"] = money.Paid;
                    // The customer entry's HareketBelgeId refers to record 0, the cash voucher.
                    return new ImportedRecordGraph(new[]
                    {
                        new ImportedGraphRecord("KasaFisleri", "ID", header),
                        new ImportedGraphRecord("CariHareketleri", "ID", Current(4, type), new ImportedGraphReference("HareketBelgeId", 0))
                    });
                case "bank":
                    header["BankaId"] = accountId; header["Tutar"] = amount;
                    // The movement refers to the voucher (record 0), and the customer entry refers
                    // to the movement (record 1). Voucher type 2 or 4 makes the entry type 72 or
                    // 74.
                    return new ImportedRecordGraph(new[]
                    {
                        new ImportedGraphRecord("BankaFisleri", "ID", header),
                        new ImportedGraphRecord("BankaHareketleri", "ID", BankMovement(7, type, accountId),
                            new ImportedGraphReference("BankaFisId", 0), new ImportedGraphReference("HareketBelgeId", 0)),
                        // Bank customer entries are typed 70 + the voucher type and point at the movement.
                        new ImportedGraphRecord("CariHareketleri", "ID", Current(7, 70 + type), new ImportedGraphReference("HareketBelgeId", 1))
                    });
                default:
                    header["Tutar"] = amount;
                    var entry = Current(2, type);
                    // Here the kind is "exchange" (type 90), which gets only the customer voucher
                    // and its entry.
                    if (doc.Kind != "pos")
                        return new ImportedRecordGraph(new[]
                        {
                            new ImportedGraphRecord("CariHareketFisleri", "ID", header),
                            new ImportedGraphRecord("CariHareketleri", "ID", entry, new ImportedGraphReference("HareketBelgeId", 0))
                        });
                    // A POS collection also moves the POS's bank account (type 22, as the mobile
                    // POS collection writes it).
                    entry["PosId"] = accountId;
                    // The POS movement is booked on the account row's BankaHesapId and flagged as
                    // not yet settled. Both it and the customer entry reference the header.
                    var pos = BankMovement(2, 22, account!.GetValueOrDefault("BankaHesapId"));
                    pos["VisaPosId"] = accountId; pos["VisaPosCozuldu"] = false;
                    return new ImportedRecordGraph(new[]
                    {
                        new ImportedGraphRecord("CariHareketFisleri", "ID", header),
                        new ImportedGraphRecord("BankaHareketleri", "ID", pos, new ImportedGraphReference("HareketBelgeId", 0)),
                        new ImportedGraphRecord("CariHareketleri", "ID", entry, new ImportedGraphReference("HareketBelgeId", 0))
                    });
            }
        }
    }
}
