using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Allevik.Platform.Application
{
    /// <summary>
    /// DataRow içinden kolon okuma helper'ı.
    /// Kolon fallback: fiyat araması fiyat içermeyen bir kolonla eşleşmez,
    /// cari kod aranıyorsa cari/hesap/müşteri kodu kolonları da okunabilir.
    /// </summary>
    public sealed class DalberaExcelCells
    {
        private readonly DataTable excelDataTable;

        /// <summary>
        /// Rows passed to the readers are indexed by this table's column names, so they must carry
        /// the same columns.
        /// </summary>
        public DalberaExcelCells(DataTable table)
        {
            excelDataTable = table;
        }

        public string GetCellValue(DataRow row, params string[] columnNames)
        {
            foreach (var cn in columnNames)
            {
                if (excelDataTable.Columns.Contains(cn))
                {
                    var v = row[cn]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(v))
                        return v.Trim();
                }
            }

            // Exact names are all tried before this pass. Here spaces and "..." are removed, names
            // are lowercased with tr-TR rules, and a column matches when it contains the search,
            // so "Belge No" also hits "Belge No...". Columns are tried in table order, and a blank
            // cell moves on to the next candidate.
            foreach (var cn in columnNames)
            {
                foreach (DataColumn col in excelDataTable.Columns)
                {
                    var normSearch = cn.Replace(" ", "").Replace("...", "").ToLower(CultureInfo.GetCultureInfo("tr-TR")).Replace('ı', 'i');
                    var normCol = col.ColumnName.Replace(" ", "").Replace("...", "").ToLower(CultureInfo.GetCultureInfo("tr-TR")).Replace('ı', 'i');
                    var searchIsPrice = normSearch.Contains("fiyat");
                    var colIsPrice = normCol.Contains("fiyat");

                    if (searchIsPrice && !colIsPrice)
                        continue;

                    if (normCol == normSearch || normCol.Contains(normSearch))
                    {
                        var v = row[col.ColumnName]?.ToString() ?? "";
                        if (!string.IsNullOrWhiteSpace(v))
                            return v.Trim();
                    }
                }
            }

            // When any requested name holds both "cari" and "kod", the first non-blank column
            // naming cari, hesap or müşteri together with kod is accepted in its place.
            if (columnNames.Any(cn => cn.ToLower(CultureInfo.GetCultureInfo("tr-TR")).Contains("cari") && cn.ToLower(CultureInfo.GetCultureInfo("tr-TR")).Contains("kod")))
            {
                foreach (DataColumn col in excelDataTable.Columns)
                {
                    var cn = col.ColumnName.ToLower(CultureInfo.GetCultureInfo("tr-TR")).Replace('ı', 'i');
                    if ((cn.Contains("cari") || cn.Contains("hesap") || cn.Contains("musteri") || cn.Contains("müşteri")) && (cn.Contains("kod") || cn.Contains("kodu")))
                    {
                        var v = row[col.ColumnName]?.ToString() ?? "";
                        if (!string.IsNullOrWhiteSpace(v))
                            return v.Trim();
                    }
                }
            }

            // A missing column and a blank cell both end here with "".
            return "";
        }

        /// <summary>
        /// Returns a name even when every cell under that column is blank. Unlike GetCellValue,
        /// this lowercases with invariant rules.
        /// </summary>
        public string FindMatchedColumnName(params string[] columnNames)
        {
            foreach (var cn in columnNames)
            {
                if (excelDataTable.Columns.Contains(cn))
                    return cn;
            }

            foreach (var cn in columnNames)
            {
                foreach (DataColumn col in excelDataTable.Columns)
                {
                    var normSearch = cn.Replace(" ", "").Replace("...", "").ToLowerInvariant();
                    var normCol = col.ColumnName.Replace(" ", "").Replace("...", "").ToLowerInvariant();
                    var searchIsPrice = normSearch.Contains("fiyat");
                    var colIsPrice = normCol.Contains("fiyat");
                    if (searchIsPrice && !colIsPrice)
                        continue;
                    if (normCol == normSearch || normCol.Contains(normSearch))
                        return col.ColumnName;
                }
            }

            if (columnNames.Any(cn => cn.ToLowerInvariant().Contains("cari") && cn.ToLowerInvariant().Contains("kod")))
            {
                foreach (DataColumn col in excelDataTable.Columns)
                {
                    var cn = col.ColumnName.ToLowerInvariant();
                    if ((cn.Contains("cari") || cn.Contains("hesap") || cn.Contains("musteri") || cn.Contains("müşteri")) && (cn.Contains("kod") || cn.Contains("kodu")))
                        return col.ColumnName;
                }
            }

            // This is a plain substring test, so the first column in table order whose name
            // contains "kol" or "kl" is returned.
            if (columnNames.Any(cn => cn.ToLowerInvariant().Contains("kl")))
            {
                foreach (DataColumn col in excelDataTable.Columns)
                {
                    var cn = col.ColumnName.ToLowerInvariant();
                    if (cn.Contains("kol") || cn.Contains("kl"))
                        return col.ColumnName;
                }
            }

            return "";
        }

        public decimal GetDecimalValue(DataRow row, params string[] columnNames)
        {
            var str = GetCellValue(row, columnNames);
            if (string.IsNullOrWhiteSpace(str)) return 0;

            // String temizleme
            str = str.Trim();

            // Parantez içindeki sayıları negatif olarak algıla: (123.45) -> -123.45
            bool isNegative = false;
            if (str.StartsWith("(") && str.EndsWith(")"))
            {
                isNegative = true;
                str = str.Substring(1, str.Length - 2); // Parantezleri kaldır
            }

            // Boşluk karakterini kaldır
            str = str.Replace("\u00A0", " "); // Non-breaking space
            str = str.Replace(" ", "");

            // Yüzde işaretini kaldır
            str = str.Replace("%", "");

            // Para birimi sembollerini kaldır
            str = str.Replace("₺", "");
            str = str.Replace("TL", "");
            str = str.Replace("tl", "");

            // Hem nokta hem virgül var mı kontrol et (Türkçe formatı: 77.243,35)
            var lastDotIndex = str.LastIndexOf('.');
            var lastCommaIndex = str.LastIndexOf(',');

            // When both separators occur, whichever comes last is the decimal: "77.243,35" becomes
            // "77243.35". With only dots, a single dot stays decimal, so "1.234" reads as 1.234,
            // not 1234. With several dots, "1.234.56" becomes "1234.56", but a last group of three
            // digits is a thousands group too, so "1.000.000" becomes "1000000".
            if (lastDotIndex >= 0 && lastCommaIndex >= 0)
            {
                // Hem nokta hem virgül var - son olan ondalık ayırıcı
                if (lastDotIndex > lastCommaIndex)
                {
                    // Nokta ondalık ayırıcı (1,234.56 formatı - nadir ama olabilir)
                    // Önce virgülleri kaldır
                    str = str.Replace(",", "");
                }
                else
                {
                    // Virgül ondalık ayırıcı (77.243,35 formatı - Türkçe standart)
                    // Önce noktaları kaldır, sonra virgülü noktaya çevir
                    str = str.Replace(".", "");
                    str = str.Replace(",", ".");
                }
            }
            else if (lastCommaIndex >= 0)
            {
                // Sadece virgül var - ondalık ayırıcı
                // Önce varsa diğer noktaları kaldır (binlik ayırıcı olabilir)
                str = str.Replace(".", "");
                str = str.Replace(",", ".");
            }
            else if (lastDotIndex >= 0)
            {
                // Sadece nokta var - ondalık ayırıcı (InvariantCulture formatı)
                // Birden fazla nokta varsa son olan ondalık ayırıcı
                var dotCount = str.Count(c => c == '.');
                if (dotCount > 1)
                {
                    // Birden fazla nokta - son olan ondalık (üç haneli değilse), diğerleri binlik ayırıcı
                    var allButLastDot = str.LastIndexOf('.');
                    // Binlik ayırıcı noktaları kaldır
                    var beforeLast = str.Substring(0, allButLastDot).Replace(".", "");
                    var afterLast = str.Substring(allButLastDot + 1);
                    str = beforeLast + (afterLast.Length == 3 ? "" : ".") + afterLast;
                }
            }

            // Sadece rakam, nokta ve eksi işareti kalmalı - başka hiçbir karakter olmamalı
            var sb = new StringBuilder(str.Length);
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                // The sign is applied after parsing, so a minus inside parentheses cancels out:
                // "(-5)" gives 5. Blank and unparseable text both return 0, the same as a real
                // zero.
                if ((c >= '0' && c <= '9') || c == '-' || c == '.')
                {
                    sb.Append(c);
                }
            }
            str = sb.ToString();

            // Decimal'e çevir - InvariantCulture kullan (nokta ondalık ayırıcı)
            // .NET decimal.TryParse NumberStyles.Any ve InvariantCulture ile overflow kontrolü yapar
            if (decimal.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result))
            {
                return isNegative ? -result : result;
            }

            // Parse edilemedi - 0 dön (overflow veya geçersiz format)
            return 0;
        }

        public DateTime? GetDateValue(DataRow row, params string[] columnNames)
        {
            var str = GetCellValue(row, columnNames);
            if (string.IsNullOrWhiteSpace(str)) return null;

            // Önce Excel seri numarası olarak dene (double)
            // Excel'de tarihler 1899-12-30'dan itibaren gün sayısı olarak saklanır
            if (double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out double excelSerialNumber))
            {
                try
                {
                    // Excel base date: 1899-12-30 (DateTime.FromOADate(0))
                    var excelBaseDate = new DateTime(1899, 12, 30);
                    var convertedDate = excelBaseDate.AddDays(excelSerialNumber);
                    // Mantıklı bir tarih aralığı kontrolü (1900-2100)
                    if (convertedDate.Year >= 1900 && convertedDate.Year <= 2100)
                    {
                        return convertedDate;
                    }
                }
                catch
                {
                    // Excel seri numarası geçersizse normal parsing'e devam et
                }
            }

            // Normal DateTime.TryParse ile dene
            if (DateTime.TryParse(str, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out DateTime date))
                return date;

            // Farklı formatlar dene
            var tr = new CultureInfo("tr-TR");
            if (DateTime.TryParse(str, tr, DateTimeStyles.None, out date))
                return date;

            var en = new CultureInfo("en-US");
            if (DateTime.TryParse(str, en, DateTimeStyles.None, out date))
                return date;

            // dd.MM.yyyy, dd/MM/yyyy gibi formatlar
            if (str.Contains("."))
            {
                // The first part is the day. An impossible date such as 31.02 throws, is
                // swallowed, and falls through to the next attempt.
                var parts = str.Split('.');
                if (parts.Length == 3 && int.TryParse(parts[0], out int day) && int.TryParse(parts[1], out int month) && int.TryParse(parts[2], out int year))
                {
                    try
                    {
                        return new DateTime(year, month, day);
                    }
                    catch { }
                }
            }

            if (str.Contains("/"))
            {
                var parts = str.Split('/');
                // Same day-first order as the dotted form, checked only after the en-US parse has
                // already had its turn.
                if (parts.Length == 3 && int.TryParse(parts[0], out int day) && int.TryParse(parts[1], out int month) && int.TryParse(parts[2], out int year))
                {
                    try
                    {
                        return new DateTime(year, month, day);
                    }
                    catch { }
                }
            }

            return null;
        }

        /// <summary>
        /// TCKN/VKN normalize: null/boş ise "", aksi halde yalnız rakamlar, trim edilmiş.
        /// </summary>
        public static string NormalizeIdentityNumber(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            // char.IsDigit accepts any Unicode decimal digit, so digits from other scripts are
            // kept too.
            return new string(value.Where(char.IsDigit).ToArray()).Trim();
        }

        /// <summary>
        /// Normalize sonrası 11 haneli sayı ise TCKN adayı kabul edilir.
        /// </summary>
        public static bool IsTckNoCandidate(string? value)
        {
            var normalized = NormalizeIdentityNumber(value);
            // Only the length is checked, not the checksum. "123 456 789 01" normalizes to 11
            // digits and qualifies, while a 10-digit VKN does not.
            return normalized.Length == 11;
        }

        /// <summary>
        /// Şahıs adı-soyadı birleşik alanını Item1=Ad ve Item2=Soyad formatına böler.
        /// </summary>
        public static Tuple<string, string> SplitSahisAdiSoyadi(string? fullName)
        {
            var value = string.IsNullOrWhiteSpace(fullName) ? "" : fullName.Trim();
            if (string.IsNullOrWhiteSpace(value))
                return Tuple.Create("", "");

            // Only the text before the first '-' is used, and its last word is the surname: "Ali
            // Veli Yılmaz - Ankara" gives ("Ali Veli", "Yılmaz"). A single word yields an empty
            // surname.
            var parts = value
                .Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();

            var namePart = parts.Length > 0 ? parts[0] : value;
            var tokens = namePart.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (tokens.Length <= 1)
                return Tuple.Create(namePart.Trim(), "");

            var nameValue = string.Join(" ", tokens.Take(tokens.Length - 1)).Trim();
            var soyad = tokens.Last().Trim();

            return Tuple.Create(nameValue, soyad);
        }


        /// <summary>
        /// Excel hücre değerini normalize eder (tarih formatları, OA date vs.)
        /// </summary>
        public string NormalizeCellValue(string? value, string headerName = "")
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            var str = value.Trim();

            // Tarih başlığı varsa Excel OA date dönüşümü
            if (IsDateHeader(headerName))
            {
                if (TryConvertOaDate(str, out var formattedDate))
                    return formattedDate;
            }

            return str;
        }

        /// <summary>
        /// Başlık ismi tarih alanı mı?
        /// </summary>
        public bool IsDateHeader(string headerName)
        {
            if (string.IsNullOrWhiteSpace(headerName))
                return false;

            var header = headerName.ToLowerInvariant();

            return header.Contains("tarih") || header.Contains("date");
        }

        /// <summary>
        /// Excel OA date değerini yyyy-MM-dd formatına dönüştürür
        /// </summary>
        public bool TryConvertOaDate(string value, out string formattedDate)
        {
            formattedDate = null;

            if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var oaDate))
            {
                try
                {
                    // FromOADate throws on values outside its range. The exception is swallowed so
                    // that text parsing can still run.
                    var date = DateTime.FromOADate(oaDate);
                    if (date.Year >= 1900 && date.Year <= 2100)
                    {
                        formattedDate = date.ToString("yyyy-MM-dd");
                        return true;
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // Normal tarih string'i
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date1))
            {
                formattedDate = date1.ToString("yyyy-MM-dd");
                return true;
            }

            // TR format
            if (DateTime.TryParse(value, new CultureInfo("tr-TR"), DateTimeStyles.None, out var date2))
            {
                formattedDate = date2.ToString("yyyy-MM-dd");
                return true;
            }

            return false;
        }

        /// <summary>
        /// İşlem anahtarı oluşturur (belgeNo|yyyy-MM-dd)
        /// </summary>
        public static string BuildIslemAnahtari(string belgeNo, DateTime tarihGun)
        {
            // The time part is dropped and invariant culture is used, so every row of the same
            // document on the same day gets one key. A null belgeNo gives a key starting with "|".
            return $"{(belgeNo ?? "").Trim()}|{tarihGun.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Excel hücre referansını (A1, B2, AA10 gibi) row numarasına çevirir
        /// </summary>
        public int ExcelRefToRow(string cellRef)
        {
            // Harfleri temizle, sadece rakamları al
            var numPart = "";
            foreach (var c in cellRef)
            {
                if (char.IsDigit(c))
                    numPart += c;
            }
            
            // All digits in the reference are joined, so "A1" gives 1. No digits, or a number too
            // large for int, gives 0.
            if (int.TryParse(numPart, out var rowNum))
                return rowNum;
            return 0;
        }

        /// <summary>
        /// Excel hücre referansını (A1, B2, AA10 gibi) kolon numarasına çevirir
        /// </summary>
        public int ExcelRefToCol(string cellRef)
        {
            // Rakamları temizle, sadece harfleri al
            var colPart = "";
            foreach (var c in cellRef)
            {
                if (char.IsLetter(c))
                    colPart += c;
            }
            
            // A=1, B=2, ..., Z=26, AA=27, AB=28, ...
            int colNum = 0;
            // Letters are expected in upper case A–Z. "AB" gives 1*26+2 = 28.
            foreach (var c in colPart)
            {
                colNum = colNum * 26 + (c - 'A' + 1);
            }
            return colNum;
        }

        /// <summary>
        /// Kolon numarasını Excel referans formatına çevirir (1->A, 26->Z, 27->AA)
        /// </summary>
        public string ColToExcelRef(int colNum)
        {
            string colRef = "";
            while (colNum > 0)
            {
                // Decrementing first makes the letters run from 1 to 26 without a zero digit. 28
                // becomes 27, giving 'B', then 1 becomes 0, giving 'A', so the result is "AB".
                // Zero or a negative number gives "".
                colNum--;
                colRef = (char)('A' + (colNum % 26)) + colRef;
                colNum /= 26;
            }
            return colRef;
        }
    }
}
