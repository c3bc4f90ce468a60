/*
 * Reads orders for each permitted order kind, finds the dispatch and invoice lines linked to their
 * detail lines, loads those documents' headers, and returns one dictionary per linked row. Read
 * runs one order query per context, then one link query over all order ids, then GetHeaders for
 * dispatches before invoices. GetHeaders fills headerKinds as it goes, and the final projection
 * reads it. Rows naming a document the caller cannot load are flagged and lose their amount
 * columns.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using static Allevik.Platform.Application.OrderLinkAuditRules;

namespace Allevik.Platform.Server;

internal sealed class OrderLinkAuditStore(SqlConnection connection, string company, int timeout)
{
    /// <summary>
    /// Runs a parameterized query on the shared connection and timeout; each row comes back keyed
    /// by column name or alias.
    /// </summary>
    private Task<List<Dictionary<string, object>>> Rows(string sql, CancellationToken ct,
        params (string Name, object Value)[] args) => SqlRowReader.Read(connection, null, sql, timeout, ct, args);

    /// <summary>
    /// Copies row values onto a new T by property name; absent or null columns leave the default.
    /// Nullable types convert to their underlying type, so a decimal column fills a decimal?
    /// property; an unconvertible value throws.
    /// </summary>
    private static T Map<T>(Dictionary<string, object> row) where T : new()
    {
        var item = new T();
        foreach (var property in typeof(T).GetProperties())
        {
            if (!row.TryGetValue(property.Name, out var value) || value is null)
                continue;
            property.SetValue(item, Convert.ChangeType(value,
                Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType,
                CultureInfo.InvariantCulture));
        }
        return item;
    }

    internal async Task<List<Dictionary<string, object>>> Read(OrderLinkAuditFilter filter,
        IReadOnlyDictionary<string, OrderEditorContext> contexts,
        IReadOnlyDictionary<string, CustomerAccess> related, int user, bool money,
        CancellationToken ct)
    {
        var orders = new List<SiparisHam>();
        // A filter type of 0 takes every context; otherwise only contexts whose mode type matches.
        foreach (var context in contexts.Where(p => filter.Type == 0 || filter.Type == p.Value.Mode.Type))
        {
            var ctx = context.Value;
            var scope = new OrderAnalysisStore(connection, company, timeout, ctx.Access,
                user,
                ctx.Company.GetValueOrDefault("SiparisHerKullaniciKendiKaydiniGorsun") is bool b && b,
                ctx.Company.GetValueOrDefault("MobilBekleyenSiparislerOnaylamadanGorunmesin") is bool v && v).OrderScope();
            // Users who are neither admins nor allowed hidden documents never see rows with
            // GizliBelge set.
            if (!(ctx.User.GetValueOrDefault("AdminYetki") is bool a && a) &&
                !(ctx.User.GetValueOrDefault("GizliBelgeKullanimi") is bool g && g))
                scope += " AND ISNULL(b.GizliBelge,0)=0";
            // The range is half-open: To is cut to midnight and moved one day on, so all of To's
            // day is included. Status 2 takes every row, 0 a null or zero Durumu, 1 a Durumu of 1.
            // The "sales" context queries Turu 2, any other Turu 1. Without money rights the total
            // is a typed NULL, so the column still exists.
            var rows = await Rows("SELECT b.SiparisId,b.Turu,b.No,b.Tarih," +
                (money ? "b.GenelToplam" : "CAST(NULL AS decimal(28,8))") +
                " GenelToplam,b.CariId,c.Kodu CariKodu,c.Adi CariAdi,b.Durumu,b.GerceklesmeDurumu,b.ProformaInvoice,b.EklemeZamani,b.EkleyenKullaniciAdiSoyadi Ekleyen,b.DuzeltmeZamani,b.DuzeltenKullaniciAdiSoyadi Duzelten" +
                " FROM dbo.Siparisler b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu" +
                " WHERE b.SirketKodu=@company AND b.Turu=@type AND b.Tarih>=@from AND b.Tarih<@to AND (@status=2 OR (@status=0 AND ISNULL(b.Durumu,0)=0) OR (@status=1 AND b.Durumu=1))" +
                " AND (ISNULL(b.TeklifDurumunda,0)=0 OR b.SiparisDurumunda=1) AND " + scope, ct,
                [("@company", company), ("@type", context.Key == "sales" ? 2 : 1),
                    ("@from", filter.From.Date), ("@to", filter.To.Date.AddDays(1)),
                    ("@status", filter.Status)]);
            orders.AddRange(rows.Select(Map<SiparisHam>));
        }
        // Returning here also means contexts is non-empty when First() runs below.
        if (orders.Count == 0) return [];

        var ids = SqlXmlList.Serialize(orders.Select(o => o.SiparisId));
        // Document lines link through their SiparisId to the order detail's ID. Type 14 is absent
        // from the list, and lines with a zero entry code or no document id are skipped.
        var rows2 = await Rows("SELECT d.SiparisId,b.BelgeId,b.Turu,ISNULL(b.IrsaliyeId,0) IrsaliyeId," +
            (money ? "ISNULL(b.GenelTutar,0)" : "CAST(0 AS decimal(28,8))") +
            " Tutar FROM dbo.SiparisDetaylari d JOIN dbo.BelgeDetaylari b ON d.ID=b.SiparisId WHERE d.SirketKodu=@company AND d.SiparisId IN(SELECT value FROM " +
            SqlXmlList.Rows("@ids") + ") AND ISNULL(b.GirisCikisKodu,0)<>0 AND b.Turu IN(1,2,3,4,5,6,7,8,9,10,11,12,13,15,16,17,18,19" +
            ") AND b.BelgeId>0 AND (b.SirketKodu=@company OR b.SirketKodu IS NULL OR b.SirketKodu=N'')", ct,
            [("@company", company), ("@ids", ids)]);
        var links = rows2.Select(Map<BagHam>).ToArray();
        var headerKinds = new Dictionary<(bool Dispatch, int Id), string>();
        // Return-visibility settings come from the first context only.
        var company0 = contexts.Values.First().Company;
        var salesReturns = company0.GetValueOrDefault("SatisIadeIslemleriAlimIcındeGorunsun") is bool sr && sr;
        var purchaseReturns = company0.GetValueOrDefault("AlimIadeIslemleriSatisIcındeGorunsun") is bool pr && pr;
        // Link types above 10 are dispatches, the rest invoices. Dispatches load first so the
        // invoices they name through FaturaId join the invoice lookup.
        var dispatches = await GetHeaders(true, links.Where(l => l.Turu > 10)
            .Select(l => l.BelgeId));
        var invoices = await GetHeaders(false, links.Where(l => l.Turu <= 10)
            .Select(l => l.BelgeId).Concat(dispatches.Values.Select(h => h.FaturaId)));
        var grouped = OrderLinkAuditRules.Build(orders, links, dispatches, invoices);
        var financial = new HashSet<string> { "SiparisTutari", "IrsaliyeTutari", "FaturaTutari",
            "BagliIrsaliyeTutari", "BagliFaturaTutari", "TutarFarki" };
        return [.. grouped.Select((row, index) => {
            // For example, a row with IrsaliyeId 5 is restricted if dispatch 5 was not loaded. The
            // same applies to its FaturaId and to the invoice behind its dispatch.
            var restricted =
                (row.IrsaliyeId > 0 && !dispatches.ContainsKey(row.IrsaliyeId)) ||
                (row.FaturaId > 0 && !invoices.ContainsKey(row.FaturaId)) ||
                (row.IrsaliyeId > 0 && dispatches.TryGetValue(row.IrsaliyeId, out var d) && d.FaturaId > 0 &&
                    !invoices.ContainsKey(d.FaturaId));
            // Amount properties are kept only with money rights on an unrestricted row.
            var item = typeof(BaglantiSatir).GetProperties()
                .Where(p => (money && !restricted) || !financial.Contains(p.Name))
                .ToDictionary(p => p.Name, p => p.GetValue(row));
            // A 1-based position; a kind stays null when its header was not loaded.
            item["id"] = index + 1;
            item["DispatchKind"] = headerKinds.GetValueOrDefault((true, row.IrsaliyeId));
            item["InvoiceKind"] = headerKinds.GetValueOrDefault((false, row.FaturaId));
            item["DetailsRestricted"] = restricted;
            return item;
        })];

        // Loads headers for positive, distinct ids, once per related access code the caller holds;
        // a later code overwrites an earlier one's header and kind for the same id.
        async Task<Dictionary<int, FisBaslik>> GetHeaders(bool dispatch, IEnumerable<int> keys)
        {
            var result = new Dictionary<int, FisBaslik>();
            var ids = keys.Where(i => i > 0).Distinct().ToArray();
            if (ids.Length == 0) return result;
            var tanilar = dispatch ? new[] { "2-2-2", "3-2-2", "2-2-14" } : ["2-2-1", "3-2-1", "3-2-5", "3-2-6", "2-2-6"];
            foreach (var tani in tanilar)
            {
                if (!related.TryGetValue(tani, out var baseline)) continue;
                // The scope uses the related access with user 0 and both visibility flags off.
                var scope = new OrderAnalysisStore(connection, company, timeout, baseline, 0, false, false).OrderScope();
                var user = contexts.Values.First().User;
                if (!(user.GetValueOrDefault("AdminYetki") is bool a && a) &&
                    !(user.GetValueOrDefault("GizliBelgeKullanimi") is bool g && g))
                    scope += " AND ISNULL(b.GizliBelge,0)=0";
                // "2-2-14" is credit, other codes starting "2-" are sales, the rest are purchases.
                var kind = tani == "2-2-14" ? "credit" : tani.StartsWith("2-", StringComparison.Ordinal) ? "sales" : "purchases";
                // Four codes query one fixed type; the rest use their kind's list, with type 2
                // dropped for invoices.
                var types = tani switch
                {
                    "2-2-14" => "19",
                    "3-2-5" => "2",
                    "3-2-6" => "5",
                    "2-2-6" => "10",
                    _ => string.Join(',', dispatch
                        ? DispatchDocumentTypes.Types(kind, salesReturns, purchaseReturns)
                        : SqlInvoiceReader.Types(kind, salesReturns, purchaseReturns).Where(t => t != 2))
                };
                // Dispatch headers come from MalzemeFisleri with their FaturaId; invoice headers
                // come from Belgeler with FaturaId 0.
                var rows = await Rows($"SELECT b.[{(dispatch ? "Id" : "BelgeId")}] Id,b.No,b.Tarih,b.Turu," +
                    (money ? "b.GenelToplam" : "CAST(NULL AS decimal(28,8))") +
                    $" GenelToplam,b.Durumu,{(dispatch ? "ISNULL(b.FaturaId,0)" : "0")} FaturaId,{(dispatch ? "CAST(0 AS bit)" : "ISNULL(b.IrsaliyeYerineGecer,0)")} IrsaliyeYerineGecer FROM dbo.[" +
                    $"{(dispatch ? "MalzemeFisleri" : "Belgeler")}] b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu WHERE b.SirketKodu=@company AND b.[{(dispatch ? "Id" : "BelgeId")}] IN(SELECT value FROM " +
                    $"{SqlXmlList.Rows("@ids")}) AND b.Turu IN({types}) AND {scope}", ct,
                    [("@company", company), ("@ids", SqlXmlList.Serialize(ids))]);
                foreach (var row in rows.Select(Map<FisBaslik>)) { result[row.Id] = row; headerKinds[(dispatch, row.Id)] = kind; }
            }
            return result;
        }
    }
}
