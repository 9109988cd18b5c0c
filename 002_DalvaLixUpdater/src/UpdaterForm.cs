/*
 * Builds a fixed-size installer dialog whose Load handler looks for an existing installation and
 * whose button runs the update away from the UI thread. The InstalledApp found at load, or null,
 * is kept in a field and passed to Updater.RunAsync. RunAsync reports log lines and a progress
 * value back through Progress objects. On success the dialog offers to start the returned
 * executable and then closes. On any exception it logs the message, keeps the window open and
 * leaves the button disabled.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace DalvaLixUpdater;

/// <summary>
/// Installer window: shows the package version and the installation found (Updater.Detect),
/// runs Updater.RunAsync with progress and log lines, then offers to start the installed program.
/// </summary>
internal sealed class UpdaterForm : Form
{
    private readonly Label title = new() { Location = new Point(24, 18), AutoSize = true, Font = new Font("Segoe UI", 16F, FontStyle.Bold) };
    private readonly Label status = new() { Location = new Point(24, 58), Size = new Size(472, 40) };
    private readonly RoundPanel logPanel = new() { Location = new Point(24, 104), Size = new Size(472, 190) };
    private readonly TextBox log = new() { Location = new Point(10, 10), Size = new Size(452, 170), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
    private readonly SlimProgress progress = new() { Location = new Point(24, 308), Size = new Size(472, 8) };
    private readonly Button install = new() { Location = new Point(376, 330), Size = new Size(120, 34), Text = "Instalează", FlatStyle = FlatStyle.Flat };
    /// <summary>
    /// Null when no previous installation was found, and the status text then announces a fresh
    /// install; RunAsync receives it as it is.
    /// </summary>
    private InstalledApp? app;

    public UpdaterForm()
    {
        Text = "DalvaLix - instalare";
        ClientSize = new Size(520, 382);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(24, 28, 42);
        ForeColor = Color.White;
        // The log box sits inside the rounded panel, so it takes the panel's fill colour to blend
        // in.
        log.BackColor = logPanel.FillColor;
        log.ForeColor = Color.Gainsboro;
        install.BackColor = Color.FromArgb(0, 150, 220);
        logPanel.Controls.Add(log);
        Controls.AddRange(new Control[] { title, status, logPanel, progress, install });
        install.Click += async (_, _) => await InstallAsync();
        Load += (_, _) => DetectInstalled();
    }

    private void DetectInstalled()
    {
        try
        {
            title.Text = "DalvaLix " + ReleasePackage.DisplayWithV;
            app = Updater.Detect();
            status.Text = app is null
                ? "Nu a fost găsită o instalare anterioară. Se va face o instalare nouă."
                : $"Instalare găsită: {app.DisplayName} {app.Version} în {app.InstallPath}. Va fi actualizată la {ReleasePackage.DisplayWithV}.";
        }
        catch (Exception ex)
        {
            // The title is still empty only if reading the package version threw, so a bare
            // product name is shown; disabling the button prevents an install from an unknown
            // state.
            if (title.Text.Length == 0) title.Text = "DalvaLix";
            status.Text = ex.Message;
            install.Enabled = false;
        }
    }

    private async Task InstallAsync()
    {
        install.Enabled = false;
        // Progress<T> captures the UI context here, on the UI thread, so callbacks raised from the
        // background task run on the UI thread and may touch the log box and the bar.
        var lines = new Progress<string>(line => log.AppendText(line + Environment.NewLine));
        var bar = new Progress<int>(value => progress.Value = value);
        try
        {
            // Task.Run moves the whole update off the UI thread, including any synchronous start
            // of RunAsync; the await resumes on the UI thread for the message box.
            string exe = await Task.Run(() => Updater.RunAsync(app, new UpdaterSettings(), lines, bar));
            status.Text = $"DalvaLix {ReleasePackage.DisplayWithV} a fost instalat.";
            // The installed program is started with its own folder as working directory.
            if (MessageBox.Show(this, $"DalvaLix {ReleasePackage.DisplayWithV} a fost instalat. Porniți aplicația acum?", "DalvaLix", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)! });
            Close();
        }
        catch (Exception ex)
        {
            // The error goes to the log as well as to a message box, so it stays visible after the
            // box is closed.
            log.AppendText("Eroare: " + ex.Message + Environment.NewLine);
            status.Text = "Instalarea a fost oprită.";
            MessageBox.Show(this, ex.Message, "Instalare oprită", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
