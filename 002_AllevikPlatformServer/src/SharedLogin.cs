/*
 * MembershipSharedMessages keeps the single shared mail and SMS settings row in
 * TopluMesajParametreleri, which is the newest row with a NULL SirketKodu. It uses
 * MembershipStore's connections and helpers. Row returns that row in full, stored passwords
 * included. Read returns an editing view in which the passwords are replaced by "is set" flags, or
 * defaults when no row exists. Save validates the input, checks Read's version token, creates the
 * row if it is missing and updates it in one serializable transaction.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
namespace Allevik.Platform.Server;
/// <summary>
/// Version carries the token from Read back into Save. ToString hides the credential fields.
/// </summary>
internal sealed record MembershipMessageSettings(string? MailSunucu,int MailPort,bool MailSsl,bool MailUseDefaultCredentials,string? MailKullaniciAdi,string? MailParola,string? MailAdresi,int SmsEntegrasyonTuru,string? SmsMutluCellUserName,string? SmsMutluCellParola,string? SmsOrganizatorBaslik,string? Version=null){public override string ToString()=>"Web App shared ERP message settings (credentials hidden)";}
internal sealed class MembershipSharedMessages(MembershipStore store):ISharedLoginMessages{
/// <summary>
/// Returns null when no shared row exists; TOP(1) with ORDER BY Id DESC picks the newest row if
/// there are several.
/// </summary>
public async Task<Dictionary<string,object?>?> Row(CancellationToken ct){using var c=await store.Connect(ct);return (await store.Rows(c,null,"SELECT TOP(1) * FROM dbo.TopluMesajParametreleri WHERE SirketKodu IS NULL ORDER BY Id DESC",ct)).SingleOrDefault();}
/// <summary>
/// The password flags are 1 only when the stored value is neither NULL nor empty. Without a row,
/// the defaults are a null Version, port 587, no SSL and integration type 1.
/// </summary>
internal async Task<object?> Read(CancellationToken ct){using var c=await store.Connect(ct);return (object?)(await store.Rows(c,null,"SELECT TOP(1) CONVERT(varchar(18),WebRevision,1) Version,MailSunucu,MailPort,MailSsl,MailUseDefaultCredentials,MailKullaniciAdi,MailAdresi,SmsEntegrasyonTuru,SmsMutluCellUserName,SmsOrganizatorBaslik,CAST(CASE WHEN NULLIF(MailParola,'') IS NULL THEN 0 ELSE 1 END AS bit) MailParolaTanimli,CAST(CASE WHEN NULLIF(SmsMutluCellParola,'') IS NULL THEN 0 ELSE 1 END AS bit) SmsParolaTanimli FROM dbo.TopluMesajParametreleri WHERE SirketKodu IS NULL ORDER BY Id DESC",ct)).SingleOrDefault()??new{Version=(string?)null,MailPort=587,MailSsl=false,MailUseDefaultCredentials=false,MailParolaTanimli=false,SmsEntegrasyonTuru=1,SmsParolaTanimli=false};}
internal async Task Save(MembershipMessageSettings input,CancellationToken ct){
// The port must be 1 to 65535 and SmsEntegrasyonTuru must be 1; this exception passes no explicit
// status code.
if(input.MailPort is<1 or>65535||input.SmsEntegrasyonTuru!=1)throw new Allevik.Platform.Application.CardRuleException("Mail portunu ve ERP Netgsm servis türünü kontrol edin.");
var host=MembershipStore.Text(input.MailSunucu,50,"Mail sunucusu",false);
var user=MembershipStore.Text(input.MailKullaniciAdi,50,"Mail kullanıcı adı",false);
// The sender address is optional; when given, it must fit 50 characters and also pass
// MembershipStore.Email.
var from=MembershipStore.Text(input.MailAdresi,50,"Gönderen e-posta",false);if(from.Length>0)MembershipStore.Email(from);
var smsUser=MembershipStore.Text(input.SmsMutluCellUserName,500,"SMS kullanıcı adı",false);
var header=MembershipStore.Text(input.SmsOrganizatorBaslik,500,"SMS gönderici başlığı",false);
// Passwords are not trimmed, only checked against the column lengths of 50 and 500.
if(input.MailParola?.Length>50||input.SmsMutluCellParola?.Length>500)throw new Allevik.Platform.Application.CardRuleException("Servis parolası ERP alan uzunluğunu aşıyor.");
using var c=await store.Connect(ct);using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
var row=(await store.Rows(c,tx,"SELECT TOP(1) Id,CONVERT(varchar(18),WebRevision,1) Version FROM dbo.TopluMesajParametreleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu IS NULL ORDER BY Id DESC",ct)).SingleOrDefault();
// The version must match only when a row exists; a first save creates the row whatever token was
// sent.
if(row is not null&&!string.Equals(Convert.ToString(row["Version"]),input.Version,StringComparison.OrdinalIgnoreCase))throw new Allevik.Platform.Application.CardRuleException("Servis tanımları değişmiş. Formu yeniden açın.",409);
// A missing row is created empty with a NULL SirketKodu, and its Id is reused by the update below.
row??=(await store.Rows(c,tx,"INSERT dbo.TopluMesajParametreleri(SirketKodu) OUTPUT INSERTED.Id VALUES(NULL)",ct)).Single();
// COALESCE(NULLIF(@password,''),...) keeps the stored password when the input is null or empty, so
// leaving a password field blank never clears it.
await store.Execute(c,tx,"UPDATE dbo.TopluMesajParametreleri SET MailSunucu=@host,MailPort=@port,MailSsl=@ssl,MailUseDefaultCredentials=@default,MailKullaniciAdi=@user,MailParola=COALESCE(NULLIF(@password,''),MailParola),MailAdresi=@from,SmsEntegrasyonTuru=@type,SmsMutluCellUserName=@smsuser,SmsMutluCellParola=COALESCE(NULLIF(@smspassword,''),SmsMutluCellParola),SmsOrganizatorBaslik=@header WHERE Id=@id AND SirketKodu IS NULL",ct,("@id",row["Id"]),("@host",host),("@port",input.MailPort),("@ssl",input.MailSsl),("@default",input.MailUseDefaultCredentials),("@user",user),("@password",input.MailParola),("@from",from),("@type",input.SmsEntegrasyonTuru),("@smsuser",smsUser),("@smspassword",input.SmsMutluCellParola),("@header",header));
// The audit targets the settings row Id, and commit applies the insert and the update together.
await store.Audit(c,tx,null,null,"Ortak ERP Email ve SMS tanımları güncellendi",Convert.ToInt32(row["Id"]),ct);await tx.CommitAsync(ct);}}
