/*
 * Inserts a collection header and its detail rows on the caller's transaction, giving every detail
 * the header's new key in FISID.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>Writes a complete mobile collection header/detail graph with key propagation.</summary>
internal static class ErpMobileCollectionWriter
{
    internal static async Task<int> Write(SqlConnection db, SqlTransaction tx, string company,
        Dictionary<string, object?> header, IReadOnlyList<Dictionary<string, object?>> details, int timeout, CancellationToken ct)
    {
        if (details.Count == 0) throw new ArgumentException("Tahsilat detayı boş.");
        // A SirketKodu in the header must equal company; when it is absent, it is filled in below.
        if (header.TryGetValue("SirketKodu", out var requestedCompany) && Convert.ToString(requestedCompany) != company)
            throw new ErpAccessDeniedException();
        // Demand runs before anything is written.
        await MobileCollectionCompany.Demand(db, tx, timeout, ct);
        header["SirketKodu"] = company;
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(db, tx, "ST_TABLO_TAHSILATFIS", timeout, ct), header, true);
        var id = await SqlRecordWriter.Write(db, tx, "ST_TABLO_TAHSILATFIS", "ID", 0, header, timeout, ct);
        var schema = await SqlRecordSchema.Read(db, tx, "ST_TABLO_TAHSILATDETAY", timeout, ct);
        foreach (var detail in details)
        {
            // Each detail is validated just before its insert, so a later invalid detail throws
            // after earlier ones are written. The caller's dictionaries are changed in place.
            detail["FISID"] = id; SqlRecordSchema.Validate(schema, detail, true);
            await SqlRecordWriter.Write(db, tx, "ST_TABLO_TAHSILATDETAY", "ID", 0, detail, timeout, ct);
        }
        return id;
    }
}
