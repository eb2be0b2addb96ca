using System.IO;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Landanix.Plugin.Configuration;

namespace Landanix.Plugin.Common;

/// <summary>
/// Keeps secrets encrypted at rest with ASP.NET Core Data Protection; its keys live in the
/// component data folder.
/// </summary>
public static class StringEncryption
{
    private static readonly Lazy<IDataProtector> Protector = new(() =>
        DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(LogFileSystemHelper.GetComponentDataPath(), "Keys")))
            .CreateProtector(StringConstants.ComponentId, nameof(StringEncryption)));

    public static string Encrypt(string plainText) => Protector.Value.Protect(plainText);

    /// <summary>
    /// False, with a null result, for null and for what these keys did not encrypt.
    /// </summary>
    public static bool TryDecrypt(string cipherText, out string plainText)
    {
        plainText = null;
        if (string.IsNullOrEmpty(cipherText))
        {
            return false;
        }

        try
        {
            plainText = Protector.Value.Unprotect(cipherText);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
