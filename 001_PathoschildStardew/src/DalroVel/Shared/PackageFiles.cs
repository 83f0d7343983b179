using System.Reflection;
using System.Runtime.Loader;

namespace DalroVel.Shared;

/// <summary>File and assembly access for the hosted modules' package folders.</summary>
internal static class PackageFiles
{
    /// <summary>
    /// Load an assembly into the default context, so the loader and game types it references are
    /// the host's own copies. An assembly with the same name that is already loaded is returned instead.
    /// </summary>
    public static Assembly LoadAssembly(string path)
    {
        string name = AssemblyName.GetAssemblyName(path).Name!;
        return AssemblyLoadContext.Default.Assemblies.FirstOrDefault(assembly => assembly.GetName().Name == name)
            ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(path));
    }

    public static IEnumerable<string> EnumerateFiles(string dir, string pattern, SearchOption option)
        => Directory.Exists(dir) ? Directory.EnumerateFiles(dir, pattern, option) : [];

    public static bool DirectoryExists(string path) => Directory.Exists(path);

    public static string ReadAllText(string path) => File.ReadAllText(path);
}
