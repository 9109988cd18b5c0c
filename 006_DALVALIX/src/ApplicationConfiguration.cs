namespace DALVALIX;

/// <summary>
/// Minimal entry configuration for the Windows Forms desktop application.
/// </summary>
internal static class ApplicationConfiguration
{
	/// <summary>
	/// Enables the platform behaviour expected by a Windows Forms desktop app.
	/// </summary>
	public static void Initialize()
	{
		System.Windows.Forms.Application.EnableVisualStyles();
		System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
		System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
	}
}
