using System.Text;

namespace Landanix.Plugin.Connections.Extensions;

public static class Extensions
{
    public static string ToBase64(this string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Makes a value safe for an HTTP header (percent-encoded UTF-8); the receiving side decodes it.
    /// </summary>
    public static string EncodeString(this string value) => Uri.EscapeDataString(value);
}
