using System.Security.Cryptography;
using System.Text;

namespace AuPropMonFull;

/// <summary>
/// Protects the NASA API key with Windows DPAPI for the current user and stores it as Base64.
/// Where DPAPI is not available, Protect gives null and Unprotect gives null.
/// </summary>
internal static class SecretProtection
{
    private const int MaximumProtectedLength = 2_048;

    internal static string? Protect(string value)
    {
        try
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }
        catch
        {
            return null;
        }
    }

    internal static string? Unprotect(string? value)
    {
        // The length is checked before any decoding, so an oversized value costs nothing.
        if (string.IsNullOrEmpty(value) || value.Length > MaximumProtectedLength) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
        }
        catch
        {
            return null;
        }
    }
}
