using System.Security.Cryptography;

namespace DalvaLixUpdater;

/// <summary>
/// Members of newer .NET that the updater calls and net48 lacks (Polyfill has them only with extra packages,
/// which would stop the updater being one self-contained exe).
/// </summary>
internal static class NetPolyfill
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 2 && (path[0] is '\\' or '/'
                ? path[1] is '\\' or '/' or '?'
                : path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/');
    }

    extension(Environment)
    {
        // The updater's own exe: Polyfill's (the process's main module) is the runtime under Mono.
        public static string ProcessPath => typeof(NetPolyfill).Assembly.Location;
    }

    extension(SHA256)
    {
        public static Task<byte[]> HashDataAsync(Stream source) => Task.Run(() =>
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(source);
        });
    }
}
