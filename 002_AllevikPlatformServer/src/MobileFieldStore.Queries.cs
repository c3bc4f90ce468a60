/*
 * Serves lookup lists, order-control candidates and mobile report queries from SQL Server, and
 * most of its reads filter on the store's company. Lookup maps a target and type to a fixed table
 * with code and label columns, then runs a filtered, capped DISTINCT query. For report queries,
 * QueryRow and QueryAggregate build a version stamp from the header and its child rows. SaveQuery
 * and CopyQuery check that stamp, then rewrite or duplicate the query inside one serializable
 * transaction. ApplyReportFunctions reshapes a report table according to the enabled function
 * definitions.
 */
namespace Allevik.Platform.Server;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Threading.RateLimiting;
using System.Text.Json;
using ExcelDataReader;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using Allevik.Platform.Application;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.RateLimiting;
using static ModuleHelpers;

internal sealed partial class MobileFieldStore
{
	internal async Task<List<Dictionary<string, object?>>> Lookup(string target, int type, string? search, CancellationToken ct, bool exact = false)
	{
		// A null search passes this check and applies no text filter.
		if (search?.Length > 100)
			throw new ArgumentException("Arama en fazla 100 karakter olabilir.");

		string table;
		string codeCol;
		string labelCol;
		switch (target)
		{
			case "cash":
				table = "KasaKartlari";
				codeCol = "KasaKodu";
				labelCol = "Adi";
				break;
			case "pos":
				table = "VisaPoslar";
				codeCol = "Kodu";
				labelCol = "Adi";
				break;
			case "salespersons":
				table = "Plasiyer";
				codeCol = "Kodu";
				labelCol = "Adi";
				break;
			case "mobile-users":
				table = "ST_TABLO_KULLANICI";
				codeCol = "KODU";
				labelCol = "AD";
				break;
			case "stock":
				// Type 0 reads item codes, types 1 to 3 read the group, category and subcategory
				// tables, and types 4 to 6 read item special codes.
				if (type is < 0 or > 6)
					throw new ArgumentException("Stok tanımlama türü geçersiz.");
				table = type switch
				{
					1 => "MalzemeGruplari",
					2 => "MalzemeKategorileri",
					3 => "MalzemeAltKategoriler",
					_ => "Malzemeler"
				};
				codeCol = type < 4
					? (type switch
					{
						1 => "GrupKodu",
						2 => "Kategorikodu",
						3 => "AltKategorikodu",
						_ => "Kodu"
					})
					: $"Ozelkod{type - 3}";
				labelCol = type >= 4 ? codeCol : "Adi";
				break;
			case "customer":
				// Types 7 to 12 are rejected. Type 0 gives customer codes with Adi as the label,
				// types 1 to 5 give Ozelkod1 to Ozelkod5 labelled by themselves, and 6 and 13 read
				// the group and subgroup tables.
				if (type is < 0 or > 13 || type is >= 7 and <= 12)
					throw new ArgumentException("Bu cari türü serbest metin kullanır.");
				table = type switch
				{
					6 => "CariGruplari",
					13 => "CariAltGruplari",
					_ => "Cariler"
				};
				codeCol = type switch
				{
					0 => "Kodu",
					6 => "GrupKodu",
					13 => "AltGrupKodu",
					_ => $"Ozelkod{type}"
				};
				labelCol = type is >= 1 and <= 5 ? codeCol : "Adi";
				break;
			default:
				throw new ArgumentException("Seçim türü geçersiz.");
		}

		// Mobile users are not filtered by company. Every other target is limited to @company.
		var filter = target switch
		{
			"mobile-users" => "1=1",
			_ => $"SirketKodu=@company"
		};
		// The customer access scope is added only when reading the customer table itself, under
		// the alias s. Group tables are not restricted by it.
		if (target == "customer" && table == "Cariler")
			filter += " AND " + CustomerScope("s");
		// Exact mode compares the code column only. Otherwise the search must occur in "code
		// label", and COALESCE stops a null column from nulling the whole string. For example, "01
		// A" matches code "C01" with label "Ankara".
		if (!string.IsNullOrWhiteSpace(search))
			filter += exact
				? $" AND s.[{codeCol}]=@search"
				: $" AND CHARINDEX(@search,COALESCE(s.[{codeCol}],N'')+N' '+COALESCE(s.[{labelCol}],N''))>0";
		// Returns at most 101 distinct code/name pairs ordered by code, and rows with a null code
		// are never returned.
		return await Rows(
			$"SELECT DISTINCT TOP(101) s.[{codeCol}] code,s.[{labelCol}] name FROM dbo.[{table}] s WHERE {filter} AND s.[{codeCol}] IS NOT NULL ORDER BY code,name",
			null,
			ct,
			("@company", company),
			("@search", search ?? ""));
	}

