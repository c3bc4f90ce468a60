/*
 * Records a production run against a product tree, or previews it. The request is checked against
 * the tree's version, an optional work order, the department and the company's warehouses. Each
 * line's unit, warehouse, price and stock figures are then resolved into two parallel lists:
 * planned rows that drive the writes and public rows returned to the client. A preview (apply
 * false) rolls everything back and returns a calculation version hash. An apply call must echo
 * that hash, so callers preview first. Only then are the header, detail and expense rows, stock
 * vouchers, tree stamp and business log written and committed together.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using static Allevik.Platform.Application.ProductTreeProduction;

namespace Allevik.Platform.Server;

internal sealed partial class ProductTreeStore
{
    /// <summary>
    /// Returns either an anonymous preview object or an object holding the new production id; any
    /// failure rolls back the whole transaction and rethrows.
    /// </summary>
    internal async Task<object> Produce(int id, TreeProductionWrite input, bool apply, CancellationToken ct)
    {
        // These checks run before a transaction is opened: the scope must match the context, the
        // header and lines must be present with no null line and at most 10000 lines, and the
        // numbering mode must be one of the three listed values.
        if (input.Scope != context.Scope || input.Header is null || input.Lines is null || input.Lines.Length > 10000
            || input.Lines.Any(r => r is null) || input.NumberMode is not ("manual" or "standard" or "dynamic"))
            throw new ArgumentException("Üretim bilgilerini kontrol edin.");
        using DbTransaction transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Serializable isolation keeps the HOLDLOCK and UPDLOCK reads below (warehouses, stock
        // parameters, duplicate numbers) stable until commit or rollback; the cast exists because
        // the helpers take a SqlTransaction.
        SqlTransaction sqlTx = (SqlTransaction)transaction;
        try
        {
            // The tree is re-read inside the transaction and its version hash is compared with the
            // one the client opened, so edits made in between yield a 409 instead of silently
            // producing from a changed recipe.
            ProductTreeSnapshot tree = await Raw(id, sqlTx, ct);
            if (SectoralDefinitionStore.Version(tree) != input.Version)
                throw new CardRuleException("Ürün ağacı değişti. Üretimi yeniden açın.", 409);
            // A work order id of 0 means no work order is linked, and a negative id is rejected.
            if (input.WorkOrderId < 0) throw new ArgumentException("İş emri seçimi geçersiz.");
            if (input.WorkOrderId > 0)
            {
                // The work order's version must match the client's copy, its state must allow
                // completion, and it must belong to this same tree, otherwise access is denied.
                TreeWorkOrderStore.Snapshot order = await WorkOrderStore.Read(input.WorkOrderId, sqlTx, ct);
                if (order.Version != input.WorkOrderVersion)
                    throw new CardRuleException("İş emri değişti. Üretimi yeniden açın.", 409);
                TreeWorkOrderRules.DemandState(I(order.Header, "Durumu"), "complete");
                if (I(order.Header, "UrunAgaciId") != id) throw new ErpAccessDeniedException();
            }
            Dictionary<string, object?> h = ProductionDefinitions.Parse(ProductTreeProduction.Header, input.Header);
            int state = I(h, "Durumu");
            // The work-order rule runs before the range check, so a linked production with state 5
            // fails on this message rather than the range message.
            if (input.WorkOrderId > 0 && state != 2) throw new ArgumentException("İş emri tamamlama için üretim durumu Tamamlandı olmalıdır.");
            if (state is < 0 or > 2) throw new ArgumentException("Üretim işlem durumunu seçin.");
            string department = S(h, "BolumKodu");
            // Unrestricted users may use any non-blank department; everyone else is limited to the
            // departments in their access list.
            if (string.IsNullOrWhiteSpace(department) || (!context.Access.Unrestricted && !context.Access.Departments.Contains(department)))
                throw new ErpAccessDeniedException();
            await Ref(sqlTx, "Bolumler", "BolumKodu", department, ct);
            Dictionary<string, object> main = await Material(I(tree.Header, "AnaMalzemeId"), sqlTx, ct);
            // A stored unit sequence of 0 is treated as sequence 1, and the unit factor is passed
            // only when it is positive, otherwise null, leaving Resolve to pick the material's own
            // factor.
            InvoiceUnit mainUnit = InvoiceUnits.Resolve(main, new InvoiceLineInput(0, I(main, "MalzemeId"), S(h, "Brm"), N(h, "Miktar"), 0, 0, [], "",
                I(h, "BrmSira") == 0 ? 1 : I(h, "BrmSira"), N(h, "BrmCarpani") > 0 ? N(h, "BrmCarpani") : (decimal?)null));
            // Completed productions (state 2) need a non-zero quantity; planned or started ones
            // may be saved with zero.
            if (state == 2 && N(h, "Miktar") == 0) throw new ArgumentException("Tamamlanan üretimin miktarı sıfır olamaz.");
            DateTime date = h.GetValueOrDefault("Tarih") is DateTime dt ? dt : throw new ArgumentException("Üretim tarihini seçin.");
            // The tree's warehouse must exist for the current company; finding none is treated as
            // an access failure, not as missing data.
            List<Dictionary<string, object?>> warehouses = await Rows(sqlTx, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@c", ct, ("@id", I(tree.Header, "AmbarId")), ("@c", context.Company));
            Dictionary<string, object?> warehouse = warehouses.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // planned and publicLines are filled in the same order, one entry per input line, and
            // the write loop later relies on their positions matching.
            var planned = new List<(TreeProductionLine Line, Dictionary<string, object?> Material, InvoiceUnit Unit, Dictionary<string, object?> Warehouse, decimal Price)>();
            var publicLines = new List<Dictionary<string, object?>>();
            decimal materialTotal = 0, expenseTotal = 0;
            foreach (TreeProductionLine source in input.Lines)
            {
                TreeProductionLine line = source;
                // Scaled lines take their quantity from the source tree line's gross quantity and
                // their waste from gross minus net, both via Scale with the tree's main quantity,
                // the entered quantity and the main unit factor; expense lines get zero waste.
                if (line.ScaleFromTree)
                {
                    Dictionary<string, object?> source_line = tree.Lines.SingleOrDefault(r => I(r, "Id") == line.SourceLineId && I(r, "MalzemeId") == line.MaterialId)
                        ?? throw new ErpAccessDeniedException();
                    // A zero main quantity on the tree would make scaling meaningless, so it is
                    // refused with a 409.
                    if (N(tree.Header, "AnaMiktar") == 0)
                        throw new CardRuleException("Kaynak ürün ağacının ana miktarı sıfır; otomatik ölçekleme yapılamıyor.", 409);
                    line = line with { Quantity = Scale(N(tree.Header, "AnaMiktar"), N(h, "Miktar"), mainUnit.Factor, N(source_line, "BrutMiktar")), Waste = line.Expense ? 0 : Scale(N(tree.Header, "AnaMiktar"), N(h, "Miktar"), mainUnit.Factor, N(source_line, "BrutMiktar") - N(source_line, "NetMiktar")) };
                }
                Dictionary<string, object?> material = await Material(line.MaterialId, sqlTx, ct);
                // A line that names a source line must match a tree line by both id and material,
                // and it cannot flip between material and expense.
                if (line.SourceLineId > 0)
                {
                    Dictionary<string, object?> source_line = tree.Lines.SingleOrDefault(r => I(r, "Id") == line.SourceLineId && I(r, "MalzemeId") == line.MaterialId)
                        ?? throw new ErpAccessDeniedException();
                    if ((source_line.GetValueOrDefault("HizmetKalemi") is bool and true) != line.Expense)
                        throw new ArgumentException("Kaynak kalemin malzeme/gider türü değiştirilemez.");
                }
                else if (!line.Expense && I(material, "Turu") is 4 or 5 or 6)
                    throw new ArgumentException("Bu tür üretim malzemesi olarak seçilemez.");
                // The line's unit is resolved from its own unit name, sequence and factor; this
                // factor converts quantities to the material's main unit in the totals and stock
                // checks below.
                InvoiceUnit unit = InvoiceUnits.Resolve(material, new InvoiceLineInput(0, line.MaterialId, line.Unit, line.Quantity, 0, 0, [], "", line.Sequence, line.Factor));
                // A line warehouse id of 0 or less falls back to the tree's warehouse, which must
                // also belong to the company.
                List<Dictionary<string, object?>> warehouse_rows = await Rows(sqlTx, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@c", ct, ("@id", line.WarehouseId > 0 ? line.WarehouseId : I(tree.Header, "AmbarId")), ("@c", context.Company));
                Dictionary<string, object?> row_warehouse = warehouse_rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
                // Expense lines must use a material of type 4; a new material line without a
                // source may not use types 4, 5 or 6.
                if (line.Expense && I(material, "Turu") != 4) throw new ArgumentException("Üretim gideri için hizmet seçin.");
                decimal price;
                if (line.Expense)
                {
                    // For expenses, a client price is accepted only from users allowed to see
                    // prices; otherwise the price must come from a matching service line on the
                    // tree, so price 50 and quantity 3 add 150 to the expense total, with no unit
                    // factor.
                    Dictionary<string, object?>? source_line = tree.Lines.SingleOrDefault(r => I(r, "Id") == line.SourceLineId && I(r, "MalzemeId") == line.MaterialId && r.GetValueOrDefault("HizmetKalemi") is bool and true);
                    if (!context.CanPrices && line.Price is not null) throw new ErpAccessDeniedException();
                    if (context.CanPrices && line.Price is not null) price = line.Price.Value;
                    else if (source_line is null) throw new ErpAccessDeniedException();
                    else price = N(source_line, "HizmetFiyat");
                    expenseTotal += price * line.Quantity;
                }
                else
                {
                    // Material lines are priced from stock at the line's warehouse and date, and
                    // cost includes waste in main units; for example price 2, quantity 10, waste 1
                    // and factor 12 give 2 × 11 × 12 = 264.
                    price = await ProductionPrice(sqlTx, material, S(row_warehouse, "AmbarKodu"), date, S(tree.Header, "BolumKodu"), ct);
                    materialTotal += price * (line.Quantity + line.Waste) * unit.Factor;
                }
                planned.Add((line, material, unit, row_warehouse, price));
                Dictionary<string, object?> pub = new() { ["materialId"] = line.MaterialId, ["quantity"] = line.Quantity, ["waste"] = line.Waste };
                pub["stock"] = await ProductionStock(sqlTx, line.MaterialId, S(row_warehouse, "AmbarKodu"), S(tree.Header, "BolumKodu"), ct);
                // Expense lines carry no reservation, so their available figure equals stock.
                pub["reserved"] = line.Expense ? 0 : await ProductionReserved(sqlTx, line.MaterialId, I(row_warehouse, "ID"), S(tree.Header, "BolumKodu"), ct);
                pub["available"] = N(pub, "stock") - N(pub, "reserved");
                // Price, total and invoice references are exposed, and references looked up, only
                // for users allowed to see prices.
                if (context.CanPrices)
                {
                    pub["references"] = line.Expense ? "" : await ProductionReferences(sqlTx, line.MaterialId, S(row_warehouse, "AmbarKodu"), S(tree.Header, "BolumKodu"), ct);
                    pub["price"] = price;
                    pub["total"] = line.Expense ? price * line.Quantity : price * (line.Quantity + line.Waste) * unit.Factor;
                }
                publicLines.Add(pub);
            }
            decimal total = materialTotal + expenseTotal;
            // The hash covers the parsed header, each planned line with its unit, price and
            // warehouse, and every public stock figure; a change in any of these between preview
            // and apply yields a different value.
            string calculationVersion = SectoralDefinitionStore.Version(new { InputVersion = input.Version, Header = h, Lines = planned.Select(r => new { r.Line, r.Unit, r.Price, WarehouseId = I(r.Warehouse, "ID") }), PublicLines = publicLines });
            // Weights and volume use only material lines; with main-unit weights, the unit-1
            // figures are scaled by the line's factor, otherwise the line's own unit figures are
            // used unscaled.
            RecipeTotals measurement = ProductionRecipeMath.Calculate(false, decimal.One, decimal.One, planned.Where(r => !r.Line.Expense).Select(r =>
            {
                int sequence = context.MainUnitWeights ? 1 : r.Unit.Sequence;
                decimal unitFactor = context.MainUnitWeights ? r.Unit.Factor : decimal.One;
                return new RecipeMaterialAmount(r.Line.Quantity, r.Unit.Factor, 0, 0,
                    N(r.Material, $"Brm{sequence}BrutKg") * unitFactor,
                    N(r.Material, $"Brm{sequence}NetKg") * unitFactor,
                    N(r.Material, $"Brm{sequence}Hacim") * unitFactor);
            }).ToArray(), new RecipeChargeRates(0,0,0,0,0,0), 0, 0, 0, 1, 0, 0, 0);
            if (apply && calculationVersion != input.CalculationVersion)
                throw new CardRuleException("Üretim miktar, stok veya maliyet girdileri değişti. Toplamları yeniden hesaplayın.", 409);
            // Rolling back the preview discards nothing written but releases the range locks taken
            // above.
            if (!apply)
            {
                await transaction.RollbackAsync(ct);
                return new
                {
                    Lines = publicLines,
                    CalculationVersion = calculationVersion,
                    Measurement = new
                    {
                        GrossWeight = measurement.GrossWeight,
                        NetWeight = measurement.NetWeight,
                        VolumeDecimeter = measurement.Volume
                    },
                    StockChecks = planned.Where(r => !r.Line.Expense).GroupBy(r => r.Unit.Name).Select(g => new { Name = g.Key, Quantity = g.Sum(r => r.Line.Quantity) }),
                    Totals = context.CanPrices ? new { Material = materialTotal, Expense = expenseTotal, Total = total, Unit = N(h, "Miktar") == 0 ? 0 : total / N(h, "Miktar") } : null
                };
            }
            // Stock limits are enforced only when completing; materials flagged to allow negative
            // levels are skipped, and the others are grouped by material and warehouse so several
            // lines of one material are checked as one total.
            if (state == 2)
            {
                var warnings = new List<InvoiceStockIssue>();
                foreach (IGrouping<(int MaterialId, int WarehouseId), (TreeProductionLine Line, Dictionary<string, object?> Material, InvoiceUnit Unit, Dictionary<string, object?> Warehouse, decimal Price)> group in planned.Where(r => !r.Line.Expense && !(r.Material.GetValueOrDefault("SeriNegatifSeviyeIzinli") is bool and true)).GroupBy(r => (r.Line.MaterialId, WarehouseId: I(r.Warehouse, "ID"))))
                {
                    // Duplicate parameter rows are refused; a missing row becomes an empty
                    // dictionary, so its thresholds read as zero.
                    List<Dictionary<string, object?>> parameters = await Rows(sqlTx, "SELECT * FROM dbo.MalzemeAmbarParametreleri WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@m AND AmbarId=@w", ct, ("@m", group.Key.MaterialId), ("@w", group.Key.WarehouseId));
                    if (parameters.Count > 1) throw new CardRuleException("Malzeme/ambar stok parametresi yinelenmiş.", 409);
                    Dictionary<string, object?> p = parameters.SingleOrDefault() ?? [];
                    decimal available = await ProductionStock(sqlTx, group.Key.MaterialId, S(group.First().Warehouse, "AmbarKodu"), S(tree.Header, "BolumKodu"), ct);
                    decimal quantity = group.Sum(r => (r.Line.Quantity + r.Line.Waste) * r.Unit.Factor);
                    decimal reserved = await ProductionSalesReservations(sqlTx, group.Key.MaterialId, S(group.First().Warehouse, "AmbarKodu"), ct);
                    warnings.AddRange(InvoiceStockRules.Check(available, Math.Max(0, quantity), reserved, I(p, "NegatifSeviyeDurumu"), I(p, "GuvenliStokDurum"), N(p, "GuvenliStok")).Select(issue => InvoiceStockRules.Describe(issue, S(group.First().Material, "Kodu"), S(group.First().Material, "Adi"), available, quantity, reserved, N(p, "GuvenliStok"))));
                }
                // Blocking issues always stop the save, while non-blocking ones stop it only until
                // the client confirms the stock warning.
                if (warnings.Any(r => r.Blocking) || (warnings.Count > 0 && !input.StockWarningConfirmed))
                    throw new CardRuleException("Stok kontrolü: " + (warnings.Any(r => r.Blocking) ? "Kayıt durduruldu." : "Onay gerekiyor.") + "\n" + string.Join("\n", warnings.Select(r => r.Message)), 409);
            }
            // The number's uniqueness per company is checked under an update lock before the
            // number is consumed.
            List<Dictionary<string, object?>> duplicate = await Rows(sqlTx, "SELECT UretimId FROM dbo.Uretimler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND No=@no", ct, ("@c", context.Company), ("@no", S(h, "No")));
            if (duplicate.Count > 0) throw new CardRuleException("Bu numaralı üretim mevcut.", 409);
            await ErpNumbering.Consume(connection, sqlTx, new ErpNumberScope(context.Company, context.UserId, department, 9, 3), input.NumberMode, input.NumberTemplateId, S(h, "No"), ct);
            DateTime now = DateTime.Now;
            h["SirketKodu"] = context.Company;
            h["UrunAgaci"] = true;
            h["UrunAgaciId"] = id;
            h["MalzemeId"] = I(main, "MalzemeId");
            h["AmbarId"] = I(warehouse, "ID");
            h["IsEmriId"] = input.WorkOrderId;
            h["Brm"] = mainUnit.Name;
            h["BrmSira"] = mainUnit.Sequence;
            h["BrmCarpani"] = mainUnit.Factor;
            // The quantity is converted to main units, for example 5 × 12 = 60; the detail lines'
            // share percentages depend on this value.
            h["AnaMiktari"] = N(h, "Miktar") * mainUnit.Factor;
            h["HammaddeTutari"] = materialTotal;
            h["IscilikTutari"] = expenseTotal;
            h["ToplamTutar"] = total;
            // The unit cost is per entered unit, not per main unit.
            h["BrmMaliyet"] = N(h, "Miktar") == 0 ? 0 : total / N(h, "Miktar");
            if (state == 1) h["BaslangicTarihi"] = now;
            if (state == 2) h["BitisTarihi"] = now;
            // The work order is completed inside the same transaction, so a later failure also
            // undoes its completion.
            if (input.WorkOrderId > 0)
                await WorkOrderStore.Complete(input.WorkOrderId, input.WorkOrderVersion ?? "", id, sqlTx, ct);
            // An id of 0 inserts a new header, and the returned value becomes the UretimId of
            // every detail row.
            int production = await ProductionWrite(sqlTx, "Uretimler", "UretimId", 0, h, ct);
            foreach (var item in planned)
            {
                TreeProductionLine line = item.Line;
                var pub = new Dictionary<string, object?>
                {
                    ["UretimId"] = production, ["SirketKodu"] = context.Company, ["BolumKodu"] = department, ["Turu"] = 1,
                    ["MalzemeId"] = line.MaterialId, ["Miktar"] = line.Quantity, ["Brm"] = item.Unit.Name,
                    ["BrmSira"] = item.Unit.Sequence, ["BrmCarpani"] = item.Unit.Factor, ["AnaMiktari"] = line.Quantity * item.Unit.Factor,
                    ["AmbarId"] = I(item.Warehouse, "ID"), ["Aciklama"] = line.Description
                };
                // Expense lines go to their own table with only price and amount, and skip the
                // waste and stock fields.
                if (line.Expense)
                {
                    pub["BirimFiyat"] = item.Price;
                    pub["Tutar"] = item.Price * line.Quantity;
                    _ = await ProductionWrite(sqlTx, "UretimDetaylariMasraflar", "ID", 0, pub, ct);
                    continue;
                }
                pub["FireMiktar"] = line.Waste;
                // The waste rate is a percentage of quantity, for example waste 1 on quantity 10
                // gives 10.
                pub["FireOran"] = line.Quantity == 0 ? 0 : line.Waste / line.Quantity * 100;
                // The line's share of the produced main quantity, for example 10 × 1 / 60 × 100 ≈
                // 16.67.
                pub["Oran"] = N(h, "AnaMiktari") == 0 ? 0 : line.Quantity * item.Unit.Factor / N(h, "AnaMiktari") * 100;
                pub["FifoBrmMaliyet"] = item.Price;
                Dictionary<string, object?> pub_line = publicLines[planned.IndexOf(item)];
                // References already looked up for price-authorised users are reused; otherwise
                // they are queried now, so the row is always filled.
                pub["FifoFaturalar"] = pub_line.GetValueOrDefault("references") ?? await ProductionReferences(sqlTx, line.MaterialId, S(item.Warehouse, "AmbarKodu"), S(tree.Header, "BolumKodu"), ct);
                pub["MevcutStok"] = pub_line["stock"]; pub["ToplamRezerveStok"] = pub_line["reserved"]; pub["SonStok"] = pub_line["available"];
                _ = await ProductionWrite(sqlTx, "UretimDetaylari", "ID", 0, pub, ct);
            }
            // Stock vouchers are created only for completed productions.
            if (state == 2) await ProductionVouchers(sqlTx, production, h, warehouse, planned, input.OutputAtVoucherDate, ct);
            // The tree records who last used it and when, using the same timestamp as the header.
            await Write(sqlTx, "UrunAgaclari", id, new Dictionary<string, object?> { ["Degistiren"] = context.Login, ["DegistirenAdiSoyadi"] = context.Name + " · Web App", ["DegistirmeTarihi"] = now }, ct);
            await ErpBusinessLog.Write(connection, sqlTx, timeout, context.Company, context.UserId, context.Name, 9, 3, production, "Ürün Ağacı Üretimi Ekle", true, ct, false, null,
                ErpBusinessLog.Document(date, S(h, "No"), "Ürün Ağacı Üretimi", total, null, null, null, S(h, "Aciklama"), "Tutar TRY"));
            // Commit happens only after every write above has succeeded; the caller receives just
            // the new production id.
            await transaction.CommitAsync(ct);
            return new { Id = production };
        }
        catch { await transaction.RollbackAsync(CancellationToken.None); throw; }
    }
}
