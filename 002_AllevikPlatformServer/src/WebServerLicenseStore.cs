/*
 * Keeps the web app's license state in the system database named by ErpDatabaseSettings. Each
 * method opens its own SqlConnection, and all of them use the same connection string and command
 * timeout. EnsureSchema runs embedded SQL scripts, and SelectLicense writes the single
 * installation row with Id 1 that ActiveLicense reads back. Binding hashes the SQL server and
 * database identity into a string, and Save stores it with a per-license check result.
 * ActiveLicense returns null when the installation table does not exist yet.
 */
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// No connection or transaction outlives a call, so methods can run in any order and concurrently.
/// </summary>
internal sealed class WebServerLicenseStore(ErpDatabaseSettings settings) { private ErpDatabaseSettings _settings=settings;
 /// <summary>
 /// The inner SELECT goes through EXEC, so it is compiled only after OBJECT_ID confirms the table
 /// exists. The "as string" cast gives null for a missing row as well as a NULL LicenseId.
 /// </summary>
 internal async Task<string?> ActiveLicense(CancellationToken ct){ await using var connection=new SqlConnection(_settings.SystemConnectionString); await connection.OpenAsync(ct); await using var command=connection.CreateCommand(); command.CommandTimeout=_settings.CommandTimeoutSeconds; command.CommandText="IF OBJECT_ID(N'dbo.WebLicenseInstallation',N'U') IS NOT NULL EXEC(N'SELECT LicenseId FROM dbo.WebLicenseInstallation WHERE Id=1') ELSE SELECT CAST(NULL AS nvarchar(100))"; return await command.ExecuteScalarAsync(ct) as string;}
 /// <summary>
 /// The seven scripts run in the listed order inside one transaction. A missing resource or a
 /// failing script stops the loop before CommitAsync, so disposing the transaction discards every
 /// earlier script's work.
 /// </summary>
 internal async Task EnsureSchema(CancellationToken ct){ await using var connection=new SqlConnection(_settings.SystemConnectionString); await connection.OpenAsync(ct); await using var transaction=(SqlTransaction)await connection.BeginTransactionAsync(ct); foreach(var script in new[]{"009","010","011","012","014","016","020"}){ await using var stream=typeof(WebServerLicenseStore).Assembly.GetManifestResourceStream("Allevik.Licensing."+script+".sql")??throw new InvalidOperationException("Lisans kurulum scripti bulunamadı."); using var reader=new StreamReader(stream); await using var command=connection.CreateCommand(); command.Transaction=transaction; command.CommandTimeout=_settings.CommandTimeoutSeconds; command.CommandText=await reader.ReadToEndAsync(ct); await command.ExecuteNonQueryAsync(ct);} await transaction.CommitAsync(ct); }
 internal async Task SelectLicense(string id,int userId,CancellationToken ct){ await using var connection=new SqlConnection(_settings.SystemConnectionString); await connection.OpenAsync(ct); await using var transaction=(SqlTransaction)await connection.BeginTransactionAsync(ct); await using var command=connection.CreateCommand(); command.Transaction=transaction;command.CommandTimeout=_settings.CommandTimeoutSeconds; command.CommandText="UPDATE dbo.WebLicenseInstallation WITH(UPDLOCK,SERIALIZABLE) SET LicenseId=@id,ActivatedByUserId=@user,ActivatedAt=SYSUTCDATETIME(),Source=N'Web App' WHERE Id=1;\r\nIF @@ROWCOUNT=0 INSERT dbo.WebLicenseInstallation(Id,LicenseId,ActivatedByUserId,ActivatedAt,Source) VALUES(1,@id,@user,SYSUTCDATETIME(),N'Web App');"; command.Parameters.AddWithValue("@id",id);command.Parameters.AddWithValue("@user",userId); await command.ExecuteNonQueryAsync(ct); await transaction.CommitAsync(ct); }
 /// <summary>
 /// The four identity parts are joined with '|' and SHA-256 hashed over UTF-8 bytes.
 /// Convert.ToHexString gives 64 uppercase hex characters, and a null or empty result throws
 /// instead of hashing.
 /// </summary>
 internal async Task<string> Binding(CancellationToken ct){ await using var connection=new SqlConnection(_settings.SystemConnectionString); await connection.OpenAsync(ct); await using var command=connection.CreateCommand(); command.CommandTimeout=_settings.CommandTimeoutSeconds; command.CommandText="SELECT CONCAT(CONVERT(nvarchar(128),SERVERPROPERTY('MachineName')), '|', CONVERT(nvarchar(128),SERVERPROPERTY('ServerName')), '|', DB_NAME(), '|', CONVERT(nvarchar(36),service_broker_guid)) FROM sys.databases WHERE database_id=DB_ID()"; var value=(string?)await command.ExecuteScalarAsync(ct); if(string.IsNullOrEmpty(value)) throw new InvalidOperationException("SQL sunucu kimliği okunamadı."); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));}
 /// <summary>
 /// This uses the same locked update-then-insert pattern as SelectLicense, keyed by LicenseId. A
 /// null payload or signature is sent as DBNull.Value so the column gets SQL NULL.
 /// </summary>
 internal async Task Save(string id,string key,string binding,bool allowed,string? payload,string? signature,CancellationToken ct){ await using var connection=new SqlConnection(_settings.SystemConnectionString); await connection.OpenAsync(ct); await using var transaction=(SqlTransaction)await connection.BeginTransactionAsync(ct); await using var command=connection.CreateCommand(); command.Transaction=transaction;command.CommandTimeout=_settings.CommandTimeoutSeconds; command.CommandText="UPDATE dbo.WebServerLicense WITH (UPDLOCK,SERIALIZABLE)\r\nSET ServerKey=@key,DatabaseBinding=@binding,Allowed=@allowed,Payload=@payload,Signature=@signature,CheckedAt=SYSUTCDATETIME(),Source=N'Web App'\r\nWHERE LicenseId=@id;\r\nIF @@ROWCOUNT=0 INSERT dbo.WebServerLicense(LicenseId,ServerKey,DatabaseBinding,Allowed,Payload,Signature,CheckedAt,Source)\r\nVALUES(@id,@key,@binding,@allowed,@payload,@signature,SYSUTCDATETIME(),N'Web App');"; command.Parameters.AddWithValue("@id",id);command.Parameters.AddWithValue("@key",key);command.Parameters.AddWithValue("@binding",binding);command.Parameters.AddWithValue("@allowed",allowed);command.Parameters.AddWithValue("@payload",(object?)payload??DBNull.Value);command.Parameters.AddWithValue("@signature",(object?)signature??DBNull.Value); await command.ExecuteNonQueryAsync(ct); await transaction.CommitAsync(ct); }
}
