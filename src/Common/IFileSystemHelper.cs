/*
 * Declares a single operation that creates or updates a directory at a given path.
 */
namespace Landanix.Plugin.Common
{
    public interface IFileSystemHelper
    {
        void CreateOrUpdateDirectoryWithAdminSecurity(string path);
    }
}
