/*
 * Reference-equality null test that the repositories use to guard sets and arguments.
 */
namespace Landanix.Plugin.Repositories.Util
{
    internal static class DatabaseHelper
    {
        public static bool IsNull<T>(T entity) where T : class => entity == null;
    }
}
