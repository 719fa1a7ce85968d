using System.Security.Cryptography;
using System.Text;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.App;

/// <summary>Protects passwords with DPAPI for the current user; the stored form is base64 text, and empty stays empty.</summary>
public static class PasswordProtection
{
	public static string Protect(string password) => password.Length==0 ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password),null,DataProtectionScope.CurrentUser));
	public static string Unprotect(string protectedPassword) => protectedPassword.Length==0 ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword),null,DataProtectionScope.CurrentUser));
	public static string UnprotectMail(EmailSettings email) => Unprotect(email.ProtectedPassword);
}
