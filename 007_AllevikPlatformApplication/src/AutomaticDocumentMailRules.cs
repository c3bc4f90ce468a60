/*
 * Maps invoice and order type codes to layout and snapshot kinds and builds mail subjects. Subject
 * uses InvoiceName and LayoutType, so invoice wording follows these mappings.
 */
namespace Allevik.Platform.Application;

public static class AutomaticDocumentMailRules
{
    public static int LayoutType(bool order,int type)
    {
        // For orders, type 1 gives 1 and every other type gives 2. For invoices, types 1, 2, 4, 5
        // and 6 give 2, and others give 1.
        return order ? (type==1 ? 1 : 2) : ((type is 1 or 2 or 4 or 5 or 6) ? 2 : 1);
    }

    public static int SnapshotType(bool order,int type)
    {
        if(!order) return InvoiceDocumentTypes.Sales(type) || type==10 ? 1:2;
        return type==1 ? 1:2;
    }

    public static string InvoiceName(int type)
    {
        return type switch
        {
            1=>"Alım Faturası",2=>"Müstahsil Makbuzu",3=>"Toptan Satış İade Faturası",
            4=>"Alınan Hizmet Faturası",5=>"Alınan Serbest Meslek Makbuzu",
            6=>"Alım İade faturası",7=>"Perakende Satış Fişi",
            8=>"Toptan Satış Faturası",9=>"Verilen Hizmet Faturası",
            10=>"Kesilen Serbest Meslek Makbuzu",_=>""
        };
    }

    /// <summary>
    /// For invoices, management gets the short text; otherwise layout 2 picks the purchase wording
    /// and layout 1 the sales wording. Unknown types give an empty name.
    /// </summary>
    public static string Subject(bool order,bool management,int type,string company,
        string number)
    {
        if(!order)
        {
            var name=InvoiceName(type);
            return management
                ? $"Yeni {name} Eklendi.Fatura No: {number}"
                : $"{company} Fatura Bilgi Servisi {name}{(LayoutType(false,type)==2 ?" Faturanız Satınalma Sistemimize Eklendi.Fatura No: "
                    : " Faturamız Satış Sistemimizde Oluşturuldu.Fatura No: ")}{number}";
        }
        // Order types other than 1 and 2 get an empty kind and the second wording.
        var kind=type==2 ? "Alınan Sipariş" : type==1 ? "Verilen Sipariş" : "";
        return $"Sipariş Bilgi Servisi {kind}{(type==1 ? " Siparişimiz Satınalma Sistemimize Eklendi.Sipariş No: " : " Siparişiniz Satış Sistemimizde Oluşturuldu.Sipariş No: ")}{number}";
    }
}
