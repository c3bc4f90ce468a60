using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Allevik.ReportDesigner {
 /// <summary>
 /// Lets through only requests the server's WebReportDesignerHost forwards: they carry the gateway
 /// secret (X-Allevik-Designer-Gateway) and a session (X-Allevik-Designer-Session, 32 hex digits)
 /// whose folder exists under the runtime root's sessions. The root is the appSetting
 /// AllevikDesignerRoot (relative to the site); the secret is its gateway.bin (Windows, machine
 /// protected) or gateway.key.
 /// </summary>
 public sealed class GatewayModule : IHttpModule {
  public void Init(HttpApplication application) { application.AuthenticateRequest += delegate { DirectoryForCurrentRequest(); }; }
  public void Dispose() { }
  static string Root { get { return Path.GetFullPath(Path.Combine(HttpRuntime.AppDomainAppPath, ConfigurationManager.AppSettings["AllevikDesignerRoot"] ?? "App_Data")); } }
  public static bool MachineProtectionForCurrentRequest { get { return File.Exists(Path.Combine(Root, "gateway.bin")); } }
  static string Secret() {
   if (!MachineProtectionForCurrentRequest) return File.ReadAllText(Path.Combine(Root, "gateway.key")).Trim();
   var bytes = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Root, "gateway.bin")), Encoding.UTF8.GetBytes("Allevik.WebApp.ReportDesigner.v1|" + Path.GetFileName(Root)), DataProtectionScope.LocalMachine);
   try { return Encoding.UTF8.GetString(bytes); } finally { Array.Clear(bytes, 0, bytes.Length); }
  }
  /// <summary>
  /// The session's folder; the first call of a request checks the gateway and puts the session,
  /// user and company from scope.json into HttpContext.Items. A wrong secret or session ID is a
  /// 403, a session without a folder a 404.
  /// </summary>
  public static string DirectoryForCurrentRequest() {
   var context = HttpContext.Current;
   if (context.Items["AllevikDesignerDirectory"] is string known) return known;
   var given = Encoding.UTF8.GetBytes(context.Request.Headers["X-Allevik-Designer-Gateway"] ?? ""); var secret = Encoding.UTF8.GetBytes(Secret());
   var same = given.Length == secret.Length; for (var i = 0; i < given.Length && i < secret.Length; i++) same &= given[i] == secret[i];
   Guid session;
   if (!same || !Guid.TryParseExact(context.Request.Headers["X-Allevik-Designer-Session"] ?? "", "N", out session)) throw new HttpException(403, "Designer gateway required.");
   var directory = Path.Combine(Root, "sessions", session.ToString("N"));
   if (!File.Exists(Path.Combine(directory, "scope.json"))) throw new HttpException(404, "Designer session not found.");
   var scope = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(Path.Combine(directory, "scope.json")));
   context.Items["AllevikDesignerSession"] = session.ToString("N");
   context.Items["AllevikDesignerUser"] = scope["userId"];
   context.Items["AllevikDesignerCompany"] = scope["company"];
   context.Items["AllevikDesignerDirectory"] = directory;
   return directory;
  }
  /// <summary>Appends the error, with its session when known, to designer-errors.log in the runtime root.</summary>
  public static void RecordError(Exception error) {
   var context = HttpContext.Current;
   var line = DateTime.UtcNow.ToString("o") + " " + (context == null ? "" : context.Items["AllevikDesignerSession"]) + " " + error.GetType().FullName + ": " + error.Message + Environment.NewLine;
   lock (typeof(GatewayModule)) File.AppendAllText(Path.Combine(Root, "designer-errors.log"), line);
  }
 }
}
