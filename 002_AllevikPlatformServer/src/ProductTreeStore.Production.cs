/*
 * Serves the file attachments of product-tree operations, runs a maintenance pass that adds
 * missing placeholder operations, and prepares production documents with their options, numbering,
 * unit price and stock. The file methods first pass through FileOwner, which rejects an operation
 * id that is not among the tree's operations. FileChange and Maintenance run in serializable
 * transactions, compare a version computed from tree snapshots with the client's version, and roll
 * back and rethrow on any exception. ProductionPrice and ProductionStock read document detail rows
 * with update and hold locks inside the caller's transaction.
 */
using System.Data;
using Allevik.Platform.Contracts;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Allevik.Platform.Server;

internal sealed partial class ProductTreeStore
{
    /// <summary>
    /// Loads the tree snapshot, inside the transaction when one is given, and throws access denied
    /// unless one of its operation rows has an Id equal to the operation argument. The snapshot is
    /// returned so callers can reuse it for version checks and logging.
    /// </summary>
    async Task<ProductTreeSnapshot> FileOwner(
        int id,
        int operation,
        SqlTransaction? t,
        CancellationToken ct)
    {
        var snapshot = await Raw(id, t, ct);
        // An operation id that belongs to another tree, or does not exist, fails here before any
        // file is touched.
        if (!snapshot.Operations.Any(r => I(r, "Id") == operation))
            throw new ErpAccessDeniedException();

        return snapshot;
    }

    /// <summary>
    /// Checks ownership outside any transaction, then returns the images, the documents and the
    /// distinct GrupAdi values of the images; for image groups A, A and B the groups are A and B.
    /// </summary>
    internal async Task<object> FileMetadata(
        int id,
        int operation,
        CancellationToken ct)
    {
        await FileOwner(id, operation, null, ct);
        var metadata = await OperationFiles().Metadata(operation, ct);

        return new
        {
            metadata.Images,
            metadata.Documents,
            groups = metadata.Images
                .Select(r => S(r, "GrupAdi"))
                .Distinct()
        };
    }

    /// <summary>
    /// Images get a content type detected from their bytes; documents are always sent as
    /// application/octet-stream.
    /// </summary>
    internal async Task<object> File(
        int id,
        int operation,
        int file,
        bool image,
        CancellationToken ct)
    {
        await FileOwner(id, operation, null, ct);
        var content = await OperationFiles().Read(operation, file, image, ct);
        var mime = image
            ? ErpCardAttachments.ImageMime(content.Bytes)
            : "application/octet-stream";
        
        // A recognised image is sent with no download name, while documents and images whose type
        // falls back to octet-stream are sent under their stored name; range requests are enabled
        // for partial downloads.
        return Results.File(
            content.Bytes,
            mime,
            image && mime != "application/octet-stream"
                ? null
                : content.Name,
            enableRangeProcessing: true);
    }