	/// <summary>
	/// Lists the ids of type-2 orders whose Durumu is 0 or null and whose GerceklesmeDurumu is 0,
	/// within the order scope, in ascending id order.
	/// </summary>
	internal async Task<int[]> ControlCandidates(CancellationToken ct) =>
		(await Rows(
			"SELECT b.SiparisId FROM dbo.Siparisler b " +
			"JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu " +
			"WHERE b.SirketKodu=@company AND b.Turu=2 AND ISNULL(b.Durumu,0)=0 " +
			"AND b.GerceklesmeDurumu=0 AND " + OrderScope() + " ORDER BY b.SiparisId",
			null,
			ct,
			("@company", company)))
		.Select(r => MobileOrderValues.Integer(r, "SiparisId")).ToArray();

	/// <summary>
	/// Delegates to OrderControlStore for type-2 orders with the customer scope on alias c. The
	/// loader it passes locks the order row with UPDLOCK,HOLDLOCK inside the store's transaction. A
	/// missing, closed or out-of-scope order throws ErpAccessDeniedException.
	/// </summary>
	internal Task<int> ControlOrder(
		int id,
		Dictionary<string, object?> options,
		int user,
		string name,
		CancellationToken ct,
		Func<Task>? reauthorize = null) =>
		new OrderControlStore(
			connection,
			company,
			timeout,
			customerAccess,
			order: 2,
			subeFilter: _ => CustomerScope("c"))
		.ControlOrder(id, options, user, name, ct, async t =>
			(await Rows(
				"SELECT b.* FROM dbo.Siparisler b WITH(UPDLOCK,HOLDLOCK) " +
				"JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu " +
				"WHERE b.SirketKodu=@company AND b.SiparisId=@id AND b.Turu=2 " +
				"AND ISNULL(b.Durumu,0)=0 AND " + OrderScope(),
				t,
				ct,
				("@company", company),
				("@id", id)))
			.SingleOrDefault() ?? throw new ErpAccessDeniedException(),
			reauthorize);

