/*
 * Rewrites one known stock-valuation query so that its repeated per-material balance subquery is
 * computed once. Prepare(string) compares the input with the catalogue text, ignoring case and
 * whitespace layout, and returns any other SQL unchanged. Otherwise it applies three regex
 * substitutions. Prepare(XDocument) applies this to every element named Sql.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using System.Xml.Linq;
using DevExpress.DashboardWeb;
using DevExpress.Spreadsheet;
using DevExpress.XtraReports.Web.WebDocumentViewer;

namespace Allevik.ReportDesigner
{
    public static class DashboardRuntimeQueries
    {
        public const string FinancialStock = "select *,\r\n" +
"[Bakiye]=(select sum (AnaMiktari*GirisCikisKodu ) from BelgeDetaylari\r\n" +
"where MalzemeId=Mal.MalzemeId ),\r\n" +
"[BakiyeTutariSonAlis]=((select sum (AnaMiktari*GirisCikisKodu )\r\n" +
"from BelgeDetaylari where MalzemeId=Mal.MalzemeId ) *\r\n" +
"(select Top 1 (Net / AnaMiktari) from BelgeDetaylari where\r\n" +
"Turu in (1,26) and MalzemeId=Mal.MalzemeId ORder by Tarih Desc)),\r\n" +
"[BakiyeTutariSatisFiyati]=((select sum (AnaMiktari*GirisCikisKodu )\r\n" +
"from BelgeDetaylari where MalzemeId=Mal.MalzemeId ) *\r\n" +
"(select top 1 Fiyat from Fiyatlar where BaslangicTarihi <=GETDATE ()\r\n" +
"and BitisTarihi >=GETDATE ()\r\n" +
"and Aktif =1 and Turu =1 and MalzemeId =Mal.MalzemeId))\r\n" +
"from Malzemeler Mal\r\n" +
"where SirketKodu =@Parametre1 and Aktif=1 and Turu not in(4,5,6)";
        /// <summary>
        /// Collapses each whitespace run to one space and trims, so differences in line endings or
        /// indentation still match.
        /// </summary>
        static string Canonical(string sql) { return Regex.Replace(sql, "\\s+", " ").Trim(); }
        public static string Prepare(string sql)
        {
            // Only this exact catalogue SQL is rewritten; any other SQL is returned unchanged.
            if (!string.Equals(Canonical(sql), Canonical(FinancialStock), StringComparison.OrdinalIgnoreCase)) return sql;
            // Replaces both copies of the balance subquery with the column that the OUTER APPLY
            // added below produces; the alias and column names in both steps must stay in step.
            string s = Regex.Replace(sql, @"\(select\s+sum\s*\(AnaMiktari\*GirisCikisKodu\s*\)\s+from\s+BelgeDetaylari\s+where\s+MalzemeId=Mal\.MalzemeId\s*\)", "[AllevikStock].[Balance]", RegexOptions.IgnoreCase);
            // Narrows the leading select * to Mal.* so the applied column is not also returned as
            // an extra output column.
            s = Regex.Replace(s, @"^\s*select\s+\*", "select Mal.*", RegexOptions.IgnoreCase);
            // OUTER APPLY keeps materials that have no BelgeDetaylari rows, with a NULL Balance,
            // as the original scalar subquery would give.
            return Regex.Replace(s, @"from\s+Malzemeler\s+Mal\s+where", "from Malzemeler Mal OUTER APPLY (SELECT SUM(AnaMiktari*GirisCikisKodu) AS Balance FROM BelgeDetaylari WHERE MalzemeId=Mal.MalzemeId) AllevikStock where", RegexOptions.IgnoreCase);
        }
        public static void Prepare(XDocument document)
        {
            // Matches on local name only, so Sql elements in any namespace are rewritten in place.
            foreach (var sql in document.Descendants().Where(x => x.Name.LocalName == "Sql")) sql.Value = Prepare(sql.Value);
        }
    }
}
