/*
 * Turns the session's encrypted connection string into SQL Server connection parameters for the
 * dashboard data source wizard. Only one connection name is offered and accepted, and any other
 * name fails with HTTP 403 before any file is read. The protected bytes are read from the
 * request's session directory and decrypted with the session id as DPAPI entropy, so bytes
 * protected under one session id do not decrypt under another.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Web;
using DevExpress.Utils;

namespace Allevik.ReportDesigner {
 /// <summary>
 /// Offers a single connection, AllevikCompany, built from the session's protected connection
 /// string; any other name is refused with 403.
 /// </summary>
 public sealed class ScopedDashboardConnections : IDataSourceWizardConnectionStringsProvider {
  public Dictionary<string,string> GetConnectionDescriptions() { return new Dictionary<string,string>{{"AllevikCompany","Aktif ERP Şirketi"}}; }
  public DataConnectionParametersBase GetDataConnectionParameters(string name) {
   if(name!="AllevikCompany") throw new HttpException(403,"Dashboard connection scope required.");
   var protectedValue=File.ReadAllBytes(Path.Combine(ScopedDashboardStorage.Directory,"dashboard-connection.bin"));
   // The scope is per machine or per user, depending on the gateway's flag for this request. The
   // same scope and entropy must have been used when the file was protected.
   var value=ProtectedData.Unprotect(protectedValue,Encoding.UTF8.GetBytes(ScopedDashboardStorage.Id),GatewayModule.MachineProtectionForCurrentRequest?DataProtectionScope.LocalMachine:DataProtectionScope.CurrentUser);
   try{ var builder=new DbConnectionStringBuilder{ConnectionString=Encoding.UTF8.GetString(value)};
    // A missing key leaves its variable null, and Convert.ToString(null) later turns that into an
    // empty string. Both spellings of the trust-certificate key are accepted, and the spaced one
    // is read only when the compact one is absent.
    object server,database,user,password,integrated,encrypt,trust; builder.TryGetValue("Data Source",out server); builder.TryGetValue("Initial Catalog",out database); builder.TryGetValue("User ID",out user); builder.TryGetValue("Password",out password); builder.TryGetValue("Integrated Security",out integrated); builder.TryGetValue("Encrypt",out encrypt); if(!builder.TryGetValue("TrustServerCertificate",out trust)) builder.TryGetValue("Trust Server Certificate",out trust);
    // Windows authentication is chosen for Integrated Security=SSPI or for any value that converts
    // to true. Any other value must be a boolean string, or Convert.ToBoolean throws.
    var parameters=new MsSqlConnectionParameters(Convert.ToString(server),Convert.ToString(database),Convert.ToString(user),Convert.ToString(password),integrated!=null&&(Convert.ToString(integrated).Equals("SSPI",StringComparison.OrdinalIgnoreCase)||Convert.ToBoolean(integrated))?MsSqlAuthorizationType.Windows:MsSqlAuthorizationType.SqlServer);
    // Example: Encrypt=Optional or False gives DefaultBoolean.False, True or Mandatory gives
    // DefaultBoolean.True, and Strict is rejected outright.
    if(encrypt!=null){ var mode=Convert.ToString(encrypt); if(mode.Equals("Strict",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Strict SQL encryption is not supported by this dashboard runtime."); parameters.Encrypt=mode.Equals("False",StringComparison.OrdinalIgnoreCase)||mode.Equals("Optional",StringComparison.OrdinalIgnoreCase)?DefaultBoolean.False:DefaultBoolean.True;}
    if(trust!=null) parameters.TrustServerCertificate=Convert.ToBoolean(trust)?DefaultBoolean.True:DefaultBoolean.False;
    // Wipes the decrypted bytes whether or not building the parameters succeeded.
    return parameters; } finally { Array.Clear(value,0,value.Length); }
  }
 }
}
