// Stand-in for the Windows registry (Microsoft.Win32.Registry), which does not exist off Windows:
// the members the plug-in calls, over a folder tree. A key is a folder, a value is a file holding
// its text. The tree's root is the folder named by the environment variable REGISTRY_ROOT, in which
// HKLM is the folder "HKEY_LOCAL_MACHINE". Key names may use '\' or '/'.
namespace Microsoft.Win32;

public static class Registry
{
    public static RegistryKey LocalMachine =>
        new(Path.Combine(Environment.GetEnvironmentVariable("REGISTRY_ROOT") ?? Path.Combine(AppContext.BaseDirectory, "registry"), "HKEY_LOCAL_MACHINE"));
}

public sealed class RegistryKey : IDisposable
{
    private readonly string folder;

    internal RegistryKey(string folder) => this.folder = folder;

    /// <summary>
    /// Null when the key does not exist.
    /// </summary>
    public RegistryKey OpenSubKey(string name)
    {
        var path = Path.Combine([folder, .. name.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries)]);
        return Directory.Exists(path) ? new RegistryKey(path) : null;
    }

    /// <summary>
    /// Null when the value does not exist.
    /// </summary>
    public object GetValue(string name)
    {
        var path = Path.Combine(folder, name);
        return File.Exists(path) ? File.ReadAllText(path).TrimEnd('\r', '\n') : null;
    }

    public void Dispose()
    {
    }
}
