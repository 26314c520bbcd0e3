// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), used on non-Windows builds only.
// It hands the work on to ASP.NET Core Data Protection, keeping its keys under the user's local application data.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

/// <summary>
/// The scope of the data protection: the current user or the whole machine.
/// </summary>
public enum DataProtectionScope
{
    /// <summary>Protected for the current user.</summary>
    CurrentUser,

    /// <summary>Protected for the local machine.</summary>
    LocalMachine
}

/// <summary>
/// Encrypts and decrypts data as DPAPI does, through ASP.NET Core Data Protection.
/// </summary>
public static class ProtectedData
{
    /// <summary>
    /// Encrypts the data for the given scope.
    /// </summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        CreateProtector(optionalEntropy, scope).Protect(userData);

    /// <summary>
    /// Decrypts data that <see cref="Protect"/> encrypted with the same entropy and scope.
    /// </summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        CreateProtector(optionalEntropy, scope).Unprotect(encryptedData);

    private static IDataProtector CreateProtector(byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var root = scope == DataProtectionScope.CurrentUser
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var provider = DataProtectionProvider.Create(new IO.DirectoryInfo(IO.Path.Combine(root, "ProtectedData", "keys")));
        var purpose = optionalEntropy == null ? "ProtectedData" : $"ProtectedData:{Convert.ToBase64String(optionalEntropy)}";
        return provider.CreateProtector(purpose);
    }
}
