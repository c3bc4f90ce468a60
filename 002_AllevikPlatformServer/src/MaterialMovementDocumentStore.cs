/*
 * Loads one material movement row and the source document it points to, checks them, and returns a
 * summary record. Read runs inside one serializable transaction on the caller's connection. It
 * calls Movement for the row, then uses the movement type to choose an editor and a table, loads
 * the document, and checks that the types match and that the user may see it. When inspect is
 * false it also applies the price, date-lock and installment demands. The connection must already
 * be open, because BeginTransactionAsync needs an open connection.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// When no document row is found, DocumentExists is false, DocumentType and AccountingId are 0, and
/// Number is an empty string.
/// </summary>
internal sealed record MaterialMovementDocument(
    int Id,
    int Type,
    int Module,
    int DocumentId,
    bool DocumentExists,
    int DocumentType,
    string Editor,
    string Kind,
    string Number,
    int AccountingId,
    bool HidePrices);

internal sealed class MaterialMovementDocumentStore(
    SqlConnection c,
    MaterialMovementAdminContext context,
    int timeout,
    bool hidePrices = false,
    bool hideCancelled = false)
{
    SqlConnection connection = c; readonly MaterialMovementAdminContext context = context;
    readonly int timeout = timeout;
    readonly bool hidePrices = hidePrices;
    readonly bool hideCancelled = hideCancelled;

    internal async Task<MaterialMovementDocument> Read(
        int id,
        int materialId,
        bool salesReturnsInPurchases,
        bool purchaseReturnsInSales,
        CancellationToken ct,
        bool inspect = true)
    {
        // Serializable isolation together with the HOLDLOCK hints keeps every row read here locked
        // until commit, so the checks and the returned summary see the same state.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var movement = await Movement(id, materialId, transaction, ct);
        int type = MaterialVoucherStore.I(movement, "Turu"), documentId = MaterialVoucherStore.I(movement, "BelgeId");
        string editor = MaterialMovementDocuments.Editor(type);
        // An editor outside these four leaves tableName null, so no document is loaded and only
        // the movement drives the result.
        string tableName = editor is "invoice" or "receipt" ? "Belgeler" : editor is "material" or "dispatch" ? "MalzemeFisleri" : null;
        Dictionary<string, object> document = null;
        if (tableName is not null && documentId > 0)
        {
            // The table name comes from one of two fixed literals, and the key column follows it:
            // BelgeId for Belgeler, Id for MalzemeFisleri.
            var rows = await SqlRowReader.Read(connection, transaction, $"SELECT * FROM dbo.[{tableName}] WITH(HOLDLOCK) WHERE [{(tableName == "Belgeler" ? "BelgeId" : "Id")}]=@id AND SirketKodu=@company", timeout, ct, new("@id", documentId), new("@company", context.Company));
            // Yields null when nothing matches and throws when more than one row matches.
            document = rows.SingleOrDefault();
        }
        // Types 21 and 22 count as matching each other, so a type 21 movement may point at a type
        // 22 document, but a type 21 movement with a type 5 document fails.
        if (document is not null && MaterialVoucherStore.I(document, "Turu") != type
            && !(type is 21 or 22 && MaterialVoucherStore.I(document, "Turu") is 21 or 22))
            throw new CardRuleException("Hareket türü kaynak belgeyle uyuşmuyor. Belge ilişkisini kontrol edin.");
        // For restricted users the document's department must be in the allowed list, and a
        // non-empty YetkiKodu must also be in Codes; an empty code passes.
        if (document is not null && !context.Access.Unrestricted
            && (!context.Access.Departments.Contains(MaterialVoucherStore.S(document, "BolumKodu")) || MaterialVoucherStore.S(document, "YetkiKodu") != "" && !context.Access.Codes.Contains(MaterialVoucherStore.S(document, "YetkiKodu"))))
            throw new ErpAccessDeniedException();

        string kind = MaterialMovementDocuments.Kind(type, salesReturnsInPurchases, purchaseReturnsInSales);
        if (!inspect)
        {
            // This throws whenever prices are hidden, even when no document was found.
            if (hidePrices) throw new ErpAccessDeniedException();
            if (document is not null && MaterialMovementDocuments.Module(type) == 3)
            {
                // The lock is checked against the document's Tarih and is applied only to module 3
                // documents.
                await ErpDocumentDateLock.Demand(connection, transaction, context.Company, 3,
                    Convert.ToDateTime(document["Tarih"]), "Fatura", timeout, ct);
                Allevik.Platform.Application.InvoiceEditPolicy.DemandInstallments(
                    MaterialVoucherStore.B(document, "Taksitlendirildi"));
            }
        }
        // Commit happens only after every check passes; a throw before it disposes the transaction
        // uncommitted, which rolls it back and releases the locks.
        await transaction.CommitAsync(ct);
        return new(id, type, MaterialMovementDocuments.Module(type), documentId, document is not null,
            document is null ? 0 : MaterialVoucherStore.I(document, "Turu"), editor, kind,
            document is null ? "" : MaterialVoucherStore.S(document, "No"),
            document is null ? 0 : MaterialVoucherStore.I(document, "MuhasebeFisId"), hidePrices);
    }

    /// <summary>
    /// The transaction must belong to this store's connection. A materialId of 0 turns off the
    /// material filter, and hideCancelled drops rows whose GirisCikisKodu is 0. A missing row and a
    /// row outside the user's access scopes both end in the same access-denied error.
    /// </summary>
    internal async Task<Dictionary<string, object>> Movement(
        int id,
        int materialId,
        SqlTransaction t,
        CancellationToken ct)
    {
        using var c = new SqlCommand { Connection = connection, Transaction = t, CommandTimeout = timeout };
        c.Parameters.AddWithValue("@id", id);
        c.Parameters.AddWithValue("@company", context.Company);
        c.Parameters.AddWithValue("@material", materialId);
        c.CommandText = "SELECT h.* FROM dbo.BelgeDetaylari h WITH(HOLDLOCK) JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu WHERE h.ID=@id AND h.SirketKodu=@company "
                      + "AND (@material=0 OR h.MalzemeId=@material) AND " + MaterialService.Scope(c, context.Access, "m") + " AND " + MaterialService.MovementScope(c, context.Access) + (hideCancelled ? " AND h.GirisCikisKodu<>0" : "");
        var rows = await MaterialService.Read(c, ct);
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
}
