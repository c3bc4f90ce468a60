/*
 * Reads the newest update run that is still worth showing and turns it into a public status
 * object. The object carries a user-facing message and, while the run waits for logout, the logout
 * deadline.
 */
using System.Text.Json;
namespace Allevik.Platform.Server;
static class AutomaticUpdatePublicStatus
{internal static async Task<object> Read(AutomaticUpdateStore store,CancellationToken ct)
 {var rows=await store.Read("SELECT TOP(1) Status,PolicySnapshot FROM dbo.WebUpdateRun WHERE Status NOT IN('Blocked','NoUpdate','Cancelled','RetryAllowed','Recovered') AND (FinishedAt IS NULL OR FinishedAt>DATEADD(minute,-30,SYSUTCDATETIME())) ORDER BY StartedAt DESC",ct);if(rows.Count==0)return new{active=false,status="Idle",message="Giriş yapabilirsiniz.",updatedAt=DateTimeOffset.UtcNow,logoutDeadlineUtc=(DateTimeOffset?)null};var row=rows[0];var status=(string)row["Status"];
  // Statuses not listed here fall back to a generic in-progress message.
  string message=status switch{"Requested"=>"Güncelleme talebi kontrol ediliyor","WaitingForLogout"=>"Kullanıcıların çıkışı hazırlanıyor","Checking" or "CheckingEligibility"=>"Güncelleme doğrulanıyor","Downloading"=>"Güncelleme paketi indiriliyor","Draining"=>"Sürmekte olan işlemler tamamlanıyor","BackingUp"=>"Yedekler alınıyor ve doğrulanıyor","Preparing"=>"Uygulama dosyaları hazırlanıyor","Migrating"=>"Veritabanı güncelleniyor","HealthChecking"=>"Uygulama başlatılıyor ve kontrol ediliyor","Succeeded"=>"Güncelleme tamamlandı","Failed"=>"Güncelleme tamamlanamadı. Yöneticiyle iletişime geçiniz.","NeedsAttention"=>"Güncelleme yönetici incelemesi bekliyor",_=>"Güncelleme işlemi sürüyor"};
  // The deadline stays null when PolicySnapshot has no logoutDeadlineUtc or its value is not a
  // valid date-time offset.
  DateTimeOffset? deadline=null;if(status=="WaitingForLogout"){using var doc=JsonDocument.Parse((string)row["PolicySnapshot"]);if(doc.RootElement.TryGetProperty("logoutDeadlineUtc",out var value)&&value.TryGetDateTimeOffset(out var parsed))deadline=parsed;}
  return new{active=status is not "Succeeded" and not "Failed",status,message,updatedAt=DateTimeOffset.UtcNow,logoutDeadlineUtc=deadline};}
}
