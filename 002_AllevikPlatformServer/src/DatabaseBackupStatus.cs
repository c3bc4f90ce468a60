/*
 * Reports the active company database's last full backup and its encryption flag through two GET
 * endpoints. Both return a demo shape when the server is unconfigured or ForceDemo is set. They
 * load the menu first, answer 403 without a user and company and 409 when a company must be
 * chosen. SQL errors come back as 200 with state "unavailable".
 */
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal static class DatabaseBackupStatus
{
 internal static void Map(WebApplication app)
 {
  app.MapGet("/api/database-backup-status",Read);
  app.MapGet("/api/database-encryption-status",ReadEncryption);
 }
 private static async Task<IResult> ReadEncryption(FormMenu menu,ErpDatabaseSettings settings,IConfiguration config,CancellationToken ct)
 {
  if(!settings.Configured||config.GetValue<bool>("Platform:ForceDemo"))return Results.Ok(new{state="demo",encrypted=(bool?)null});
  try
  {
   await menu.YukleAsync(ct);if(menu.AktifKullanici is null||menu.AktifSirket is null)return Results.StatusCode(StatusCodes.Status403Forbidden);
   await using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
   // Uses the configured timeout but never more than 15 seconds.
   await using var command=new SqlCommand("SELECT is_encrypted FROM sys.databases WHERE database_id=DB_ID()",connection){CommandTimeout=Math.Min(settings.CommandTimeoutSeconds,15)};
   // A DBNull or missing row leaves encrypted null and the state "unavailable".
   var value=await command.ExecuteScalarAsync(ct);bool? encrypted=value is bool b ? b : null;
   return Results.Ok(new{state=value is bool?"known":"unavailable",encrypted});
  }catch(ErpAccessDeniedException){return Results.StatusCode(StatusCodes.Status403Forbidden);}catch(CompanySelectionRequiredException){return Results.StatusCode(StatusCodes.Status409Conflict);}catch(SqlException){return Results.Ok(new{state="unavailable",encrypted=(bool?)null});}
 }
 private static async Task<IResult> Read(FormMenu menu,ErpDatabaseSettings settings,IConfiguration config,CancellationToken ct)
 {
  if(!settings.Configured||config.GetValue<bool>("Platform:ForceDemo"))return Results.Ok(new{state="demo",lastBackup=(string?)null,dueSoon=false});
  try
  {
   await menu.YukleAsync(ct);if(menu.AktifKullanici is null||menu.AktifSirket is null)return Results.StatusCode(StatusCodes.Status403Forbidden);
   await using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
   // Takes the newest undamaged full ('D') backup not dated in the future. dueSoon is set when
   // none exists or it finished over 5 days ago. The date is ISO 8601 text with no fractions.
   await using var command=new SqlCommand("SELECT CONVERT(varchar(19),lastBackup,126),\r\n CAST(CASE WHEN lastBackup IS NULL OR GETDATE()>DATEADD(day,5,lastBackup) THEN 1 ELSE 0 END AS bit)\r\nFROM (SELECT MAX(backup_finish_date) lastBackup FROM msdb.dbo.backupset\r\n WHERE database_name=DB_NAME() AND type='D' AND is_damaged=0\r\n  AND backup_finish_date<=GETDATE()) history",connection){CommandTimeout=Math.Min(settings.CommandTimeoutSeconds,15)};
   // MAX yields one row even with no history, so one read always lands on a row and a null date
   // means "missing".
   await using var reader=await command.ExecuteReaderAsync(ct);await reader.ReadAsync(ct);var date=reader.IsDBNull(0)?null:reader.GetString(0);
   return Results.Ok(new{state=date is null?"missing":"known",lastBackup=date,dueSoon=reader.GetBoolean(1)});
  }catch(ErpAccessDeniedException){return Results.StatusCode(StatusCodes.Status403Forbidden);}catch(CompanySelectionRequiredException){return Results.StatusCode(StatusCodes.Status409Conflict);}
  catch(SqlException){return Results.Ok(new{state="unavailable",lastBackup=(string?)null,dueSoon=false});}
 }
}