	/// <summary>
	/// Lock hints are added only when a transaction is supplied, so that row stays locked until
	/// commit. A missing id, or one belonging to another company, throws ErpAccessDeniedException.
	/// </summary>
	internal async Task<Dictionary<string, object?>> QueryRow(int id, SqlTransaction? t, CancellationToken ct) =>
		(await Rows(
			"SELECT * FROM dbo.MobilRaporSorgu " + (t == null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") +
			"WHERE Id=@id AND SirketKodu=@company",
			t,
			ct,
			("@id", id),
			("@company", company)))
		.SingleOrDefault() ?? throw new ErpAccessDeniedException();

	/// <summary>
	/// Adds one entry per parameter row ("p:" + Id) and per function row ("f:" + Id) to a copy of
	/// the header row. Each entry holds that child row's version, so any change to a child also
	/// changes the version of the whole aggregate.
	/// </summary>
	internal async Task<Dictionary<string, object?>> QueryAggregate(int id, SqlTransaction? t, CancellationToken ct)
	{
		var graph = await QueryRow(id, t, ct);
		var row = new Dictionary<string, object?>(graph);
		foreach (var x in await Rows(
			"SELECT * FROM dbo.MobilRaporSorguParametre WHERE SorguRaporId=@id ORDER BY Id",
			t,
			ct,
			("@id", id)))
			row["p:" + x["Id"]] = CardRecordValues.Version(x);
		foreach (var x in await Rows(
			"SELECT * FROM dbo.MobilRaporSorguOzelFonksiyon WHERE SorguId=@id ORDER BY Id",
			t,
			ct,
			("@id", id)))
			row["f:" + x["Id"]] = CardRecordValues.Version(x);
		return row;
	}

	/// <summary>
	/// All reads share one serializable transaction, so the header, the versions and the child
	/// lists describe the same state. The header is read twice: once directly and once inside
	/// QueryAggregate.
	/// </summary>
	internal async Task<object> Query(int id, CancellationToken ct)
	{
		await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
		var row = await QueryRow(id, t, ct);
		var graph = await QueryAggregate(id, t, ct);
		var result = new
		{
			id,
			version = CardRecordValues.Version(graph),
			fieldsVersion = QueryFieldsVersion(graph),
			name = row["SorguAdi"],
			query = row["Sorgu"],
			query2 = row["Sorgu2"],
			query3 = row["Sorgu3"],
			reportType = row["ReportTuru"],
			dataMember = row["DataMember"],
			parameters = await Rows(
				"SELECT Name,Caption,Type,Deger Value FROM dbo.MobilRaporSorguParametre WHERE SorguRaporId=@id ORDER BY Id",
				t,
				ct,
				("@id", id)),
			functions = await Rows(
				@"SELECT Name,Kullanilacak Used,Param1,Param2,Param3,Param4,Param5,SirketKodu Company
FROM dbo.MobilRaporSorguOzelFonksiyon WHERE SorguId=@id ORDER BY Id",
				t,
				ct,
				("@id", id))
		};
		await t.CommitAsync(ct);
		return result;
	}

	internal async Task<int> SaveQuery(
		MobileQuerySave input,
		int user,
		string name,
		CancellationToken ct)
	{
		// Null parameter or function arrays are rejected rather than treated as empty, because the
		// child rows are replaced wholesale below.
		if (input.Parameters == null || input.Functions == null)
			throw new ArgumentException("Rapor sorgusu parametre/fonksiyon alanları eksik.");
		if (input.Parameters.Length > 500 || input.Functions.Length > 500 ||
			new[] { input.Query, input.Query2, input.Query3 }.Any(s => s?.Length > 2_000_000))
			throw new ArgumentException("Rapor sorgusu boyutu geçersiz.");
		await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
		Dictionary<string, object?>? before = null;
		// For an existing query, the aggregate is loaded under lock and its version is checked
		// before anything is written.
		if (input.Id > 0)
		{
			before = await QueryAggregate(input.Id, t, ct);
			CheckVersion(before, input.Version);
		}
		// A report type other than 0 or 1 is accepted only when it equals the stored value. For
		// example, a stored type 2 may be saved as 2, but a new query cannot use 2.
		if (input.ReportType is not (0 or 1) &&
			(before == null || !Equals(before.GetValueOrDefault("ReportTuru"), input.ReportType)))
			throw new ArgumentException("Rapor türü geçersiz.");
		var values = new Dictionary<string, object?>
		{
			["SirketKodu"] = company,
			["SorguAdi"] = input.Name,
			["Sorgu"] = input.Query,
			["Sorgu2"] = input.Query2,
			["Sorgu3"] = input.Query3,
			["ReportTuru"] = input.ReportType,
			["DataMember"] = input.DataMember
		};
		// Id 0 means insert, which sets the creator fields. Any other id sets the editor fields.
		if (input.Id == 0)
		{
			values["Ekleyen"] = name + " · Web App";
			values["EklemeTarihi"] = DateTime.Now;
		}
		else
		{
			values["Duzenleyen"] = name + " · Web App";
			values["DuzenlemeTarihi"] = DateTime.Now;
		}
		SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, t, "MobilRaporSorgu", timeout, ct), values, input.Id == 0);
		var id = await SqlRecordWriter.Write(connection, t, "MobilRaporSorgu", "Id", input.Id, values, timeout, ct);
		// Child rows are replaced rather than merged. All existing parameters and functions are
		// deleted, then the submitted ones are inserted with new ids.
		await Rows(
			"DELETE dbo.MobilRaporSorguParametre WHERE SorguRaporId=@id; DELETE dbo.MobilRaporSorguOzelFonksiyon WHERE SorguId=@id",
			t,
			ct,
			("@id", id));
		// Parameters and functions with an empty Name are silently dropped.
		foreach (var p in input.Parameters.Where(p => !string.IsNullOrEmpty(p.Name)))
		{
			values = new Dictionary<string, object?>
			{
				["SorguRaporId"] = id,
				["Name"] = p.Name,
				["Caption"] = p.Caption,
				["Type"] = p.Type,
				["Deger"] = p.Value
			};
			SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, t, "MobilRaporSorguParametre", timeout, ct), values, true);
			await SqlRecordWriter.Write(connection, t, "MobilRaporSorguParametre", "Id", 0, values, timeout, ct);
		}
		foreach (var f in input.Functions.Where(f => !string.IsNullOrEmpty(f.Name)))
		{
			values = new Dictionary<string, object?>
			{
				["SorguId"] = id,
				["Name"] = f.Name,
				["Kullanilacak"] = f.Used,
				["Param1"] = f.Param1,
				["Param2"] = f.Param2,
				["Param3"] = f.Param3,
				["Param4"] = f.Param4,
				["Param5"] = f.Param5,
				["SirketKodu"] = f.Company
			};
			SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, t, "MobilRaporSorguOzelFonksiyon", timeout, ct), values, true);
			await SqlRecordWriter.Write(connection, t, "MobilRaporSorguOzelFonksiyon", "Id", 0, values, timeout, ct);
		}
		// The audit entry is written inside the same transaction, so it commits or rolls back
		// together with the save.
		await Log(t, user, name, id, "Mobil rapor sorgusu kaydedildi", input.Id == 0, ct);
		await t.CommitAsync(ct);
		return id;
	}

	/// <summary>
	/// Computes the version without the layout and editor stamp keys, so changes confined to those
	/// keys leave this value unchanged.
	/// </summary>
	internal static string QueryFieldsVersion(Dictionary<string, object?> graph) =>
		CardRecordValues.Version(graph
			.Where(p => p.Key is not (
				"ReporDesingLayout" or "Duzenleyen" or "DuzenlemeTarihi"))
			.ToDictionary(p => p.Key, p => p.Value));

	/// <summary>
	/// Inserts a new query row and copies of its parameter and function rows. When layout bytes are
	/// given, the copy becomes report type 1 with that layout, and its functions are switched off.
	/// </summary>
	async Task<int> CopyQueryGraph(
		SqlTransaction t,
		int source,
		int user,
		string actor,
		CancellationToken ct,
		byte[]? matbu = null)
	{
		var q = await QueryRow(source, t, ct);
		var copy = new Dictionary<string, object?>(q);
		// The source id and any identity or generated columns are removed, because the insert must
		// not supply them.
		copy.Remove("Id");
		copy["SorguAdi"] = Text(copy, "SorguAdi") +
			(matbu == null ? " · Kopya" : " · Matbu Web");
		if (matbu != null)
		{
			copy["ReportTuru"] = 1;
			copy["DataMember"] = true;
			copy["ReporDesingLayout"] = matbu;
		}
		copy["Ekleyen"] = actor + " · Web App";
		copy["EklemeTarihi"] = DateTime.Now;
		copy["Duzenleyen"] = null;
		copy["DuzenlemeTarihi"] = null;
		var columns = await SqlRecordSchema.Read(connection, t, "MobilRaporSorgu", timeout, ct);
		foreach (var c in columns.Where(c => c["identityColumn"] is true || c["generated"] is true))
			copy.Remove(Convert.ToString(c["name"])!);
		// The name is cut to fit the column after the suffix is added. Types starting with 'n' are
		// halved on the assumption that the length is in bytes, so a length of 200 allows 100
		// characters.
		var title = columns.Single(c => Equals(c["name"], "SorguAdi"));
		var maximum = Convert.ToInt32(title["length"]);
		if (maximum > 0)
			copy["SorguAdi"] = Short(
				Text(copy, "SorguAdi"),
				Convert.ToString(title["type"])!.StartsWith('n') ? maximum / 2 : maximum);
		SqlRecordSchema.Validate(columns, copy, true);
		var id = await SqlRecordWriter.Write(connection, t, "MobilRaporSorgu", "Id", 0, copy, timeout, ct);
		foreach (var (table, fk) in new[]
{
("MobilRaporSorguParametre", "SorguRaporId"),
("MobilRaporSorguOzelFonksiyon", "SorguId")
})
		{
			// Child rows are read by the source id and re-pointed at the new id before insert.
			foreach (var r in await Rows(
				$"SELECT * FROM dbo.[{table}] WHERE [{fk}]=@id ORDER BY Id",
				t,
				ct,
				("@id", source)))
			{
				r.Remove("Id");
				r[fk] = id;
				if (matbu != null && table == "MobilRaporSorguOzelFonksiyon")
					r["Kullanilacak"] = false;
				await SqlRecordWriter.Write(connection, t, table, "Id", 0, r, timeout, ct);
			}
		}
		return id;
	}

	/// <summary>
	/// Checks the caller's version against the source aggregate before copying. The copy is logged
	/// as an insert, and the new id is returned.
	/// </summary>
	internal async Task<object> CopyQuery(int id, MobileQueryCopy input, int user, string actor, CancellationToken ct)
	{
		await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
		CheckVersion(await QueryAggregate(id, t, ct), input.Version);
		var copy = await CopyQueryGraph(t, id, user, actor, ct);
		await Log(t, user, actor, copy, "Mobil rapor sorgusu ve tasarımı kopyalandı", true, ct);
		await t.CommitAsync(ct);
		return new { id = copy };
	}

	/// <summary>
	/// The index counts every definition, including disabled ones, and is used as a column suffix.
	/// For example, the third definition named OzelFonksiyonToplamPlasiyerNetSatisGetirNetsis adds
	/// the column "OzelFonksiyonToplamPlasiyerNetSatisGetirNetsis-3".
	/// </summary>
	async Task<ReportDataTable> ApplyReportFunctions(
		SqlTransaction t,
		ReportDataTable table,
		List<Dictionary<string, object?>> definitions,
		CancellationToken ct)
	{
		var columns = table.Columns.ToList();
		// Row dictionaries are copied so the added columns do not change the caller's table.
		var rows = table.Rows.Select(r => new Dictionary<string, object?>(r)).ToList();
		var index = 0;
		foreach (var f in definitions)
		{
			index++;
			if (f.GetValueOrDefault("Kullanilacak") is not true)
				continue;
			var name = Text(f, "Name");
			// Profitability replaces the whole table, discarding columns added by earlier
			// definitions. A non-numeric Param4 gives 0 days. Param5 turns tax off only if it
			// parses as false.
			if (name == "KarlilikAnalizi")
			{
				var days = int.TryParse(Text(f, "Param4"), out var d) ? d : 0;
				var taxed = !bool.TryParse(Text(f, "Param5"), out var b) || b;
				table = await MobileProfitability(
					t,
					TextArg(f, "Param1"),
					TextArg(f, "Param2"),
					Text(f, "Param3"),
					days,
					taxed,
					ct);
				columns = table.Columns.ToList();
				// These rows are not copied, so later functions write their columns straight into
				// the profitability table's rows.
				rows = table.Rows.ToList();
				continue;
			}
			string column;
			string type;
			object? value = null;
			switch (name)
			{
				case "OzelFonksiyonHedefleriVeRealizeDurumlariniGetir":
				case "OzelFonksiyonStokDurumRaporlaNetsis":
				case "OzelFonksiyonCariHesapTutarIslemTarihibazNetsisGuneGore":
				case "OzelFonksiyonHedefleriVeRealizeDurumlariToplamGetir":
				case "OzelFonksiyonStokYaslandirma":
					// These names, and any unknown name, leave the table unchanged.
					continue;
				case "OzelFonksiyonCariHesapGunuGecTutarNetsis":
				case "OzelFonksiyonCariHesapGunuGecGunNetsis":
				case "OzelFonksiyonCariHesapKapanmamisIslemxGeriGunNetsisTutarGetir":
					column = name;
					type = "double";
					value = 0d;
					break;
				case "OzelFonksiyonCariHesapBakiyeOrtalamVadeNetsis":
					column = name;
					type = "dateTime";
					value = DateTime.MinValue;
					break;
				case "OzelFonksiyonToplamPlasiyerNetSatisGetirNetsis":
				case "OzelFonksiyonToplamPlasiyerGenelSatisGetirNetsis":
					column = name + "-" + index;
					type = "double";
					value = 0d;
					break;
				case "OzelFonksiyonKapanmamisBorcOrtalamVadeNetsisFaturaOzelKodunaGore":
				case "OzelFonksiyonKapanmamisBorcOrtalamVadeNetsisFaturaOzelKodunaGoreKod1Boslar":
					column = name + "-" + index;
					type = "dateTime";
					// Date columns without a default value are filled with null.
					break;
				default:
					continue;
			}
			// Adding a column name that already exists throws, for example when a base column has
			// the same name as a function.
			if (columns.Any(c => c.Name == column))
				throw new ArgumentException("Özel fonksiyon alanı yineleniyor: " + column);
			columns.Add(new ReportDataColumn(column, type));
			foreach (var r in rows)
				r[column] = value;
		}
		return new ReportDataTable(table.Name, columns, rows);
	}
}
