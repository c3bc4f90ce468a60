/*
 * Builds a per-group activity and profit report from material cards and cost movements, grouping
 * by category when the filter's Group is 0 and by group otherwise. For each group chosen by the
 * seed materials it sums period movements by cost type, values stock before and at the end of the
 * period, and derives profit. A last row holds leftover service income and expense.
 */
namespace Allevik.Platform.Application;

public static class ActivityProfitRules
{
    /// <summary>
    /// Build pairs these keys with its values by position.
    /// </summary>
    public static readonly string[] Fields=new[]{"Grup Kodu","Grup Açıklaması","Açılış Stoğu","Alış","Alış İadesi","Satış","Satış İadesi","Verilen Hizmet","Alınan Hizmet","Dönem Sonu Stok","Kar"};

    private static DateTime End(DateTime date)
    {
        return date.Date.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(99);
    }

    /// <summary>
    /// On a year's last day, the next day's end is used, so year-end stock also counts movements of
    /// the new year's first day.
    /// </summary>
    public static DateTime StockDate(DateTime date)
    {
        return End(date.AddDays(1).DayOfYear==1 ? date.AddDays(1) : date);
    }

    /// <summary>
    /// Sums, over cards of type 0 to 3 in the group, the net quantity in the chosen warehouses
    /// times a unit cost.
    /// </summary>
    public static decimal Stock(
        IEnumerable<ActivityMaterial> cards,
        IEnumerable<ActivityMovement> lines,
        string code,
        DateTime date,
        SalesReportFilter f)
    {
        var end=StockDate(date);
        var total=new decimal();
        foreach(var m in cards.Where(m=>m.Type is >=0 and <=3
                && ((f.Group==0?m.Category:m.Group)==code)))
        {
            var costs=lines.Where(r=>r.MaterialId==m.Id&&r.Cost.Date<=end)
                .Select(r=>r.Cost).ToArray();
            // With no warehouses given, nothing is selected; rows are sorted newest first so Cost
            // picks the latest match.
            var selected=costs.Where(r=>(f.Warehouses??Array.Empty<string>())
                .Contains(r.Warehouse)).OrderByDescending(r=>r.Date)
                .ThenByDescending(r=>r.Id).ToArray();
            var amount=selected.Sum(r=>(r.Quantity??0)*r.Direction);
            decimal price;
            // Tries types 1, 26 and 90, then any incoming row, keeping the first non-zero unit
            // cost.
            if(f.CostMethod==0)
            {
                price=Cost(1,selected);
                if(price==0) price=Cost(26,selected);
                if(price==0) price=Cost(90,selected);
                if(price==0) price=Cost(null,selected);
            }
            else
            {
                // Takes the FIFO cost over all warehouses' movements, passing the warehouse only
                // when exactly one is chosen.
                price=MaterialMovementCalculations.Calculate(
                    costs,end,f.Warehouses?.Length==1?f.Warehouses[0]:null)
                    .Fifo;
                if(price<=0) { price=Cost(1,selected); if(price==0) price=Cost(26,selected); }
            }
            total+=amount*price;
        }
        return total;
    }

    public static List<Dictionary<string,object?>>Calculate(
        SalesReportFilter f,
        ActivityMaterial[]materials,
        ActivityMovement[]movements,
        IReadOnlyDictionary<string,string>names)
    {
        // The group range always applies; the other ranges are skipped when a bound is empty.
        return Calculate(f,materials,movements,names,materials
            .Where(m=>m.Type is not (4 or 5 or 6)
                && Range(m.Group,f.GroupFrom,f.GroupTo,true)
                && Range(m.Category,f.CategoryFrom,f.CategoryTo)
                && Range(m.Subcategory,f.SubcategoryFrom,f.SubcategoryTo)
                && Range(m.Code,f.MaterialFrom,f.MaterialTo)).ToArray());
    }

