using System;
using System.IO;
using System.Reflection;

namespace DALVALIX.Protection;

/// <summary>
/// Restricts execution of DalviVia components to the desktop application
/// (<c>DalviVia.exe</c>) and its worker process
/// (<c>DalvaLix.RegulaRFID.Worker</c>).
/// </summary>
internal static class DalviViaComponentGuard
{
	private static volatile bool _licensedHost;

	/// <summary>
	/// Authorises operation inside DalviVia's own assembly or process.
	/// </summary>
	public static void MarkLicensedApplicationHost()
	{
		if (!IsEntryAssemblyDalviVia() && !IsRunningInsideDalviViaProcess())
		{
			return;
		}

		_licensedHost = true;
	}

	/// <summary>
	/// Authorises the worker for its own dedicated process.
	/// </summary>
	public static void MarkLicensedWorkerHost()
	{
		_licensedHost = true;
	}

	public static void EnsureAuthorized(string component)
	{
		if (_licensedHost && (IsEntryAssemblyDalviVia() || IsEntryAssemblyWorker()))
		{
			return;
		}

		// Inside the application's own assemblies or process the host counts
		// as authorised.
		if (IsEntryAssemblyDalviVia() || IsEntryAssemblyWorker() || IsRunningInsideDalviViaProcess())
		{
			_licensedHost = true;
			return;
		}

		throw new InvalidOperationException(
			"Componenta '" + component + "' nu poate fi folosită în afara aplicației DalviVia autorizate.");
	}

	private static bool IsRunningInsideDalviViaProcess()
	{
		string? path = Environment.ProcessPath;
		if (string.IsNullOrWhiteSpace(path))
		{
			return false;
		}

		return string.Equals(Path.GetFileName(path), "DalviVia.exe", StringComparison.OrdinalIgnoreCase);
	}

	private static bool IsEntryAssemblyDalviVia()
		=> string.Equals(Assembly.GetEntryAssembly()?.GetName().Name, "DalviVia", StringComparison.OrdinalIgnoreCase)
		|| string.Equals(Assembly.GetExecutingAssembly().GetName().Name, "DalviVia", StringComparison.OrdinalIgnoreCase);

	private static bool IsEntryAssemblyWorker()
		=> string.Equals(Assembly.GetEntryAssembly()?.GetName().Name, "DalvaLix.RegulaRFID.Worker", StringComparison.OrdinalIgnoreCase);
}
