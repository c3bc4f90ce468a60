/*
 * Fetches sale or purchase invoices from the KolayBi HTTP API. Send builds each request: a POST
 * with the API key for the token, or a GET with the bearer token held in the shared token field.
 * Send also turns transport, timeout, status and JSON failures into CardRuleException with 502 or
 * 504. List checks its inputs and always fetches a fresh token before paging. It gathers invoices
 * by Id and fetches a single invoice's detail when the list entry has no lines.
 */
namespace Allevik.Platform.Server;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Allevik.Platform.Application;

internal sealed class KolayBiClient(HttpClient http,string address,string channel,string apiKey)
{
    private const int Timeout = 60;
    /// <summary>
    /// A shared client for live use that does not follow redirects, has a 60-second timeout and
    /// caps buffered responses at 16 MiB.
    /// </summary>
    internal static readonly HttpClient Production = new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(Timeout),MaxResponseContentBufferSize=16L*1024*1024};
    internal static string Address(string address)
    {
        // Trailing slashes are removed so that appending a path that starts with '/' gives a
        // single slash. Send revalidates the address on each request.
        address=address.Trim().TrimEnd('/');var uri=Uri.TryCreate(address,UriKind.Absolute,out var parsed);
        if(!uri||parsed!.Scheme is not("http"or"https")||parsed.UserInfo!=""||parsed.Query!=""||parsed.Fragment!="")throw new ArgumentException("KolayBi servis adresi geçersiz.");
        return address;
    }
    private string? token;
    private async Task<JsonDocument> Send(string path,bool authenticate,CancellationToken ct,bool retry=true)
    {
        using var request=new HttpRequestMessage(authenticate?HttpMethod.Get:HttpMethod.Post,Address(address)+path);
        request.Headers.Accept.ParseAdd("application/json");request.Headers.Add("Channel",channel);
        if(authenticate)request.Headers.Authorization=new("Bearer",token);else request.Content=JsonContent.Create(new{key=apiKey});
        try
        {
            using var response=await http.SendAsync(request,HttpCompletionOption.ResponseContentRead,ct);
            // The retry runs with retry = false, so a request refreshes its token at most once and
            // a second 401 becomes a failure.
            if(response.StatusCode==HttpStatusCode.Unauthorized&&authenticate&&retry){token=null;await Token(ct);return await Send(path,true,ct,false);}
            if(!response.IsSuccessStatusCode)throw new CardRuleException("KolayBi isteği başarısız (HTTP "+(int)response.StatusCode+").",502);
            var body=await response.Content.ReadAsStringAsync(ct);
            return JsonDocument.Parse(body);
        }
        catch(HttpRequestException){throw new CardRuleException("KolayBi bağlantısı kurulamadı.",502);}
        catch(TaskCanceledException) when(!ct.IsCancellationRequested){throw new CardRuleException("KolayBi yanıt süresi aşıldı.",504);}
        catch(JsonException){throw new CardRuleException("KolayBi geçerli JSON yanıtı vermedi.",502);}
    }
    private async Task Token(CancellationToken ct)
    {
        using var result=await Send("/kolaybi/v1/access_token",false,ct);
        if(!result.RootElement.TryGetProperty("data",out var data)||data.ValueKind==JsonValueKind.Null)throw new CardRuleException("KolayBi access token alınamadı.",502);
        // The token is taken from data when data is a string, otherwise from data.access_token,
        // otherwise from data's raw JSON text.
        token=data.ValueKind==JsonValueKind.String?data.GetString():data.ValueKind==JsonValueKind.Object&&data.TryGetProperty("access_token",out var value)?(value.ValueKind==JsonValueKind.String?value.GetString():value.ToString()):data.ToString();
        // Control characters are rejected because the token is put into the Authorization header.
        if(string.IsNullOrEmpty(token)||token.Any(char.IsControl))throw new CardRuleException("KolayBi access token boş veya geçersiz döndü.",502);
    }
    internal async Task<KolayBiInvoice[]> List(DateTime from,DateTime to,CancellationToken ct,string invoiceType="sale_invoice")
    {
        if(invoiceType is not("sale_invoice"or"purchase_invoice"))throw new ArgumentException("KolayBi belge türü geçersiz.");
        if(string.IsNullOrWhiteSpace(channel)||string.IsNullOrWhiteSpace(apiKey))throw new CardRuleException("KolayBi kanal ve API anahtarı tanımlanmalıdır.",409);
        if(channel.Any(char.IsControl)||channel.Length>200)throw new CardRuleException("KolayBi kanal tanımı geçersiz. Bağlantı ayarlarından düzeltin.",409);
        if(from.Date>to.Date)throw new ArgumentException("Başlangıç tarihi bitişten sonra olamaz.");
        await Token(ct);
        var all=new Dictionary<int,KolayBiInvoice>();
        // Paging stops after at most 50 pages.
        for(var page=1;page<=50;page++)
        {
            using var result=await Send($"/kolaybi/v1/invoices?type={invoiceType}&has_products=true&min_issue_date={from:yyyy-MM-dd}&max_issue_date={to:yyyy-MM-dd}&page={page}",true,ct);
            if(!result.RootElement.TryGetProperty("data",out var data)||data.ValueKind!=JsonValueKind.Array||data.GetArrayLength()==0)break;
            var repeat=false;
            foreach(var item in data.EnumerateArray())
            {
                // Entries without a positive Id are skipped.
                var invoice=KolayBiRules.Read(item,invoiceType=="purchase_invoice");if(invoice.Id<=0)continue;
                // An Id seen before sets repeat, so paging ends after this page in case the server
                // returns pages again.
                if(!all.TryAdd(invoice.Id,invoice)){repeat=true;continue;}
                if(invoice.Lines.Length==0)
                {
                    using var full=await Send($"/kolaybi/v1/invoices/{invoice.Id}?include_draft=true",true,ct);
                    if(full.RootElement.TryGetProperty("data",out var detail)&&detail.ValueKind==JsonValueKind.Object)
                    {
                        var read=KolayBiRules.Read(detail,invoiceType=="purchase_invoice");
                        // Lines come from the detail response. The number and UUID from the list
                        // are kept unless they are empty.
                        invoice=invoice with{Lines=read.Lines,Number=invoice.Number==""?read.Number:invoice.Number,Uuid=invoice.Uuid==""?read.Uuid:invoice.Uuid};
                    }
                }
                all[invoice.Id]=invoice;
            }
            // Without meta.last_page, lastPage stays 1. A value that does not parse sets it to 0.
            // In both cases the loop ends after this page.
            var lastPage=1;if(result.RootElement.TryGetProperty("meta",out var meta)&&meta.ValueKind==JsonValueKind.Object&&meta.TryGetProperty("last_page",out var value))int.TryParse(value.ToString(),out lastPage);
            if(repeat||page>=lastPage)break;
        }
        return all.Values.ToArray();
    }
}