    public static List<Dictionary<string,object?>>Calculate(
        SalesReportFilter f,
        ActivityMaterial[]materials,
        ActivityMovement[]movements,
        IReadOnlyDictionary<string,string>names,
        ActivityMaterial[]seeds)
    {
        var byId=materials.ToDictionary(m=>m.Id);
        var lines=movements.Where(r=>r.Cost.Date>=f.From.Date&&
                r.Cost.Date<=End(f.To)
                && r.Cost.Direction is -1 or 1).ToArray();
        var result=new List<Dictionary<string,object?>>();
        decimal serviceSale=0,serviceBuy=0;
        foreach(var group in seeds.Select(m=>f.Group==0?m.Category:m.Group)
            .Distinct().OrderBy(s=>s,StringComparer.Ordinal))
        {
            // A null group gets no rows, and its stock is valued under an empty code.
            var rows=lines.Where(r=>group!=null&&byId.TryGetValue(r.MaterialId,out var m)
                && (f.Group==0?m.Category:m.Group)==group).ToArray();
            // Opening stock is valued at the end of the day before the period.
            var open=Stock(materials,movements,group??"",f.From.Date.AddDays(-1),f);
            var close=Stock(materials,movements,group??"",f.To,f);
            var purchase=Sum(rows,1,11);
            var purchaseReturn=Sum(rows,6,16);
            var sale=Sum(rows,8,7,18);
            var saleReturn=Sum(rows,3,13);
            var income=Sum(rows,9);
            var expense=Sum(rows,4);
            serviceSale+=income;
            serviceBuy+=expense;
            result.Add(Build(group??"",group!=null?names.GetValueOrDefault(group)??"":"",
                open,purchase,purchaseReturn,sale,saleReturn,income,expense,close));
        }
        // Takes service totals of all period lines minus those already counted in groups, that is,
        // type 9 and 4 rows outside every seed group.
        result.Add(Build("","Diğer Hizmet Gelir Ve Giderleri",0,0,0,0,0,
            lines.Where(r=>r.Cost.Type==9).Sum(r=>r.Cost.Net??0)-serviceSale,
            lines.Where(r=>r.Cost.Type==4).Sum(r=>r.Cost.Net??0)-serviceBuy,0));
        return result;
    }

    private static Dictionary<string,object?>Build(
        string code,string name,decimal open,decimal purchase,
        decimal purchaseReturn,decimal sales,decimal salesReturn,
        decimal income,decimal expense,decimal close)
    {
        // For example, open 100, purchase 50, sales 80 and close 90 give a profit of
        // 90+80-50-100=20.
        var values=new object?[]{code,name,open,purchase,purchaseReturn,
            sales,salesReturn,income,expense,close,
            close+sales-salesReturn-purchase+purchaseReturn-open+income-expense};
        return Fields.Select((field,i)=>(field,i))
            .ToDictionary(p=>p.field,p=>values[p.i]);
    }

    private static decimal Cost(int? type,MaterialCostMovement[]a)
    {
        // A null type matches any incoming row; a null or zero quantity divides by 1, which gives
        // the net.
        var row=a.FirstOrDefault(r=>type==null ? r.Direction==1 : r.Type==type);
        return row==null ? 0 : (row.Net??0)/(row.Quantity is null or 0 ? 1 : row.Quantity.Value);
    }

    internal static bool Range(string? value,string from,string to,bool unconditional=false)
    {
        // Without unconditional, an empty bound passes every value; otherwise the value must be
        // non-null and ordinally within from and to.
        return (!unconditional&&(from==""||to==""))||(value!=null
            && string.Compare(value,from,StringComparison.Ordinal)>=0
            && string.Compare(value,to,StringComparison.Ordinal)<=0);
    }

    private static decimal Sum(IEnumerable<ActivityMovement> a,
        params int[] types)
    {
        return a.Where(r=>types.Contains(r.Cost.Type)).Sum(r=>r.Cost.Net??0);
    }
}
