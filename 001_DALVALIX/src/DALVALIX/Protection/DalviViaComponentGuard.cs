/*
 * Decides whether a component may run by checking which program is running it, and throws
 * InvalidOperationException with a message naming the component when the check fails.
 * EnsureAuthorized passes when the entry assembly matches the host or worker name, when the
 * assembly holding this class has the host name, or when the process executable file has the host
 * name. A passing check, or either Mark method, sets a shared volatile flag. With the flag set,
 * the method returns early only while the assembly names still match; otherwise it runs the full
 * check again.
 */
using System.Reflection;

namespace DALVALIX.Protection;

/// <summary>
/// Blocks components from running standalone.
/// Only DalviVia.exe / DalvaLix.RegulaRFID.Worker.exe (or code loaded from them) are allowed.
/// </summary>
internal static class DalviViaComponentGuard
{
    private static volatile bool _licensedHost;

    /// <summary>
    /// Sets the flag only when the entry or executing assembly name, or the process file name,
    /// matches the host; otherwise it returns without any effect.
    /// </summary>
    public static void MarkLicensedApplicationHost()
    {
        if (!IsEntryAssemblyDalviVia() && !IsRunningInsideDalviViaProcess())
            return;
        _licensedHost = true;
    }

    public static void MarkLicensedWorkerHost()
    {
        // Sets the flag without checking anything.
        _licensedHost = true;
    }

    public static void EnsureAuthorized(string component)
    {
        if (_licensedHost)
        {
            if (IsEntryAssemblyDalviVia() || IsEntryAssemblyWorker())
                return;
        }

        // This check also includes the process file name, so a host with a differently named entry
        // assembly still passes here.
        if (IsEntryAssemblyDalviVia() || IsEntryAssemblyWorker() || IsRunningInsideDalviViaProcess())
        {
            _licensedHost = true;
            return;
        }

        throw new InvalidOperationException(
            $"Componenta '{component}' nu poate fi folosită în afara aplicației DalviVia autorizate.");
    }

    private static bool IsRunningInsideDalviViaProcess()
    {
        var procPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(procPath))
            return false;
        var fileName = Path.GetFileName(procPath);
        return string.Equals(fileName, "DalviVia.exe", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsEntryAssemblyDalviVia()
    {
        var name = Assembly.GetEntryAssembly()?.GetName().Name;
        if (string.Equals(name, "DalviVia", StringComparison.OrdinalIgnoreCase))
            return true;
        // Also passes when the assembly that holds this class is itself named as the host.
        return string.Equals(Assembly.GetExecutingAssembly().GetName().Name, "DalviVia", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsEntryAssemblyWorker()
    {
        var name = Assembly.GetEntryAssembly()?.GetName().Name;
        return string.Equals(name, "DalvaLix.RegulaRFID.Worker", StringComparison.OrdinalIgnoreCase);
    }
}
