namespace DalvaLixUpdater;

/// <summary>
/// Entry configuration of the Windows Forms updater (Program.Main calls it first).
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
