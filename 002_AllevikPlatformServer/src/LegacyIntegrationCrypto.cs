/*
 * Passwords are encrypted and decrypted with TripleDES in ECB mode and PKCS7 padding, keyed by the
 * MD5 hash of a fixed string, with Base64 as the stored text form. Each call derives its own key
 * and zeroes it afterwards.
 */
using System.Security.Cryptography; using System.Text;
namespace Allevik.Platform.Server;
/// <summary>Eski entegrasyon parolalarının TripleDES/ECB/PKCS7 biçimi.</summary>
internal static class LegacyIntegrationCrypto
{internal static string Encrypt(string text)
{var key=MD5.HashData(Encoding.UTF8.GetBytes("LEGACY_PASSWORD_KEY_PLACEHOLDER"));try{using var tdes=TripleDES.Create();tdes.Key=key;tdes.Mode=CipherMode.ECB;tdes.Padding=PaddingMode.PKCS7;using var e=tdes.CreateEncryptor();var bytes=Encoding.UTF8.GetBytes(text);return Convert.ToBase64String(e.TransformFinalBlock(bytes,0,bytes.Length));}finally{CryptographicOperations.ZeroMemory(key);}}
/// <summary>Parola çözülemezse false.</summary>
internal static bool TryDecrypt(string text,out string result)
{
// Empty input succeeds with an empty result and returns before any key is derived.
result="";if(text=="")return true;var key=MD5.HashData(Encoding.UTF8.GetBytes("LEGACY_PASSWORD_KEY_PLACEHOLDER"));
try
{
using var t=TripleDES.Create();
// The 16-byte MD5 digest is used as a two-key TripleDES key.
t.Key=key;t.Mode=CipherMode.ECB;t.Padding=PaddingMode.PKCS7;
// Bad Base64 raises FormatException and a wrong key or bad padding raises CryptographicException,
// which the catch turns into false.
using var d=t.CreateDecryptor();var b=Convert.FromBase64String(text);result=Encoding.UTF8.GetString(d.TransformFinalBlock(b,0,b.Length));return true;
}catch(Exception e)when(e is FormatException or CryptographicException){return false;}
finally{CryptographicOperations.ZeroMemory(key);}
}
}
