namespace Allevik.Platform.Application;
public sealed record MixedPackageLink(bool Item=false,int MaterialId=0);
public sealed record MixedPackageRow(int Id,int MaterialId,decimal Quantity,int UnitSequence,decimal Price,MixedPackageLink? Package=null,decimal[]? Discounts=null);
public static class DocumentMixedPackages{
    /// <summary>
    /// Child is an item linked to a package whose material differs from its own.
    /// </summary>
    public static bool IsChild(MixedPackageRow row)=>row.Package is {Item:true,MaterialId:>0} package&&package.MaterialId!=row.MaterialId;
    /// <summary>
    /// Groups rows in position order. Headers must precede members; unlimited nesting uses an
    /// ancestor stack so starting a new package header row automatically closes prior levels.
    /// </summary>
    public static IReadOnlyList<(MixedPackageRow Header,MixedPackageRow[] Members)> Groups(IReadOnlyList<MixedPackageRow> rows){
        // Holds the material ids of the current header chain, outermost first.
        var groups=new List<(MixedPackageRow,List<MixedPackageRow>)>();var ancestors=new List<int>();
        foreach(var row in rows){
            var link=row.Package;
            // A row that isn't a package item closes any open chain and may not carry a package
            // material.
            if(link is null||!link.Item)
            {
                if(link?.MaterialId>0)throw new ArgumentException("Karma koli bağlantısı geçersiz.");
                ancestors.Clear();continue;
            }
            if(link.MaterialId<=0)throw new ArgumentException("Karma koli bağlantısı geçersiz.");
            // An item linked to its own material is a header. It opens a new group and a fresh
            // chain.
            if(link.MaterialId==row.MaterialId){
                groups.Add((row,[]));
                ancestors.Clear();ancestors.Add(row.MaterialId);
                continue;
            }
            // The nearest matching ancestor is the parent, and deeper levels are dropped. Chain
            // [A,B,C] with a D row linked to B becomes [A,B,D].
            var parent=ancestors.LastIndexOf(link.MaterialId);
            if(parent<0||groups.Count==0)throw new ArgumentException("Karma koli alt kaleminin ana satırı bulunamadı.");
            ancestors.RemoveRange(parent+1,ancestors.Count-parent-1);
            ancestors.Add(row.MaterialId);
            var discounts=row.Discounts;
            // Discounts, if given, must be six rates of 0–100. A nonzero price needs a 100%
            // discount so the net stays zero.
            if(discounts!=null&&(discounts.Length!=6||discounts.Any(rate=>rate<0||rate>100))||row.Price!=0&&(row.Discounts is null||!row.Discounts.Contains(100))) throw new ArgumentException("Karma koli alt kaleminin net bedeli sıfır olmalıdır.");
            // Members at every depth go into the last header's flat list.
            groups[^1].Item2.Add(row);
        }
        return groups.Select(group=>(group.Item1,group.Item2.ToArray())).ToArray();
    }
}
public static class DocumentReverseAmounts{
    // Works back from the gross total: VAT is split off first, then the general
    // discount and discounts 6..1 are grossed up in that order.
    public static (decimal Gross, decimal Net, decimal Tax, decimal Price) FromTotal(decimal total,decimal quantity,decimal vat,decimal[] discounts,decimal generalDiscount=0){
        // Rates below 100 keep every gross-up divisor nonzero.
        if(total<0||quantity<=0||vat<0||vat>100||discounts==null||discounts.Length!=6||discounts.Any(d=>d>=100)||generalDiscount<0||generalDiscount>=100)throw new CardRuleException("Genel tutardan hesaplama için pozitif miktar ve %100'den küçük iskontolar gerekir; tutar negatif olamaz.",400,null);
        try{
            // Here tax is the VAT part and net is the pre-VAT net. A total of 118 at 18%
            // gives 18 and 100. One 20% discount grosses 100 up to 125, and quantity 5 gives 25
            // each.
            var gross=(double)total;var tax=gross-gross/(100+(double)vat)*100;var net=gross-tax;var undiscounted=net;
            undiscounted=undiscounted*100/(100-(double)generalDiscount);foreach(var d in discounts.Reverse())undiscounted=undiscounted*100/(100-(double)d);return ((decimal)undiscounted,(decimal)net,(decimal)tax,(decimal)(undiscounted/(double)quantity));
        }catch(OverflowException){throw new CardRuleException("Genel tutardan hesaplama sayısal sınırı aşıyor.",400,null);}
    }
}
public static class DocumentVisibilityRules{
    public static bool? Default(bool canHidden,bool triState,bool hiddenDefault)=>canHidden && hiddenDefault ? true : triState ? null : false;
    /// <summary>
    /// An unchanged selection returns without a permission check.
    /// </summary>
    public static bool? Resolve(InvoiceSourceVisibility selection,bool? current,bool canChange,bool triState){if(selection is null||selection.Hidden==current)return current;if(!canChange)throw new ArgumentException("Belge gizliliğini değiştirme yetkiniz yok.");Demand(selection.Hidden,current,true,true,triState);return selection.Hidden;}
    /// <summary>
    /// Shared scope (null) needs tri-state mode, or an existing document already in that scope.
    /// </summary>
    public static void Demand(bool? selected,bool? current,bool exists,bool canHidden,bool triState){if(selected==true&&!canHidden)throw new ArgumentException("Gizli belge kullanım yetkiniz yok.");if(selected==null&&!triState&&(!exists||current!=null))throw new ArgumentException("Şirket ortak belge kapsamını desteklemiyor.");}
}