    /// <summary>
    /// Applies one add or delete action to an operation's images or documents, keyed off the
    /// action's "image-" prefix and its "-add" or "-delete" suffix, and returns the file id and the
    /// new tree version.
    /// </summary>
    internal async Task<object> FileChange(
        int id,
        int operation,
        ProjectFileCommand input,
        CancellationToken ct)
    {
        // A scope mismatch is rejected before any transaction is opened.
        if (input.Scope != context.Scope)
            throw new ErpAccessDeniedException();

        using var t = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable,
            ct);
        try
        {
            var s = await FileOwner(id, operation, t, ct);
            // Optimistic concurrency check: if the tree or its files changed since the client read
            // the version, the request fails with 409 and the client must reopen the tree.
            if (SectoralDefinitionStore.Version(s) != input.Version)
                throw new CardRuleException(
                    "Ürün ağacı veya dosyaları değişti. Yeniden açın.",
                    409);
            // Single cannot find zero rows here because FileOwner already found a match; it would
            // still throw if two operation rows shared the Id.
            var op = s.Operations.Single(r => I(r, "Id") == operation);
            // For deletes, the file details are read before Change removes the row, so the
            // business log can still describe what was deleted; other actions log no details.
            var details = input.Action.EndsWith("-delete", StringComparison.Ordinal)
                ? await OperationFiles(t).Describe(
                    operation,
                    input.FileId,
                    input.Action.StartsWith("image-", StringComparison.Ordinal),
                    ct)
                : null;
            // For "document-add" the MIME type is derived from the file name and the client's Mime
            // is ignored; every other action passes the client's value.
            var fileId = await OperationFiles(t).Change(
                operation,
                input.FileId,
                input.Action,
                input.Description,
                input.Group,
                input.Name,
                input.Action == "document-add"
                    ? PropertyTypeCards.DocumentMime(input.Name)
                    : input.Mime,
                input.Bytes,
                context.Company,
                context.UserId,
                ct);
            
            // Newly added rows are stamped with the tree id and the operation's OperasyonId. The
            // table name comes from OperationFilesSchema and the key column differs between images
            // ("ID") and documents ("Id"); the owner condition keeps the update on a row tied to
            // this operation.
            if (input.Action.EndsWith("-add", StringComparison.Ordinal))
            {
                var image = input.Action.StartsWith(
                    "image-",
                    StringComparison.Ordinal);
                await Execute(
                    t,
                    $"UPDATE dbo.[{(image ? OperationFilesSchema.Images : OperationFilesSchema.Documents)}] SET UrunAgacId=@tree,OperasyonId=@op WHERE [{(image ? "ID" : "Id")}]=@file AND UrunAgacOperasyonId=@owner",
                    ct,
                    ("@tree", id),
                    ("@op", I(op, "OperasyonId")),
                    ("@file", fileId),
                    ("@owner", operation));
            }
            // Writes the business log inside the same transaction, so a later failure rolls it
            // back together with the file change; the card is described by the header's No and
            // Adi, plus the delete details when present.
            await ErpBusinessLog.Write(
                connection,
                t,
                timeout,
                context.Company,
                context.UserId,
                context.Name,
                3,
                1,
                id,
                "Ürün Ağacı Operasyonu · " + input.Action,
                false,
                ct,
                input.Action.EndsWith("-delete", StringComparison.Ordinal),
                null,
                ErpBusinessLog.Card(
                    s.Header.GetValueOrDefault("No"),
                    s.Header.GetValueOrDefault("Adi"),
                    details));
            // The version is recomputed from a fresh read inside the transaction, so it includes
            // this change and the client can send it with its next request.
            var version = SectoralDefinitionStore.Version(await Raw(id, t, ct));
            await t.CommitAsync(ct);
            
            return new
            {
                id = fileId,
                version
            };
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when ct has already been
            // cancelled; the bare throw keeps the original exception.
            await t.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Works in two phases. With null input it is a preview: it counts the active allowed trees and
    /// the missing operations, returns a version, and rolls back. With input it requires matching
    /// scope, Confirm and the previewed version, then inserts the missing rows.
    /// </summary>
    internal async Task<object> Maintenance(
        TreeMaintenance? input,
        CancellationToken ct)
    {
        if (input is not null &&
            (input.Scope != context.Scope || !input.Confirm))
            throw new ErpAccessDeniedException();

        using var t = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable,
            ct);
        try
        {
            // HOLDLOCK under serializable isolation locks the set of active heads; Allowed filters
            // in memory, so the limit below counts only allowed heads.
            var heads = (await Rows(
                t,
                "SELECT * FROM dbo.UrunAgaclari WITH(HOLDLOCK) WHERE SirketKodu=@c AND Aktif=1 ORDER BY Id",
                ct,
                ("@c", context.Company)))
                .Where(Allowed)
                .ToArray();
            // More than 10000 allowed heads fails with 409 before any snapshot is loaded.
            if (heads.Length > 10000)
                throw new CardRuleException(
                    "Bakım kapsamı güvenli işlem sınırını aşıyor.",
                    409);
            var snapshots = new List<ProductTreeSnapshot>();
            var missing = new List<(
                ProductTreeSnapshot Tree,
                Dictionary<string, object?> Line,
                int Sequence)>();
            foreach (var head in heads)
            {
                var tree = await Raw(I(head, "Id"), t, ct);
                snapshots.Add(tree);
                // The sequence counts only lines whose material has Turu 2, and it advances for
                // each such line whether or not it is missing. For covered, missing, missing lines
                // the missing ones get sequences 1 and 2.
                var sequence = 0;
                foreach (var line in tree.Lines)
                {
                    var material = await Material(I(line, "MalzemeId"), t, ct);
                    if (I(material, "Turu") != 2)
                        continue;
                    // A line is covered when an operation row points to it through AgacDetayId and
                    // has OperasyonId 0; every other Turu 2 line is queued for an insert.
                    if (!tree.Operations.Any(r =>
                        I(r, "AgacDetayId") == I(line, "Id") &&
                        I(r, "OperasyonId") == 0))
                        missing.Add((tree, line, sequence));
                    sequence++;
                }
            }
            // The version covers every loaded snapshot, so a change to any tree in scope between
            // preview and confirm makes the confirm fail.
            var version = SectoralDefinitionStore.Version(snapshots);
            if (input is null)
            {
                // The preview writes nothing; rolling back only releases the locks taken by the
                // reads.
                await t.RollbackAsync(ct);
                return new
                {
                    scope = context.Scope,
                    version,
                    trees = heads.Length,
                    operations = missing.Count
                };
            }
            if (version != input.Version)
                throw new CardRuleException(
                    "Bakım kapsamındaki ağaçlar değişti. Önizlemeyi yeniden alın.",
                    409);
            // Each missing line gets an operation row with OperasyonId, parent ids and times set
            // to zero and no special machine, ordered by the sequence computed above.
            foreach (var missed in missing)
                await Write(
                    t,
                    "UrunAgacOperasyonlari",
                    0,
                    new()
                    {
                        ["Agacıd"] = I(
                            missed.Tree.Header,
                            "Id"),
                        ["AgacDetayId"] =I(missed.Line, "Id"),
                        ["OperasyonId"] = 0,
                        ["UstId"] = 0,
                        ["UstMalzemeId"] = 0,
                        ["SiraNo"] = missed.Sequence,
                        ["HazirlikSuresiDk"] = 0m,
                        ["BirimIslemSuresiDk"] = 0m,
                        ["OzelMakine"] = false,
                        ["OzelMakineId"] = 0,
                        ["EkleyenKullanici"] = context.Name + " · Web App",
                        ["EklemeTarihi"] = DateTime.Now
                    },
                    ct);
            // Missing entries for one tree share one snapshot object, so Distinct gives each tree
            // with at least one insert one header update and one audit entry.
            foreach (var tree in missing.Select(r => r.Tree).Distinct())
            {
                await Write(
                    t,
                    "UrunAgaclari",
                    I(tree.Header, "Id"),
                    new()
                    {
                        ["Degistiren"] = context.Login,
                        ["DegistirenAdiSoyadi"] = context.Name + " · Web App",
                        ["DegistirmeTarihi"] = DateTime.Now
                    },
                    ct);
                await Audit(
                    t,
                    I(tree.Header, "Id"),
                    tree.Header,
                    "Operasyon Grup Kontrolü",
                    ct);
            }
            await t.CommitAsync(ct);
            
            return new
            {
                operations = missing.Count
            };
        }
        catch
        {
            await t.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Each access builds a new store from the current context with fixed 0 and false arguments and
    /// an empty policy when none is set; it shares this store's connection and timeout.
    /// </summary>
    TreeWorkOrderStore WorkOrderStore => new(
        connection,
        new ProductionDocumentContext(
            context.Company,
            0,
            context.UserId,
            context.Login,
            context.Name,
            context.Scope,
            context.Access,
            context.Admin,
            context.CanPrices,
            false,
            context.Policy ?? []),
        timeout);

    /// <summary>
    /// Reads the table schema inside the transaction and validates the values against it, treating
    /// id 0 as a new record, before SqlRecordWriter writes the row by the given key column.
    /// </summary>
    async Task<int> ProductionWrite(
        SqlTransaction t,
        string table,
        string key,
        int id,
        Dictionary<string, object?> values,
        CancellationToken ct)
    {
        SqlRecordSchema.Validate(
            await SqlRecordSchema.Read(connection, t, table, timeout, ct),
            values,
            id == 0);

        return await SqlRecordWriter.Write(
            connection,
            t,
            table,
            key,
            id,
            values,
            timeout,
            ct);
    }

    /// <summary>
    /// Builds the template for a new production document from a tree. With a positive order, the
    /// work order must be in a state that allows "complete" and must belong to this tree, otherwise
    /// the call throws.
    /// </summary>
    internal async Task<object> ProductionOptions(
        int id,
        CancellationToken ct,
        int order = 0)
    {
        var s = await Raw(id, null, ct);
        var work = order > 0
            ? await WorkOrderStore.Read(order, null, ct)
            : null;
        if (work != null)
        {
            TreeWorkOrderRules.DemandState(
                I(work.Header, "Durumu"),
                "complete");
            if (I(work.Header, "UrunAgaciId") != id)
                throw new ErpAccessDeniedException();
        }
        var main = await Material(I(s.Header, "AnaMalzemeId"), null, ct);
        var departmentsAll = await Rows(
            null,
            "SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@c ORDER BY BolumKodu",
            ct,
            ("@c", context.Company));
        // Only departments the user may access are offered; the first becomes the default and also
        // scopes the numbering read below, or "" when none is allowed.
        var departments = departmentsAll
            .Where(r => context.Access.Unrestricted ||
                context.Access.Departments.Contains(S(r, "code")))
            .ToArray();
        var department = departments.FirstOrDefault() is { } first
            ? S(first, "code")
            : "";
        var lines = new List<Dictionary<string, object?>>();
        foreach (var row in s.Lines)
        {
            var material = await Material(
                I(row, "MalzemeId"),
                null,
                ct);
            // Quantity starts at the gross amount and waste is gross minus net, so gross 10 and
            // net 8.5 give waste 1.5. A unit sequence of 0 becomes 1, and a factor of zero or less
            // becomes 1.
            var value = new Dictionary<string, object?>
            {
                ["sourceLineId"] = I(row, "Id"),
                ["materialId"] = I(row, "MalzemeId"),
                ["code"] = S(material, "Kodu"),
                ["name"] = S(material, "Adi"),
                ["gross"] = N(row, "BrutMiktar"),
                ["grossWaste"] = N(row, "BrutMiktar") - N(row, "NetMiktar"),
                ["quantity"] = N(row, "BrutMiktar"),
                ["waste"] = N(row, "BrutMiktar") - N(row, "NetMiktar"),
                ["unit"] = S(row, "Brm"),
                ["sequence"] = I(row, "BrmSira") == 0 ? 1 : I(row, "BrmSira"),
                ["factor"] = N(row, "BrmCarpan") > 0 ? N(row, "BrmCarpan") : 1,
                ["warehouseId"] = I(s.Header, "AmbarId"),
                ["expense"] =
                    row.GetValueOrDefault("HizmetKalemi") is true,
                ["price"] =N(row, "HizmetFiyat"),
                ["description"] = S(row, "Aciklama"),
                ["units"] = InvoiceUnits.Read(material)
            };
            // Users without price rights get no price field at all, not a zero.
            if (!context.CanPrices)
                value.Remove("price");
            lines.Add(value);
        }
        // In the header, Durumu is 0 without a work order and 2 with one; quantity, unit, unit
        // sequence and factor come from the work order when present, otherwise from the tree
        // header, with the same 0-to-1 defaults. The expiry date defaults to two years from today.
        return new
        {
            scope = context.Scope,
            version = SectoralDefinitionStore.Version(s),
            order,
            workOrderVersion = work?.Version,
            canPrices = context.CanPrices,
            output = N(s.Header, "AnaMiktar"),
            mainMaterial = new
            {
                code = S(main, "Kodu"),
                name = S(main, "Adi"),
                units = InvoiceUnits.Read(main)
            },
            header = new Dictionary<string, object?>
            {
                ["No"] = "",
                ["Tarih"] = DateTime.Today,
                ["BolumKodu"] = department,
                ["Durumu"] = work == null ? 0 : 2,
                ["Miktar"] = work == null
                    ? N(s.Header, "Miktar")
                    : N(work.Header, "Miktar"),
                ["Brm"] = work == null
                    ? S(s.Header, "Birim")
                    : S(work.Header, "Brm"),
                ["BrmSira"] = work == null
                    ? I(s.Header, "BirimSira") == 0
                        ? 1
                        : I(s.Header, "BirimSira")
                    : I(work.Header, "BrmSira") == 0
                        ? 1
                        : I(work.Header, "BrmSira"),
                ["BrmCarpani"] = work == null
                    ? N(s.Header, "BirimCarpan") > 0
                        ? N(s.Header, "BirimCarpan")
                        : 1
                    : N(work.Header, "BrmCarpani") > 0
                        ? N(work.Header, "BrmCarpani")
                        : 1,
                ["PartiNo"] = "",
                ["SktTarihi"] = DateTime.Today.AddYears(2),
                ["Ozelkod"] = "",
                ["Aciklama"] = ""
            },
            lines,
            departments,
            warehouses = await Rows(
                null,
                "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c ORDER BY AmbarKodu",
                ct,
                ("@c", context.Company)),
            numbers = await ErpNumbering.Read(
                connection,
                null,
                new ErpNumberScope(context.Company, context.UserId, department, 9, 3),
                ct),
            fields = ProductTreeProduction.Header
        };
    }

    /// <summary>
    /// Refuses departments outside the user's access unless access is unrestricted, then reads
    /// numbers with the same 9 and 3 scope that ProductionOptions uses.
    /// </summary>
    internal async Task<object> ProductionNumbers(
        string department,
        CancellationToken ct)
    {
        if (!context.Access.Unrestricted && !context.Access.Departments.Contains(department))
            throw new ErpAccessDeniedException();
        
        return new
        {
            numbers = await ErpNumbering.Read(
                connection,
                null,
                new ErpNumberScope(
                    context.Company,
                    context.UserId,
                    department,
                    9,
                    3),
                ct)
        };
    }

    /// <summary>
    /// Returns a unit price for a line material. Cost method 2 in the policy asks the pricing
    /// service for a purchase price; otherwise the price comes from the material's movements up to
    /// the end of today.
    /// </summary>
    async Task<decimal> ProductionPrice(
        SqlTransaction t,
        Dictionary<string, object?> m,
        string warehouse,
        DateTime date,
        string department,
        CancellationToken ct)
    {
        // A missing policy or setting counts as method 0.
        var method = Convert.ToInt32(
            context.Policy?.GetValueOrDefault("UretimMaliyetYontemi") ?? 0);
        if (method == 2)
            return await new ErpPricingService(
                    connection,
                    context.Company,
                    timeout,
                    t)
                .ProductTreePurchase(m, date, ct);
        // The command starts empty because MovementScope adds its parameters to it and returns an
        // SQL fragment that is spliced into the text.
        using var q = new SqlCommand("", connection, t) { CommandTimeout = timeout };
        var scope = MaterialService.MovementScope(
            q,
            context.Access);
        // TOP(250001) fetches one row more than the limit, so the count check below can tell a
        // result of exactly 250000 rows from one that exceeds it.
        q.CommandText =
            "SELECT TOP(250001) h.* FROM dbo.BelgeDetaylari h WITH(UPDLOCK,HOLDLOCK) WHERE h.MalzemeId=@id AND h.SirketKodu=@c AND h.Tarih<=@now AND " + scope + " ORDER BY h.Tarih,h.ID";
        q.Parameters.AddWithValue("@id", I(m, "MalzemeId"));
        q.Parameters.AddWithValue("@c", context.Company);
        // Today at midnight plus one day minus one second gives 23:59:59 today, so every movement
        // dated today is included.
        q.Parameters.AddWithValue("@now", DateTime.Now.Date.AddDays(1).AddSeconds(-1));
        var rows = await MaterialService.Read(q, ct);
        if (rows.Count > 250000)
            throw new CardRuleException("Üretim fiyatı hareket sınırını aşıyor.", 409);
        var movements = rows.Select(r => new MaterialCostMovement(
            I(r, "ID"), Convert.ToDateTime(r["Tarih"]), I(r, "GirisCikisKodu"), I(r, "Turu"),
            DecimalOrNull(r, "AnaMiktari"), DecimalOrNull(r, "Net"), DecimalOrNull(r, "YansiyanAntrepoMasraflariNet"),
            DecimalOrNull(r, "YansiyanAntrepoMasraflariFiyat"), DecimalOrNull(r, "YansiyanGiderlerNet"),
            DecimalOrNull(r, "YansiyanGiderlerNetFiyat"), DecimalOrNull(r, "YansiyanDisTicaretMasraflari"),
            DecimalOrNull(r, "YansiyanDisTicaretMasraflariFiyat"), DecimalOrNull(r, "YansiyanFiyatFarkiHizmetBedeliGelirleri"),
            DecimalOrNull(r, "YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"), S(r, "AmbarKodu"))).ToArray();
        // Stock figures use all movements for the warehouse, while the FIFO cost uses only rows of
        // the given department, or all rows when the department is "".
        var stock = MaterialMovementCalculations.Calculate(movements, DateTime.Now, warehouse);
        var fifoIds = rows.Where(r => department == "" || S(r, "BolumKodu") == department)
            .Select(r => I(r, "ID")).ToHashSet();
        var fifo = MaterialMovementCalculations.Calculate(
            movements.Where(r => fifoIds.Contains((int)r.Id)),
            DateTime.Now,
            warehouse).Fifo;
        // Method 1 skips FIFO. For other methods a positive FIFO cost wins, then a positive last
        // entry cost, then the unit cost of the latest movement with Direction 1, and 0 when there
        // is none.
        if (method != 1 && fifo > 0) return fifo;
        if (stock.LastEntryCost > 0) return stock.LastEntryCost;
        var last = movements.Where(r => r.Direction == 1).OrderByDescending(r => r.Date).ThenByDescending(r => r.Id)
            .FirstOrDefault();
        return last == null ? 0 : MaterialMovementCalculations.UnitCost(last);
    }

    /// <summary>
    /// Sums AnaMiktari multiplied by GirisCikisKodu for one material and warehouse up to the end of
    /// today, with GirisCikisKodu acting as a signed multiplier; ISNULL returns 0 when no row
    /// matches, and an empty department matches all departments.
    /// </summary>
    async Task<decimal> ProductionStock(
        SqlTransaction t,
        int material,
        string warehouse,
        string department,
        CancellationToken ct)
    {
        using var q = new SqlCommand("", connection, t) { CommandTimeout = timeout };
        var scope = MaterialService.MovementScope(q, context.Access);
        q.CommandText =
            "SELECT ISNULL(SUM(h.AnaMiktari*h.GirisCikisKodu),0) n FROM dbo.BelgeDetaylari h WITH(UPDLOCK,HOLDLOCK) WHERE h.SirketKodu=@c AND h.MalzemeId=@m AND h.AmbarKodu=@w AND h.Tarih<=@now AND (@d='' OR h.BolumKodu=@d) AND " + scope;
        q.Parameters.AddWithValue("@c", context.Company);
        q.Parameters.AddWithValue("@m", material);
        q.Parameters.AddWithValue("@w", warehouse);
        q.Parameters.AddWithValue("@now", DateTime.Now.Date.AddDays(1).AddSeconds(-1));
        q.Parameters.AddWithValue("@d", department);
        return N((await MaterialService.Read(q, ct)).Single(), "n");
    }
}
