/*
 * Moves mobile collection receipts into financial records inside one serializable transaction.
 * Transfer checks each requested receipt's version, status, transfer mark and hidden-document
 * access, and resolves the customer, salesperson and project under HOLDLOCK. It then posts cash
 * and card lines through TransferPayment and cheque and note lines through TransferInstruments,
 * marking every posted detail row and finally the receipt header as transferred.
 * TransferInstruments writes one bordro header, then a paper record and a movement row per line,
 * with customer postings either per line or once for the whole group. Any failed check throws
 * before the commit, so disposing the transaction rolls back every write.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class MobileFieldStore
{
    /// <summary>
    /// Returns an object whose rows hold each receipt id with its document labels. The optional
    /// reauthorize callback runs once after all receipts are processed and before the commit, so if
    /// it throws, nothing is committed.
    /// </summary>
    internal async Task<object> Transfer(MobileCollectionTransfer input, MobileTransferContext user, CancellationToken ct, Func<Task>? reauthorize = null)
    {
        MobileCollectionRules.Validate(input);
        // Serializable isolation together with the HOLDLOCK reads keeps the rows that were read
        // locked until the commit, so the checks below stay valid while the writes happen.
        var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var results = new List<object>();
            foreach (var requested in input.Rows)
            {
                var row = await CollectionRow(requested.Id, tx, ct);
                // The stored version must match the one the client opened; any change to the
                // receipt or its lines gives a 409 error.
                var version = await CollectionVersion(requested.Id, tx, ct);
                if (version != requested.Version)
                    throw new CardRuleException("Tahsilat veya kalemleri değişti. Yeniden açın.", 409);
                // Only status 1 can be transferred; any other status is rejected.
                if (Integer(row, "DURUMU") != 1)
                    throw new CardRuleException("İptal veya mükerrer tahsilat aktarılamaz.", 409);
                if (row.GetValueOrDefault("NETSISAKTARIM") != null)
                    throw new CardRuleException("Tahsilat zaten aktarılmış.", 409);
                var hidden = Integer(row, "GIZLIBELGE") == 1;
                if (hidden && !user.HiddenAllowed)
                    throw new ErpAccessDeniedException();
                var customers = await Rows(
                    "SELECT c.* FROM dbo.Cariler c WITH(HOLDLOCK) WHERE c.Kodu=@code AND c.SirketKodu=@company AND " + CustomerScope("c"),
                    tx,
                    ct,
                    ("@code", row["CARIKOD"]), ("@company", company));
                // No matching customer in this company and scope means access denied. More than
                // one match makes SingleOrDefault throw instead.
                var customer = customers.SingleOrDefault() ?? throw new ErpAccessDeniedException();
                var salespeople = await Rows(
                    "SELECT PlasiyerId FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE Kodu=@code AND SirketKodu=@company",
                    tx,
                    ct,
                    ("@code", row["STKOD"]), ("@company", company));
                // Salesperson and project are optional, and a missing match leaves rep or proj
                // null.
                var salesperson = salespeople.SingleOrDefault();
                var projects = await Rows(
                    "SELECT Id FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE Kodu=@code AND SirketKodu=@company",
                    tx,
                    ct,
                    ("@code", Text(row, "PROJEKODU")), ("@company", company));
                var project = projects.SingleOrDefault();
                var rep = salesperson is null ? (int?)null : Integer(salesperson, "PlasiyerId");
                int? proj = project is null ? null : Integer(project, "Id");
                // The date comes from the date part of SpecialDate if it is given, then from the
                // receipt's TARIH, and otherwise the transfer fails.
                var date = input.SpecialDate?.Date ?? row["TARIH"] as DateTime? ?? throw new ArgumentException("Tahsilat tarihi eksik.");
                var receipt = Text(row, "MAKBUZNO");
                // Lines that already carry a transfer mark are skipped.
                var lines = (await CollectionLines(requested.Id, tx, ct))
                    .Where(line => line.GetValueOrDefault("NETSISAKTARIM") == null).ToArray();
                if (lines.Length == 0)
                    throw new CardRuleException("Aktarılacak tahsilat kalemi bulunmuyor.", 409);
                // Every remaining line must have a type from 1 to 4; one unknown type aborts the
                // whole transfer.
                if (lines.Any(line =>
                {
                    var type = Integer(line, "TURKOD");
                    return type is < 1 or > 4;
                }))
                    throw new CardRuleException("Tahsilat türü ERP aktarımında tanımlı değil.", 409);
                var documents = new List<string>();
                // Types 1 and 2 are each posted as a separate payment and labelled "Nakit" or
                // "Visa".
                foreach (var line in lines.Where(line =>
                {
                    var type = Integer(line, "TURKOD");
                    return type is 1 or 2;
                }))
                {
                    var number = await TransferPayment(tx, input, user, row, line, customer, date, rep, proj, hidden, ct);
                    documents.Add((Integer(line, "TURKOD") == 1 ? "Nakit: " : "Visa: ") + number);
                    await MarkTransferred(tx, "ST_TABLO_TAHSILATDETAY", Integer(line, "ID"), receipt + " ( " + number + " )", user, ct);
                }
                foreach (var type in new[] { 3, 4 })
                {
                    var source = lines.Where(line => Integer(line, "TURKOD") == type).ToArray();
                    if (source.Length == 0) continue;
                    // With GroupReceipts, all lines of one type share a single bordro; without it,
                    // each line gets its own. Three cheque lines therefore give one bordro or
                    // three.
                    var groups = input.GroupReceipts
                        ? new[] { source } : source.Select(line => new[] { line }).ToArray();
                    foreach (var group in groups)
                    {
                        var number = await TransferInstruments(tx, user, row, group, customer, date, rep, proj, hidden, type == 4, input.GroupReceipts, input.CalculateCustomerDue, ct);
                        // A null number means nothing was written, so these lines stay unmarked.
                        if (number is null) continue;
                        documents.Add((type == 3 ? "Çek: " : "Senet: ") + number);
                        foreach (var item in group)
                            await MarkTransferred(tx, "ST_TABLO_TAHSILATDETAY", Integer(item, "ID"), receipt + " ( " + number + " )", user, ct);
                    }
                }
                // Any unmarked line of type 1 or 2, or any unmarked line with a positive amount,
                // aborts the transfer. Cheque or note lines with a zero or negative amount, which
                // grouping leaves out, are allowed to remain.
                var pending = await Rows(
                    "SELECT ID FROM dbo.ST_TABLO_TAHSILATDETAY WHERE FISID=@id AND NETSISAKTARIM IS NULL AND (TURKOD IN(1,2) OR TUTAR>0)",
                    tx,
                    ct,
                    ("@id", requested.Id));
                if (pending.Count > 0)
                    throw new CardRuleException("Tahsilatın aktarılmamış kalemleri kaldı. İşlem geri alındı.", 409);
                if (documents.Count == 0)
                    throw new CardRuleException("Aktarılabilecek tutarlı kalem bulunamadı.", 409);
                // The header mark joins the labels with " ,", for example "Nakit: A ,Çek: B".
                await MarkTransferred(tx, "ST_TABLO_TAHSILATFIS", requested.Id, string.Join(" ,", documents), user, ct);
                await Log(tx, user.User, user.Name, requested.Id, "Mobil tahsilat mali kayıtlara aktarıldı", false, ct);
                results.Add(new { id = requested.Id, documents });
            }
            if (reauthorize is not null)
                await reauthorize();
            await tx.CommitAsync(ct);
            return new { rows = results };
        }
        finally
        {
            // Disposing an uncommitted SqlTransaction rolls it back, which undoes the work of
            // every exception path.
            if (tx is not null)
                tx.Dispose();
        }
    }

    /// <summary>
    /// Writes one cheque or note bordro for the given lines and returns its number, or null when
    /// there is nothing to write. Here note selects notes over cheques.
    /// </summary>
    private async Task<string?> TransferInstruments(
        SqlTransaction tx,
        MobileTransferContext user,
        Dictionary<string, object?> row,
        Dictionary<string, object?>[] source,
        Dictionary<string, object?> customer,
        DateTime date,
        int? rep,
        int? project,
        bool hidden,
        bool note,
        bool grouped,
        bool calculateCustomerDue,
        CancellationToken ct)
    {
        // Grouped transfers drop lines with a zero or negative amount; ungrouped transfers keep
        // every line.
        var lines = source.Where(line => !grouped || Number(line, "TUTAR") > 0).ToArray();
        if (lines.Length == 0) return null;
        var total = lines.Sum(line => Number(line, "TUTAR"));
        if (grouped && total <= 0) return null;
        // Code 11 is used for notes and 1 for cheques, both for numbering and for the header type.
        var number = await TransferNumber(tx, 6, note ? 11 : 1, "CekSenetBordrolari", "ID", user, ct);
        var header = FinancialHeader(user, date, number, note ? 11 : 1, rep, project, hidden);
        header["IslemBordroTuru"] = 0;
        header["BelgeNo"] = "Mobil";
        header["CariId"] = customer["CariId"];
        header["Tutar"] = total;
        header["Aciklama"] = "Mobil " + (note ? "Senet" : "Çek") + " Tahsilatı " + Short(Text(customer, "Adi"), 10) + " MakNo:" + Text(row, "MAKBUZNO");
        // For a grouped bordro, the due date comes from MobileCollectionRules.AverageDue over each
        // line's due date and amount, with date as the base. A single line uses its own VADE, or
        // date when VADE is missing.
        var due = grouped
            ? MobileCollectionRules.AverageDue(date, lines.Select(line => (line.GetValueOrDefault("VADE") as DateTime?, Number(line, "TUTAR"))))
            : lines[0].GetValueOrDefault("VADE") as DateTime? ?? date;
        header["BordroOrtVade"] = due;
        // The customer's average due is taken only from movements with the same hidden flag.
        // Hidden receipts read only hidden movements, and other receipts read movements whose
        // GizliBelge is null or 0.
        if (grouped && calculateCustomerDue)
        {
            var movements = await Rows("SELECT Tarih,Vade,Borc,Alacak FROM dbo.CariHareketleri WHERE CariId=@id AND SirketKodu=@company AND ((@hidden=1 AND GizliBelge=1) OR (@hidden=0 AND ISNULL(GizliBelge,0)=0))", tx, ct, ("@id", customer["CariId"]!), ("@company", company), ("@hidden", hidden));
            header["CariOrtVade"] = CustomerFinancialRules.AverageDue(movements.Select(movement => new CustomerFinancialMovement(0, movement.GetValueOrDefault("Tarih") as DateTime? ?? date, movement.GetValueOrDefault("Vade") as DateTime?, Number(movement, "Borc"), Number(movement, "Alacak"))).ToArray(), DateTime.Today);
        }
        // The returned id links each paper's movement row to this bordro through BordroId.
        var receipt = await FinancialWrite(tx, "CekSenetBordrolari", "ID", 0, header, ct);
        foreach (var line in lines)
        {
            var amount = Number(line, "TUTAR");
            var maturity = line.GetValueOrDefault("VADE") as DateTime? ?? date;
            // The numbering series depends on kind and hidden flag: note 23, hidden note 27,
            // cheque 21, hidden cheque 25.
            var no = await TransferNumber(tx, 6, note ? hidden ? 27 : 23 : hidden ? 25 : 21, note ? "Senetler" : "Cekler", "Id", user, ct);
            var paper = new Dictionary<string, object?>
            {
                { "Aciklama", "Mobil Kayıt " + Text(line, "SERINO") },
                { "BorcluAdi", customer.GetValueOrDefault("Adi") },
                { "BorcluVergiNoTckNo", customer.GetValueOrDefault("TckNo") },
                { "GizliBelge", hidden },
                { "Ciro", false },
                { "DovizTuru", 1 },
                { "DovizTutari", amount },
                { "Tur", 1 },
                { "Durumu", 0 },
                { "VerenCariId", customer["CariId"] },
                { "No", no },
                { "ProjeId", project },
                { "OdemeYeri", line.GetValueOrDefault("ODEMEYER") },
                { "Ozelkod", "Mobil" },
                { "SeriNo", line.GetValueOrDefault("SERINO") },
                { "SirketKodu", company },
                { "Tutar", amount },
                { "Vade", maturity }
            };
            // Bank fields are filled only for cheques, and HESAPNO goes into both the account
            // number and the IBAN.
            if (!note)
            {
                paper["Banka"] = line.GetValueOrDefault("BANKA");
                paper["BankaHesapNo"] = line.GetValueOrDefault("HESAPNO");
                paper["BankaIBAN"] = line.GetValueOrDefault("HESAPNO");
                paper["BankaId"] = 0;
            }
            var id = await FinancialWrite(tx, note ? "Senetler" : "Cekler", "Id", 0, paper, ct);
            await FinancialWrite(tx, "CekSenetHareketleri", "Id", 0, new Dictionary<string, object?>
            {
                { "Aciklama", "Mobilden Giriş" }, { "CekSenetId", id }, { "SonrakiDurumu", 0 }, { "Banka", note ? "" : line.GetValueOrDefault("BANKA") }, { "BankaHesapNo", note ? "" : line.GetValueOrDefault("HESAPNO") }, { "BankaIBAN", note ? "" : line.GetValueOrDefault("HESAPNO") }, { "BankaId", 0 }, { "BorcluAdi", customer.GetValueOrDefault("Adi") },
                { "BorcluVergiNoTckNo", customer.GetValueOrDefault("VergiNo") }, { "Tarih", date }, { "CariId", customer["CariId"] }, { "PlasiyerId", rep }, { "SirketKodu", company }, { "BolumKodu", branch },
                { "BordroId", receipt }, { "CekSenetTuru", 1 }, { "Senet", note }, { "Cek", !note }, { "ProjeId", project }
            }, ct);
            // An ungrouped bordro or a detailed user gets one customer posting per line, with that
            // line's amount and due date.
            if (!grouped || user.Detailed)
                await TransferCustomer(tx, header, receipt, 6, note ? 65 : 61, Integer(customer, "CariId"), amount, maturity, (note ? "Senet Giriş" : "Çek Giriş") + "  " + Text(header, "Aciklama"), ct);
            // Each paper is logged with kind 1 for a note or 0 for a cheque; the bordro itself is
            // logged below with kind 2.
            await ErpBusinessLog.Write(connection, tx, timeout, company, user.User, user.Name, 6, note ? 1 : 0, id, "Mobil " + (note ? "senet" : "çek") + " kaydı eklendi", true, ct);
        }
        // Otherwise the grouped bordro posts a single customer entry for the total, using the
        // averaged due date.
        if (grouped && !user.Detailed)
            await TransferCustomer(tx, header, receipt, 6, note ? 65 : 61, Integer(customer, "CariId"), total, due, (note ? "Senet Giriş" : "Çek Giriş") + "  " + Text(header, "Aciklama"), ct);
        await ErpBusinessLog.Write(connection, tx, timeout, company, user.User, user.Name, 6, 2, receipt, "Mobil " + (note ? "senet" : "çek") + " bordrosu eklendi", true, ct);
        return number;
    }
}
