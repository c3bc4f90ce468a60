/*
 * Measures how late a payment settles debt, and totals report rows per customer. Calculate matches
 * the payment against debits not already covered by credits, first those before it and then those
 * after it, and weights the matched amounts by days. Cumulative groups rows by CariId, sums the
 * amounts, and averages days and dates weighted by TutarTry.
 */
namespace Allevik.Platform.Application;
public static class CustomerCollectionPerformanceRules
{
    public static readonly int[] Types=[1,2,5,3,61,65,71,72];
    public static (decimal Matched,decimal AverageDays,DateTime MatchedDueDate,decimal Penalty) Calculate(CustomerPortfolioMovement payment,IReadOnlyList<CustomerPortfolioMovement> ordered,decimal monthlyInterest){
        // Earlier means an earlier day, or the same day with a smaller Id.
        var before=ordered.Where(m=>m.Id!=payment.Id&&(m.Date<payment.Date.Date||(m.Date.Date==payment.Date.Date&&m.Id<payment.Id))).ToArray();
        // Credits before the payment form one pool that covers earlier debits in list order.
        double credit=before.Where(m=>m.Credit>0).Sum(m=>(double)m.Credit);decimal remaining=payment.Total,weighted=0,matched=0;var due=payment.Due??payment.Date;
        // Each matched amount is weighted by the days from the payment due date to the debit date.
        // For example, 100 matched against a debit due 9 days before the payment due date adds
        // -900.
        void add(decimal amount,DateTime date){decimal used=Math.Min(remaining,amount);weighted+=used*(decimal)(date-due).TotalDays;matched+=used;remaining-=used;}
        // A Due that is null or MinValue falls back to the movement Date.
        foreach(var debit in before.Where(m=>m.Debit>0)){if(remaining<=0)break;var original=(double)debit.Debit;var use=Math.Min(credit,original);credit-=use;var rest=original-use;if(rest>0)add(Convert.ToDecimal(rest),debit.Due is DateTime d&&d!=DateTime.MinValue?d:debit.Date);}
        // Later credits cover later debits before the payment can match them.
        if(remaining>0){decimal later=Convert.ToDecimal(credit);foreach(var m in ordered.Where(m=>m.Id!=payment.Id&&(m.Date.Date>payment.Date.Date||(m.Date.Date==payment.Date.Date&&m.Id>payment.Id)))){if(remaining<=0)break;if(m.Credit>0)later+=m.Credit;else if(m.Debit>0){var use=Math.Min(later,m.Debit);later-=use;var rest=m.Debit-use;if(rest>0)add(rest,m.Due is DateTime d&&d!=DateTime.MinValue?d:m.Date);}}}
        // When AddDays goes out of range, the payment due date is kept. For example, an average of
        // -9, an interest of 3 and a Total of 1000 give a penalty of -9*3/30*10 = -9.
        var average=matched==0?0:weighted/matched;DateTime matchedDue;try{matchedDue=due.AddDays((double)average);}catch(ArgumentOutOfRangeException){matchedDue=due;}return(matched,average,matchedDue,average*monthlyInterest/30M*(payment.Total/100M));
    }
    public static List<Dictionary<string,object?>> Cumulative(IEnumerable<Dictionary<string,object?>> rows){
        // Groups are ordered by the Kodu of their first row, using ordinal comparison.
        var output=new List<Dictionary<string,object?>>();foreach(var g in rows.GroupBy(r=>r["CariId"]).OrderBy(g=>CustomerGuideReportRules.Text(g.First(),"Kodu"),StringComparer.Ordinal)){
            var first=g.First();var e=new[]{"CariId","Kodu","Adi","Il","Ilce","TckNo","VergiNo","VergiDaire","PlasiyerKod","PlasiyerAd","PlasiyerId","Bolum","BolumKodu","ProjeAdi","ProjeKodu","SirketKodu","CariGrupKodu","CariGrupAdi"}.ToDictionary(k=>k,k=>first.GetValueOrDefault(k));decimal Eg(string key)=>g.Sum(r=>CustomerGuideReportRules.Number(r,key));
            var amount=Eg("TutarTry");e["TutarTry"]=e["Tutar"]=amount;foreach(var k in new[]{"DovizliTutar","ValorTutar","Alacak","Borc"})e[k]=Eg(k);e["ValorGun"]=amount==0?0:g.Sum(r=>CustomerGuideReportRules.Number(r,"ValorGun")*CustomerGuideReportRules.Number(r,"TutarTry"))/amount;
            // Rows without a DateTime are left out, and a zero weight leaves the first row's
            // value. Rows of 100 on Jan 1 and 300 on Jan 5 give Jan 4.
            foreach(var key in new[]{"Vade","KapatanVade","Tarih"}){var valid=g.Where(r=>r.GetValueOrDefault(key)is DateTime).ToArray();var total=valid.Sum(r=>CustomerGuideReportRules.Number(r,"TutarTry"));if(total!=0)e[key]=new DateTime((long)(valid.Sum(r=>((DateTime)r[key]!).Ticks*CustomerGuideReportRules.Number(r,"TutarTry"))/total));}
            // No holds the number of rows in the group as text.
            e["TurAdi"]="Cari Kümüle";e["No"]=g.Count().ToString();e["Aciklama"]=g.Count()+" belge";output.Add(e);
        }return output;
    }
}
