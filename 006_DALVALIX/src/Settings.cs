/*
 * Lets the user edit scanner, export and window settings, and runs a quarterly dose report. The
 * constructor loads settings.ini into the IniData field, and Settings_Load copies Program.cfgScan
 * values into the controls. Event handlers then write each change back into that IniData, and
 * saveSettings_Click writes the file, reloads it and restarts the process when Program.reloadApp
 * is set. The report path runs in a fixed order: ReadVatechINI fills the static Raportare,
 * dspBtn_Click turns the chosen quarter into a date range, and RunDSPCount runs two SQL files
 * against PostgreSQL. RunDSPCount then writes a text summary, fills an Excel workbook through
 * writeXLSXDSPReport and can email the result. These steps share static fields (Raportare,
 * totalDispozitive, pacientiValues, kermaValues, startDate, endDate, trimestruSelectat), so each
 * step depends on the one before it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Guna.UI2.WinForms;
using IniParser;
using IniParser.Model;
using System.Net.Sockets;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Net.Mail;
using ZXing.Datamatrix;
using Torvinix;
using Npgsql;
using System.Data.SqlClient;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using ClosedXML.Excel;
using System.Text.Encodings.Web;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Guna.UI2.WinForms.Suite;

namespace DALVALIX
{
    public partial class Settings : Form
    {
        /// <summary>
        /// Parent window passed to the constructor; it is only forwarded to the networksettings
        /// dialog opened from settingsdialog_Click.
        /// </summary>
        MainForm mainform;

        /// <summary>
        /// In-memory copy of settings.ini. Handlers write into it as controls change, but nothing
        /// reaches disk until saveSettings_Click calls WriteFile, so closing through
        /// anulareSettings drops those edits.
        /// </summary>
        private IniData data;

        /// <summary>
        /// Static quarter bounds set by GetDateRange. writeXLSXDSPReport reads startDate.Year for
        /// the unit sheet. RunDSPCount declares locals with the same names, which hide these fields
        /// inside its try block.
        /// </summary>
        public static DateTime startDate;
        public static DateTime endDate;

        /// <summary>
        /// The file is parsed before InitializeComponent, so data already exists when any
        /// CheckedChanged or SelectedIndexChanged handler writes into it.
        /// </summary>
        public Settings(MainForm parent)
        {
            data = Program.parser.ReadFile("settings.ini");
            components = null;
            InitializeComponent();
            mainform = parent;
        }
        /// <summary>
        /// Closes the form without writing data to disk.
        /// </summary>
        private void guna2CircleButton1_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Unchecked writes "false" to both SaveScann and SaveImage and disables every top-level
        /// control whose Name is not in the exclusion list. Disabling the format panel also
        /// disables the radio buttons inside it. Checked writes "True" and enables everything
        /// except the three named controls that are never disabled. The match uses the designer
        /// Name strings, so renaming a control changes whether it is excluded.
        /// </summary>
        private void SAVEDATA_CheckedChanged(object sender, EventArgs e)
        {
            if (SAVEDATA.Checked == false)
            {
                data["EXPORT"]["SaveScann"] = "false";
                data["OPTIONS"]["SaveImage"] = "false";
                foreach (Control c in Controls)
                {
                    if (c.Name != "SAVEDATA" && c.Name != "saveSettings" && c.Name != "anulareSettings" && c.Name != "vatechExport" && c.Name != "sagaC" && c.Name != "dspir" && c.Name != "trimestru" && c.Name != "dspBtn" && c.Name != "autoExport" && c.Name != "VisibleWindows" && c.Name != "ShowInTray" && c.Name != "ActivateWindow" && c.Name != "QuitShortcut")
                    {
                        c.Enabled = false;
                    }
                }
            }
            if (SAVEDATA.Checked == true)
            {
                data["EXPORT"]["SaveScann"] = "True";
                data["OPTIONS"]["SaveImage"] = "True";
                foreach (Control c in Controls)
                {
                    if (c.Name != "SAVEDATA" && c.Name != "saveSettings" && c.Name != "anulareSettings")
                    {
                        c.Enabled = true;
                    }
                }
            }
        }

        private void anulareSettings_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Writes MULTIPLE or SINGLE. Settings_Load sets Method.Checked = Method != "SINGLE", so
        /// any stored value other than SINGLE shows as checked.
        /// </summary>
        private void Method_CheckedChanged(object sender, EventArgs e)
        {
            if (Method.Checked)
            {
                data["EXPORT"]["Method"] = "MULTIPLE";
            }
            else
            {
                data["EXPORT"]["Method"] = "SINGLE";
            }
        }

        /// <summary>
        /// Checked writes SaveImage=false and SaveID=true and shows the image-folder picker.
        /// Unchecked writes the reverse and hides it. SAVEDATA_CheckedChanged also writes
        /// SaveImage, so whichever handler fires last sets that key.
        /// </summary>
        private void fotoid_CheckedChanged(object sender, EventArgs e)
        {
            if (fotoid.Checked)
            {
                data["OPTIONS"]["SaveImage"] = "false";
                data["OPTIONS"]["SaveID"] = "true";
                ImageFolderdlg.Enabled = true;
                ImagePath.Visible = true;
            }
            else
            {
                data["OPTIONS"]["SaveImage"] = "true";
                data["OPTIONS"]["SaveID"] = "false";
                ImageFolderdlg.Enabled = false;
                ImagePath.Visible = false;
            }
        }

        /// <summary>
        /// Writes lowercase "true"/"false". The value reaches disk only through saveSettings_Click.
        /// </summary>
        private void VisibleWindows_CheckedChanged(object sender, EventArgs e)
        {
            if (VisibleWindows.Checked)
            {
                data["APPLICATION"]["VisibleWindows"] = "true";
            }
            else
            {
                data["APPLICATION"]["VisibleWindows"] = "false";
            }
        }

        private void ShowInTray_CheckedChanged(object sender, EventArgs e)
        {
            if (ShowInTray.Checked)
            {
                data["APPLICATION"]["ShowInTray"] = "true";
            }
            else
            {
                data["APPLICATION"]["ShowInTray"] = "false";
            }
        }



        /// <summary>
        /// The labels match the designer items for trimestru and the case labels in GetDateRange,
        /// so dspBtn_Click can split them back apart. Any quarter outside 1–4 gives "Unknown".
        /// </summary>
        private string GetTrimesterText(int quarter)
        {
            return quarter switch
            {
                1 => "Trim I",
                2 => "Trim II",
                3 => "Trim III",
                4 => "Trim IV",
                _ => "Unknown"
            };
        }
        /// <summary>
        /// Replaces the designer items with the five completed quarters before the current one,
        /// newest first, followed by one extra "ExP-" entry.
        /// </summary>
        private void PopulateCompletedQuarters()
        {
            trimestru.Items.Clear();
            // Maps month to quarter. For May: (5 - 1) / 3 + 1 = 2.
            int currentQuarter = (DateTime.Now.Month - 1) / 3 + 1;
            int year = DateTime.Now.Year;

            // Each pass steps back one quarter before adding it, so the current quarter is never
            // listed. In May 2025 the list is Trim I-2025, Trim IV-2024, Trim III-2024, Trim
            // II-2024, Trim I-2024.
            for (int i = 1; i <= 5; i++)
            {
                currentQuarter--;
                
                // Stepping back from quarter 1 wraps to quarter 4 of the previous year.
                if (currentQuarter == 0)
                {
                    currentQuarter = 4;
                    year--;
                }

                string quarterName = GetTrimesterText(currentQuarter);
                trimestru.Items.Add($"{quarterName}-{year}");
            }
            
            // Selection is set before the extra entry is appended, so the default is the most
            // recent completed quarter.
            if (trimestru.Items.Count > 0)
            {
                
                trimestru.SelectedIndex = 0;
            }
            
            // The postfix decrement adds the year of the last listed quarter (2024 in the May 2025
            // example). dspBtn_Click recognises this entry only by its position as the last item.
            trimestru.Items.Add($"ExP-{year--}");
        }




        /// <summary>
        /// Reloads Program.cfgScan from settings.ini and reads vatech.ini when it exists. It then
        /// pushes each config value into its control. Each assignment to Checked, Text or
        /// SelectedIndex fires that control's handler, which writes back into data and can change
        /// other controls, so the order of these assignments matters.
        /// </summary>
        private void Settings_Load(object sender, EventArgs e)
        {
            Program.ReadIniFile($"settings.ini");
            if (File.Exists("vatech.ini")) ReadVatechINI("vatech.ini");

            PopulateCompletedQuarters();
            #region Import the settings from the settings manager.
            if (Program.cfgScan.RFIDScann == true)
            {
                EnableRF.Checked = true;
            }
            else
            {
                EnableRF.Checked = false;
            }
            if (Program.cfgScan.UVScann == true)
            {
                EnableUV.Checked = true;
            }
            else
            {
                EnableUV.Checked = false;
            }
            // Network-only export toggles appear only when the licence flag and the network usage
            // flag are both true. In the else branch, netexport stays visible but disabled.
            if (Program.cfgScan.NetLic == true && Program.cfgScan.NetworkUsage == true)
            {
                netexport.Visible = true;
                netexport.Enabled = true;
                sagaC.Visible = true;
                datagram.Visible = true;
                vatechExport.Visible = true;
                dspir.Visible = true;

            }
            else
            {
                netexport.Enabled = false;        
                sagaC.Visible = false;
                datagram.Visible = false;
                vatechExport.Visible = false;
                dspir.Visible = false;
            }

            if (Program.cfgScan.DataGram == true)
            {
                datagram.Checked = true;
            }
            else
            {
                datagram.Checked = false;
            }
            if (Program.cfgScan.SagaC == true)
            {
                sagaC.Checked = true;
            }
            else
            {
                sagaC.Checked = false;
            }
            if (Program.cfgScan.Vatech == true)
            {
                vatechExport.Checked = true;
            }
            else
            {
                vatechExport.Checked = false;
            }
            if (Program.cfgScan.DSPIR == true)
            {
                dspir.Checked = true;
            }
            else
            {
                dspir.Checked = false;
            }
            
            if (Program.cfgScan.idocStoma == true)
            {
                idocstoma.Checked = true;
            }
            else
            {
                idocstoma.Checked= false;
            }
                _threadHelperControl = new Control();
            _threadHelperControl.CreateControl();


            // Runs after the export toggles are set. Setting false here fires
            // SAVEDATA_CheckedChanged, which disables most controls.
            SAVEDATA.Checked = Program.cfgScan.SaveScann;

            autoExport.Checked = Program.cfgScan.AutoExport;

            // At most one comparison can be true. If Format matches none of these, no radio is
            // checked and saveSettings_Click leaves the stored Format unchanged.
            jsonctrl.Checked = Program.cfgScan.Format == "JSON";
            txtctrl.Checked = Program.cfgScan.Format == "TXT";
            csvctrl.Checked = Program.cfgScan.Format == "CSV";
            xlsxctrl.Checked = Program.cfgScan.Format == "XLSX";
            netexport.Checked = Program.cfgScan.Format == "NET";

            Method.Checked = Program.cfgScan.Method != "SINGLE";
            // fotoid is assigned again from SaveID a few lines below, so that later value is the
            // one that sticks.
            fotoid.Checked = Program.cfgScan.SaveImage;
            VisibleWindows.Checked = Program.cfgScan.VisibleWindows;
            ShowInTray.Checked = Program.cfgScan.ShowInTray;
            Folder.Text = Program.cfgScan.Folder;
            ImageFolderdlg.Text = Program.cfgScan.ImageFolder;
            // Both combos are DropDownList style, so setting Text selects the matching item and
            // fires SelectedIndexChanged. That sets reloadApp, which is cleared at the end of this
            // method.
            QuitShortcut.Text = data["APPLICATION"]["QuitShortcut"];
            ActivateWindow.Text = data["APPLICATION"]["ActivateWindow"];
            fotoid.Checked = Program.cfgScan.SaveID;
            // Int32.Parse throws if ScanModel is missing or not numeric. The value must also be a
            // valid index into the eight tipScanner items.
            tipScanner.SelectedIndex = Int32.Parse(data["OPTIONS"]["ScanModel"]);

            // Model 0 is the Auto Detect entry. The detected model replaces it in cfgScan only;
            // the combo still shows index 0. A detected model 3 with no port configured is given
            // COM8.
            if (Program.cfgScan.ScanModel == 0)
            {
                Program.cfgScan.ScanModel = Program.DetectedScanner();
                if (Program.cfgScan.ScanModel == 3 && Program.cfgScan.ComPort == "N/A")
                {
                    Program.cfgScan.ComPort = "COM8";
                }
            }
            // These models do not use a serial port, so the port box shows N/A and is locked. The
            // nested blocks decide, per model, which of the UV and RF toggles the user may change.
            if (Program.cfgScan.ScanModel == 1 || Program.cfgScan.ScanModel == 2 ||  Program.cfgScan.ScanModel == 5 || Program.cfgScan.ScanModel == 6 ||  Program.cfgScan.ScanModel == 7)
            {
                if (Program.cfgScan.ScanModel == 1)
                {
                    EnableUV.Enabled = Program.cfgScan.ScanModel == 1;
                    EnableRF.Enabled = Program.cfgScan.ScanModel == 1;
                    Program.cfgScan.UVScann = true;
                }
                if (Program.cfgScan.ScanModel == 6)
                {
                    EnableUV.Enabled = false;
                    Program.cfgScan.UVScann = true;
                    EnableRF.Enabled = true;
                    EnableRF.Checked = true;
                }

                // For this model the UV and RFID toggles follow the capabilities that
                // TorvinixScanner.Info reports. An available feature is both enabled and switched
                // on.
                if (Program.cfgScan.ScanModel == TorvinixScanner.ScanModel)
                {
                    bool detectedUV = TorvinixScanner.Info.SdkUv;
                    bool detectedRFID = TorvinixScanner.Info.SdkRfid;
                    EnableUV.Enabled = detectedUV;
                    EnableRF.Enabled = detectedRFID;
                    if(detectedUV)
                    {
                        Program.cfgScan.UVScann = true;
                        EnableUV.Checked = true;
                    }
                    if (detectedRFID)
                    {
                        Program.cfgScan.RFIDScann = true;
                        EnableRF.Checked = true;
                    }
                }

                if (Program.cfgScan.ScanModel == 2 || Program.cfgScan.ScanModel == 5)
                {
                    EnableUV.Enabled = false;
                    EnableRF.Enabled = false;
                }
                comPort.Text = "N/A";
                comPort.Enabled = false;
            }

            // Serial-port models. Setting comPort.Text fires comPort_TextChanged, which copies the
            // port into data.
            if (Program.cfgScan.ScanModel == 3 || Program.cfgScan.ScanModel == 4)
            {
                comPort.Text = Program.cfgScan.ComPort;
                comPort.Enabled = true;
                EnableUV.Enabled = false;
                EnableRF.Enabled = false;
            }
            Program.reloadApp = false; // valorile puse mai sus la încărcare nu schimbă scanerul
            #endregion
        }
        #region Combobox events.

        /// <summary>
        /// Stores the key name shown in the combo, for example "F3". Setting reloadApp makes
        /// saveSettings_Click restart the program.
        /// </summary>
        private void ActivateWindow_SelectedIndexChanged(object sender, EventArgs e)
        {
            data["APPLICATION"]["ActivateWindow"] = ActivateWindow.Text;
            Program.reloadApp = true;
        }

        private void QuitShortcut_SelectedIndexChanged(object sender, EventArgs e)
        {
            data["APPLICATION"]["QuitShortcut"] = QuitShortcut.Text;
            Program.reloadApp = true;
        }


        private Control _threadHelperControl;

        /// <summary>
        /// Gathers the remaining control values into data, writes settings.ini and rereads it into
        /// Program.cfgScan. Values set earlier by individual handlers are already in data and are
        /// saved too.
        /// </summary>
        private void saveSettings_Click(object sender, EventArgs e)
        {
            // Checks run in this order, so if several radios were checked the last one wins. If
            // none is checked, for example after datagram cleared them all, Format keeps its
            // previous value.
            if (jsonctrl.Checked) data["EXPORT"]["Format"] = "JSON";
            if (txtctrl.Checked) data["EXPORT"]["Format"] = "TXT";
            if (csvctrl.Checked) data["EXPORT"]["Format"] = "CSV";
            if (xlsxctrl.Checked) data["EXPORT"]["Format"] = "XLSX";
            if (netexport.Checked)
            {
                data["EXPORT"]["Format"] = "NET";
                data["APPLICATION"]["Network"] = "True";
            }

            data["EXPORT"]["Folder"] = Folder.Text;
            data["OPTIONS"]["ImageFolder"] = ImageFolderdlg.Text;
            // bool.ToString yields "True"/"False", while several handlers above write lowercase
            // strings.
            data["EXPORT"]["AutoExport"] = autoExport.Checked.ToString();
            data["OPTIONS"]["RFID"] =  EnableRF.Checked.ToString();
            data["OPTIONS"]["UV"] = EnableUV.Checked.ToString();
            data["EXPORT"]["DG"] = datagram.Checked.ToString();
            data["EXPORT"]["SagaC"] = sagaC.Checked.ToString();
            data["EXPORT"]["Vatech"] = vatechExport.Checked.ToString();
            data["EXPORT"]["DSPIR"] = dspir.Checked.ToString();
            data["EXPORT"]["idocStoma"] = idocstoma.Checked.ToString();
            data["EXPORT"]["Renteon"] = renteon.Checked.ToString();
            Program.parser.WriteFile("settings.ini", data, null);
            Program.ReadIniFile($"settings.ini");
            // Starts a new instance of the same executable, then disposes this form and exits with
            // code 0, so the new process reads the saved file from scratch.
            if (Program.reloadApp == true)
            {
                MessageBox.Show("Programul se va reporni pentru activarea noilor setări !", "Repornire aplicație", MessageBoxButtons.OK, MessageBoxIcon.Information);
                var exeName = Application.ExecutablePath;
                System.Diagnostics.Process.Start(exeName);
                Dispose(); // sub Mono mesajul de mai sus rămâne al ferestrei: nedescărcată, finalizatorul lui pică la ieșire
                Environment.Exit(0);
            }
            Close();
        }


        #endregion
        
        private void xlsxctrl_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Stores the selected index as ScanModel and picks a port for it. Index 0: N/A but
        /// editable. Indexes 1–2: N/A and locked. Index 3: COM8. Index 4: COM4. Indexes 5–7 leave
        /// the port box as it was. Changing comPort.Text also fires comPort_TextChanged, which
        /// writes the same key.
        /// </summary>
        private void tipScanner_SelectedIndexChanged(object sender, EventArgs e)
        {
            data["OPTIONS"]["ScanModel"] = tipScanner.SelectedIndex.ToString();
            if (tipScanner.SelectedIndex == 1 || tipScanner.SelectedIndex == 2)
            {
                comPort.Text = "N/A";
                data["OPTIONS"]["ComPort"] = "N/A";
                comPort.Enabled = false;
            }
            if (tipScanner.SelectedIndex == 0)
            {
                comPort.Text = "N/A";
                data["OPTIONS"]["ComPort"] = comPort.Text;
                comPort.Enabled = true;
            }
            if (tipScanner.SelectedIndex == 3)
            {
                comPort.Text = "COM8";
                data["OPTIONS"]["ComPort"] = comPort.Text;
                comPort.Enabled = true;
            }
            if (tipScanner.SelectedIndex == 4)
            {
                comPort.Text = "COM4";
                data["OPTIONS"]["ComPort"] = comPort.Text;
                comPort.Enabled = true;
            }
            Program.reloadApp = true;
        }

        /// <summary>
        /// Runs on every keystroke, writing the raw text without checking it, and each edit flags a
        /// restart.
        /// </summary>
        private void comPort_TextChanged(object sender, EventArgs e)
        {
            data["OPTIONS"]["ComPort"] = comPort.Text;
            Program.reloadApp = true;   
        }

        /// <summary>
        /// Unchecked restores the local folder controls and writes Network=False. Checked has an
        /// effect only with NetLic set. It then locks the data folder and unchecks fotoid, whose
        /// handler disables and hides the image folder. It also shows the button that opens the
        /// network settings dialog.
        /// </summary>
        private void netexport_CheckedChanged(object sender, EventArgs e)
        {


            if (netexport.Checked == false)
            {
                Folder.Enabled = true;
                DataPath.Visible = true;
                ImagePath.Visible = true;
                ImageFolderdlg.Enabled = true;
                settingsdialog.Visible = false;
                data["APPLICATION"]["Network"] = "False";
            }
            if (netexport.Checked == true)
            {
                if (Program.cfgScan.NetLic == true)
                {
                    Folder.Enabled = false;
                    DataPath.Visible = false;
                    fotoid.Checked = false;
                    settingsdialog.Visible = true;
                    data["APPLICATION"]["Network"] = "True";
                }


            }
        }

        /// <summary>
        /// Hides this form while the modal networksettings dialog runs. Its FormClosed handler
        /// shows this form again, and the using declaration disposes the dialog once ShowDialog
        /// returns.
        /// </summary>
        private void settingsdialog_Click(object sender, EventArgs e)
        {
            Hide();
            using networksettings newsettings = new networksettings(this, mainform);
            newsettings.FormClosed += networksettings_FormClosed;
            newsettings.ShowDialog();
        }

        void networksettings_FormClosed(object sender, FormClosedEventArgs e) => Show();
        /// <summary>
        /// Shows a FolderBrowserDialog on its own STA thread and blocks on Join until it closes.
        /// The lambda writes the chosen path into the captured local. If the user cancels,
        /// selectedFolder stays null, which clears the text box.
        /// </summary>
        private void DataPath_Click(object sender, EventArgs e)
        {
            string selectedFolder = null;

            // Start the folder browser dialog in a new thread
            Thread dialogThread = new Thread(() =>
            {
                using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                {
                    fbd.Description = "Select Folder:";
                    fbd.RootFolder = Environment.SpecialFolder.MyComputer;
                    if (fbd.ShowDialog() == DialogResult.OK)
                    {
                        selectedFolder = fbd.SelectedPath;
                    }
                }
            });

            // Shell dialogs need a single-threaded apartment, and a new thread defaults to MTA
            // unless it is set before Start.
            dialogThread.SetApartmentState(ApartmentState.STA);
            dialogThread.Start();
            dialogThread.Join(); // Wait for the dialog to close

            // Update the UI only after the dialog is closed
            Folder.Text = selectedFolder;
        }



        /// <summary>
        /// Same separate-thread STA dialog pattern as DataPath_Click, but the result goes to the
        /// image folder box.
        /// </summary>
        private void ImagePath_Click(object sender, EventArgs e)
        {
            string selectedFolder = null;

            Thread dialogThread = new Thread(() =>
            {
                using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                {
                    fbd.Description = "Select folder:";
                    fbd.RootFolder = Environment.SpecialFolder.MyComputer;
                    if (fbd.ShowDialog() == DialogResult.OK)
                    {
                        selectedFolder = fbd.SelectedPath;
                    }
                }
            });

            dialogThread.SetApartmentState(ApartmentState.STA);
            dialogThread.Start();
            dialogThread.Join();

            // Update the UI on the main thread
            ImageFolderdlg.Text = selectedFolder;
        }


        /// <summary>
        /// Writes straight to Program.cfgScan rather than to data, so the change takes effect at
        /// once and is not undone by closing without saving. The ini key is written in
        /// saveSettings_Click.
        /// </summary>
        private void EnableRF_CheckedChanged(object sender, EventArgs e)
        {
            Program.cfgScan.RFIDScann = EnableRF.Checked == true;
        }

        private void EnableUV_CheckedChanged(object sender, EventArgs e)
        {
            Program.cfgScan.UVScann = EnableUV.Checked == true;
        }

        /// <summary>
        /// Checked clears and locks every format radio and the Method switch; clearing Method fires
        /// its handler, which stores SINGLE. Unchecked unlocks them and selects JSON.
        /// </summary>
        private void datagram_CheckedChanged(object sender, EventArgs e)
        {
            if (datagram.Checked == true)
            {
                jsonctrl.Checked = false;
                txtctrl.Checked = false;
                csvctrl.Checked = false;
                xlsxctrl.Checked  = false;
                netexport.Checked = false;
                netexport.Enabled = false;
                Method.Checked = false;
                Method.Enabled = false;

                jsonctrl.Enabled = false;
                txtctrl.Enabled = false;
                csvctrl.Enabled = false;
                xlsxctrl.Enabled = false;

            }
            if (datagram.Checked == false)
            {
                netexport.Enabled = true;
                jsonctrl.Checked = true;
                Method.Enabled = true;
                
                jsonctrl.Enabled = true;
                txtctrl.Enabled = true;
                csvctrl.Enabled = true;
                xlsxctrl.Enabled = true;
            }
        }

        private void SagaC_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Stores the flag in Program.cfgScan at once and sets SAVEDATA to the opposite value. That
        /// fires SAVEDATA_CheckedChanged, whose exclusion list keeps the report controls usable
        /// while most others are disabled.
        /// </summary>
        private void vatechExport_CheckedChanged(object sender, EventArgs e)
        {
            Program.cfgScan.Vatech = vatechExport.Checked;
            SAVEDATA.Checked = !vatechExport.Checked;
        }

        /// <summary>
        /// The quarter picker and report button appear only when vatech.ini exists in the working
        /// directory, since the report reads its settings from that file.
        /// </summary>
        private void dspir_CheckedChanged(object sender, EventArgs e)
        {
            if (File.Exists("vatech.ini"))
            {   

                trimestru.Visible = dspir.Checked;
                dspBtn.Visible = dspir.Checked;
                
            }
        }

        /// <summary>
        /// Converts the selected entry into a date range and runs the report. For "Trim III-2024",
        /// Split('-') gives ["Trim III", "2024"], and GetDateRange returns "01.07.2024-30.09.2024".
        /// The last entry leaves dateRange empty and trimestruSelectat unchanged.
        /// </summary>
        private void dspBtn_Click(object sender, EventArgs e)
        {

            string? trimestruText = trimestru.SelectedItem?.ToString();
            string dateRange = string.Empty;
            if (trimestru.SelectedIndex == trimestru.Items.Count - 1)
            {
            }
            else
            {
                string[] parts = trimestruText.Split('-');

                if (parts.Length == 2) // "Trim III" , "2025"
                {
                    string trimesterName = parts[0].Trim();  // "Trim I"
                    // trimestruSelectat must be set before RunDSPCount, because the workbook name,
                    // the unit sheet and the email all read it.
                    trimestruSelectat = trimestru.Text;
                    // int.Parse throws if the part after the dash is not a number.
                    int year = int.Parse(parts[1].Trim()); // year 

                    dateRange = GetDateRange(trimesterName, year); // dd.MM.yyyy - dd.MM.yyyy

                }

            }
            RunDSPCount(dateRange, trimestru.Text);

        }

        /// <summary>
        /// Sets the static startDate and endDate and returns them as "dd.MM.yyyy-dd.MM.yyyy"; for
        /// Trim II of 2025 that is "01.04.2025-30.06.2025". The dots are literal in this format, so
        /// the only '-' is the separator that RunDSPCount splits on. An unknown label returns
        /// "Invalid trimester" and leaves both statics untouched.
        /// </summary>
        string GetDateRange(string trimesterText, int year)
        {

            switch (trimesterText)
            {
                case "Trim I":
                    startDate = new DateTime(year, 1, 1);
                    endDate = new DateTime(year, 3, 31);
                    break;
                case "Trim II":
                    startDate = new DateTime(year, 4, 1);
                    endDate = new DateTime(year, 6, 30);
                    break;
                case "Trim III":
                    startDate = new DateTime(year, 7, 1);
                    endDate = new DateTime(year, 9, 30);
                    break;
                case "Trim IV":
                    startDate = new DateTime(year, 10, 1);
                    endDate = new DateTime(year, 12, 31);
                    break;
                default:
                    return "Invalid trimester";
            }


            string start = startDate.ToString("dd.MM.yyyy");
            string end = endDate.ToString("dd.MM.yyyy");

            return $"{start}-{end}";
        }

        /// <summary>
        /// One device, read from a [D1], [D2], … section of vatech.ini.
        /// </summary>
        public class Echipamente
        {
            public string Denumire { get; set; }
            public string Seria { get; set; }
            public string AnFabricatie { get; set; }
            public string AnInstalare { get; set; }
            public string Tip { get; set; }
        }

        // Clasa principală pentru datele unității și ale dispozitivelor
        public class DSP
        {
            // Setări sheet & celule pentru raportul principal
            public string sheetUnitate { get; set; }

            // Date unitate sanitară
            public string Denumirea { get; set; }
            public string CIF { get; set; }
            public string RegCom { get; set; }
            public string Adresa { get; set; }
            public string Judet { get; set; }
            public string Localitate { get; set; }
            public string Mobil { get; set; }
            public string Email { get; set; }
            public string Sector { get; set; }
            public string Doctor { get; set; }
            /// <summary>
            /// Comma-separated cell addresses. writeXLSXDSPReport uses indexes 0–9 in a fixed
            /// order: year, quarter, name, county, locality, address, phone, email, contact person
            /// and director.
            /// </summary>
            public string CellsUnit { get; set; }

            // Detalii servere
            public string Host { get; set; }
            public string Port { get; set; }
            public string UserID { get; set; }
            public string Password { get; set; }
            public string Database { get; set; }
            public string sheetDentare { get; set; }
            /// <summary>
            /// Comma-separated cell addresses on the sheet named by sheetDentare.
            /// writeXLSXDSPReport needs at least 42: positions 0–29 take patient counts and 30–41
            /// take kerma values.
            /// </summary>
            public string CellsDose { get; set; }

            // Detalii pentru locația cu rapoartele
            public string Path { get; set; }
            public string xlsxExpusi { get; set; }
            /// <summary>
            /// File name inside Path of the workbook that writeXLSXDSPReport opens and fills. The
            /// result is saved under Final, so this file is left unchanged.
            /// </summary>
            public string xlsxDoze { get; set; }
            public string sheetDispozitive { get; set; }
            /// <summary>
            /// Comma-separated addresses on the devices sheet. Seven are used: three per-type
            /// counts, the same three again, then the detector count.
            /// </summary>
            public string CellsDispo { get; set; }

            // Date pentru raportare parțială
            public string emailRaportare { get; set; }
            public string ResponsabilRaportare { get; set; }
            public string MobilResponsabil { get; set; }
            public string Director { get; set; }

            // Dispozitive
            public string TotalDispozitive { get; set; }
            public List<Echipamente> Echipamente { get; set; }
        }

        // Instanțierea clasei principale pentru acces global
        public static DSP Raportare = new DSP();
        /// <summary>
        /// A label such as "Trim III-2024". It is used in the output workbook name, the email
        /// subject and body, and, cut at '-', in the unit sheet.
        /// </summary>
        public static string trimestruSelectat = string.Empty;
        /// <summary>
        /// Device counts per type, rebuilt from zero each time ReadVatechINI runs.
        /// </summary>
        public static (int Intraoral, int Panoramic, int CBCT, int Detector) totalDispozitive = (0, 0, 0, 0);
        /// <summary>
        /// One entry per row of the dose query, in query order. writeXLSXDSPReport reads these by
        /// position, so the row order of dose.sql decides which cell each value lands in.
        /// </summary>
        public static List<double> kermaValues = new List<double>();
        /// <summary>
        /// One entry per row of the count query, in query order. Cleared at the start of each
        /// RunDSPCount and read by position in writeXLSXDSPReport.
        /// </summary>
        public static List<object> pacientiValues = new List<object>();

        /// <summary>
        /// Builds the Npgsql connection string from the SERVER fields in Raportare, not from the
        /// file. The query is every line after the first, joined with newlines, so the first line
        /// is always dropped. A file with zero or one line gives an empty query. A read failure
        /// shows a message and returns two empty strings.
        /// </summary>
        private static (string connectionString, string query) ReadSqlQueryFromFile(string filePath)
        {
            try
            {
                // Citim conținutul fișierului și îl convertim într-un string
                string[] fileContent = File.ReadAllLines(filePath);
                string connectionString = $"Host={Raportare.Host};Port={Raportare.Port};User Id={Raportare.UserID};Password={Raportare.Password};Database={Raportare.Database};";

                // Combinăm toate rândurile într-un singur string
                string sqlQuery = fileContent.Length > 1 ? string.Join(Environment.NewLine, fileContent, 1, fileContent.Length - 1) : string.Empty;

                return (connectionString, sqlQuery);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Eroare citire fișier de raportare: {ex.Message}");
                return (string.Empty, string.Empty);
            }
        }


        /// <summary>
        /// Fills the static Raportare from the UNIT, SERVER, DOZE and RAPORTARE sections, then one
        /// Echipamente per D section. Any exception shows one error box. Fields assigned before the
        /// failure keep their new values.
        /// </summary>
        private static void ReadVatechINI(string filename)
        {
            try
            {
                IniData VatechIni = Program.parser.ReadFile(filename);
                // Secțiunea [UNIT]
                Raportare.sheetUnitate = VatechIni["UNIT"]["sheetUnitate"];
                Raportare.Denumirea = VatechIni["UNIT"]["Denumirea"];
                Raportare.CIF = VatechIni["UNIT"]["CIF"];
                Raportare.RegCom = VatechIni["UNIT"]["RegCom"];
                Raportare.Adresa = VatechIni["UNIT"]["Adresa"];
                Raportare.Judet = VatechIni["UNIT"]["Judet"];
                Raportare.Localitate = VatechIni["UNIT"]["Localitate"];
                Raportare.Mobil = VatechIni["UNIT"]["Mobil"];
                Raportare.Email = VatechIni["UNIT"]["Email"];
                Raportare.Sector = VatechIni["UNIT"]["Sector"];
                Raportare.Doctor = VatechIni["UNIT"]["Doctor"];
                Raportare.CellsUnit = VatechIni["UNIT"]["CellsUnit"];

                // Secțiunea [SERVER]
                Raportare.Host = VatechIni["SERVER"]["Host"];
                Raportare.Port = VatechIni["SERVER"]["Port"];
                Raportare.UserID = VatechIni["SERVER"]["UserID"];
                Raportare.Password = VatechIni["SERVER"]["Password"];
                Raportare.Database = VatechIni["SERVER"]["Database"];
                Raportare.sheetDentare = VatechIni["DOZE"]["sheetDentare"];
                Raportare.CellsDose = VatechIni["DOZE"]["CellsDose"];
                // Secțiunea [RAPORTARE]
                Raportare.Path = VatechIni["RAPORTARE"]["Path"];
                Raportare.xlsxExpusi = VatechIni["RAPORTARE"]["xlsxExpusi"];
                Raportare.xlsxDoze = VatechIni["RAPORTARE"]["xlsxDoze"];
                Raportare.sheetDispozitive = VatechIni["RAPORTARE"]["sheetDispozitive"];
                Raportare.CellsDispo = VatechIni["RAPORTARE"]["CellsDispo"];
                Raportare.emailRaportare = VatechIni["RAPORTARE"]["emailRaportare"];
                Raportare.ResponsabilRaportare = VatechIni["RAPORTARE"]["ResponsabilRaportare"];
                Raportare.MobilResponsabil = VatechIni["RAPORTARE"]["MobilResponsabil"];
                Raportare.Director = VatechIni["RAPORTARE"]["Director"];
                Raportare.TotalDispozitive = VatechIni["RAPORTARE"]["TotalDispozitive"];

                // Secțiunile pentru echipamente [D1], [D2], etc.
                Raportare.Echipamente = new List<Echipamente>();
                // Counts restart at zero so that loading the file again on a later Load does not
                // add to earlier totals.
                totalDispozitive = (0, 0, 0, 0);
                // int.Parse throws if TotalDispozitive is missing or not numeric, and the catch
                // below then reports it. A value of zero or less adds no devices.
                int total = int.Parse(VatechIni["RAPORTARE"]["TotalDispozitive"]);

                if (total >= 1)
                {
                    for (int i = 1; i <= total; i++)
                    {
                        Echipamente echipament = new Echipamente
                        {
                            Denumire = VatechIni[$"D{i}"]["Denumire"],
                            Seria = VatechIni[$"D{i}"]["Seria"],
                            AnFabricatie = VatechIni[$"D{i}"]["AnFabricatie"],
                            AnInstalare = VatechIni[$"D{i}"]["AnInstalare"],
                            Tip = VatechIni[$"D{i}"]["Tip"]
                        };
                        // Numărați tipurile de echipamente
                        if (echipament.Tip == "Intraoral")
                            totalDispozitive.Intraoral++;
                        if (echipament.Tip == "Panoramic")
                            totalDispozitive.Panoramic++;
                        if (echipament.Tip == "3D - CBCT")
                            totalDispozitive.CBCT++;
                        if (echipament.Tip == "Detector Digital")
                            totalDispozitive.Detector++;
                        Raportare.Echipamente.Add(echipament);
                    }
                }


            }
            catch (Exception ex)
            {
                MessageBox.Show($"Eroare citire fișier configurare Vatech: {ex.Message}", "Eroare fișier configurare", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Runs count.sql and then dose.sql over one open connection. It writes a readable summary
        /// to Based\Raportare-{quarter}.txt under Raportare.Path, replacing any older file. It then
        /// fills the workbook, and on success offers to email it. Any exception in the try block
        /// shows one general error box.
        /// </summary>
        private static void RunDSPCount(string dateRange, string quarter)
        {
            pacientiValues.Clear();
            kermaValues.Clear();
            string countQueryFile = "count.sql";
            string doseQueryFile = "dose.sql";
            string outputFilePath = $@"{Raportare.Path}\Based\Raportare-{quarter}.txt";

            Console.WriteLine($"Running DSP Report...{dateRange}");

            // Citirea fișierului și a interogării
            (string connectionString, string countQuery) = ReadSqlQueryFromFile(countQueryFile);

            // Creare conexiune PostgreSQL
            using (var connection = new NpgsqlConnection(connectionString))
            {
                try
                {
                    // Extragerea datelor pentru perioadă
                    string[] dateRanges = dateRange.Split('-');
                    // The literal dots in the format make parsing independent of culture. A
                    // dateRange without a '-' has no second element, so this line throws into the
                    // catch.
                    DateTime startDate = DateTime.ParseExact(dateRanges[0], "dd.MM.yyyy", null);
                    DateTime endDate = DateTime.ParseExact(dateRanges[1], "dd.MM.yyyy", null);

                    connection.Open();
                    Console.WriteLine("Connected to PostgreSQL.");

                    using (var writer = new StreamWriter(outputFilePath, false))
                    {
                        using (var countCommand = new NpgsqlCommand(countQuery, connection))
                        {
                            // Both SQL files must refer to parameters named startDate and endDate.
                            countCommand.Parameters.AddWithValue("startDate", startDate);
                            countCommand.Parameters.AddWithValue("endDate", endDate);

                            // The count reader is disposed before the dose command runs. That
                            // order is needed because one connection cannot have two open readers.
                            using (var reader = countCommand.ExecuteReader())
                            {
                                var results = new List<Dictionary<string, object>>();

                                while (reader.Read())
                                {
                                    var result = new Dictionary<string, object>
                                    {
                                        { "expunere", reader["Modalitate"] },
                                        { "pat_gender", reader["SEX"] },
                                        { "age_group", reader["Grupa"] },
                                        { "pacienti", reader["Pacienti"] },
                                    };
                                    results.Add(result);
                                    // Row order from count.sql becomes the index order that
                                    // writeXLSXDSPReport maps to cells 0–29.
                                    pacientiValues.Add(reader["Pacienti"]);

                                }

                                writer.WriteLine("=== PERIOADA DE RAPORTARE ===");
                                writer.WriteLine();
                                writer.WriteLine(quarter);
                                writer.WriteLine($"De la: {startDate:dd.MM.yyyy} - Pana la: {endDate:dd.MM.yyyy}");
                                writer.WriteLine();
                                writer.WriteLine("=== NUMAR EXPUNERI ===");
                                writer.WriteLine();

                                foreach (var result in results)
                                {
                                    string row = string.Format("Modalitate: {0}, SEX: {1}, Grupa: {2}, Pacienti: {3}",
                                                                result["expunere"], result["pat_gender"], result["age_group"], result["pacienti"]);

                                    writer.WriteLine(row);
                                }

                            }
                        }
                        writer.WriteLine();
                        writer.WriteLine("=== DOZE RADIATII ===");
                        writer.WriteLine();

                        (connectionString, string doseQuery) = ReadSqlQueryFromFile(doseQueryFile);
                        using (var doseCommand = new NpgsqlCommand(doseQuery, connection))
                        {
                            doseCommand.Parameters.AddWithValue("startDate", startDate);
                            doseCommand.Parameters.AddWithValue("endDate", endDate);

                            using (var reader = doseCommand.ExecuteReader())
                            {
                                var results = new List<Dictionary<string, object>>();

                                while (reader.Read())
                                {
                                    var result = new Dictionary<string, object>
            {
                { "modality", reader["Modalitate"] },
                { "age_group", reader["Grupa de Varsta"] },
                { "num_exposures", reader["Numar Examinari"] },
                { "kerma", reader["Kerma (mGy pentru IOSensor, Gy × cm² pentru restul)"] }
            };

                                    results.Add(result);

                                    // Convertim Kerma în double și o adaugam în lista globală
                                    double kermaValue = reader["Kerma (mGy pentru IOSensor, Gy × cm² pentru restul)"] != DBNull.Value
                                                        ? Convert.ToDouble(reader["Kerma (mGy pentru IOSensor, Gy × cm² pentru restul)"])
                                                        : 0.0;
                                    kermaValues.Add(kermaValue);
                                }

                                foreach (var result in results)
                                {
                                    string modality = result["modality"]?.ToString() ?? "Necunoscut";
                                    string ageGroup = result["age_group"]?.ToString() ?? "Necunoscut";
                                    double kermaValue = result["kerma"] != DBNull.Value ? Convert.ToDouble(result["kerma"]) : 0.0;

                                    // The unit label follows the column name: mGy for IOSensor
                                    // rows and Gy × cm² for the rest. The value is rounded to 4
                                    // places and any comma is turned into a dot, so 0.123456
                                    // prints as 0.1235 whatever the culture.
                                    string unit = modality == "IOSensor" ? "mGy" : "Gy × cm²";
                                    string row = $"DOZE RADIATII: {modality}, Grupa: {ageGroup}, Doza: {Math.Round(kermaValue, 4).ToString().Replace(",", ".")} {unit}";

                                    writer.WriteLine(row);
                                }
                            }
                        }

                        //Cells Values Add
                        if (writeXLSXDSPReport($"{Raportare.Path}\\{Raportare.xlsxDoze}"))
                        {
                            MessageBox.Show("Raportul a fost generat cu succes!", "Raport generat", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            DialogResult dialogResult = MessageBox.Show("Doriti sa exportati raportul pe email?", "Export email", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                            if (dialogResult == DialogResult.Yes)
                            {
                                if (SendEmailDSPReport(Raportare.emailRaportare))
                                {
                                    MessageBox.Show("Raportul a fost trimis pe email!", "Export email", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                            }

                        }
                        else
                        {
                            MessageBox.Show("Raportul NU a fost generat!", "Raport generat", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Eroare: {ex.Message}", "Eroare generală", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Runs on both success and failure, so the connection is closed even when an
                    // error box was shown.
                    connection.Close();
                    Console.WriteLine("Connection closed.");
                }
            }
        }

        /// <summary>
        /// Sends the Final workbook for trimestruSelectat from Raportare.Email, which is also the
        /// SMTP login. The attachment path is the same one writeXLSXDSPReport saves to, so the file
        /// must already exist. Port 587 with EnableSsl uses STARTTLS. Any failure is logged, shown,
        /// and returned as false.
        /// </summary>
        public static bool SendEmailDSPReport(string toEmail)
        {
            string body = $"Buna ziua.\n\nAtașez fișierul de raportare aferent {trimestruSelectat}. \n\nCu stimă\n\n{Raportare.ResponsabilRaportare} - {Raportare.MobilResponsabil}";  // Corpul emailului
            bool enableSSL = true;  // Activare SSL
            int port = 587;  // Portul SMTP
            string smtpServer = "mail.clinic.example";  // Serverul SMTP
            string password = "YOUR_SMTP_PASSWORD";  // Parola
            string excelFilePath = $"{Raportare.Path}\\Final\\Raport-{trimestruSelectat}.xlsx"; // Calea catre raportul completat al trimestrului (Final)

            try
            {
                // Crearea mesajului de email
                using MailMessage mail = new MailMessage();
                mail.From = new MailAddress(Raportare.Email);
                mail.To.Add(toEmail);
                mail.Subject = $"Raportare trimestriala - {trimestruSelectat} ";
                mail.Body = body;

                // Atașamente (fișierul Excel)
                Attachment attachment = new Attachment(excelFilePath, "application/octet-stream");
                mail.Attachments.Add(attachment);

                // Configurarea server SMTP
                using SmtpClient smtp = new SmtpClient(smtpServer, port)
                {
                    Credentials = new System.Net.NetworkCredential(Raportare.Email, password),
                    EnableSsl = enableSSL
                };

                // Trimitem emailul

                smtp.Send(mail);

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Eroare la trimiterea emailului: " + ex.Message);
                MessageBox.Show($"Eroare la trimiterea emailului: {ex.Message}", "Export email", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        /// <summary>
        /// Opens the template workbook and fills three sheets, then saves a copy under Final. It
        /// needs at least 30 count rows, 12 dose rows and 42 dose addresses. A shortfall, a bad
        /// number or a missing sheet throws, and the catch shows an error and returns false.
        /// </summary>
        public static bool writeXLSXDSPReport(string filename)
        {
            string[] cells = Raportare.CellsDose.Split(',');
            Console.WriteLine($"Celule: {string.Join(", ", cells)}");
            Console.WriteLine($"Numar Celule: {cells.Length}");
            Console.WriteLine($"Numar Pacienti: {pacientiValues.Count}");
            Console.WriteLine($"Numar Kerma: {kermaValues.Count}");

            try
            {
                using var workbook = new XLWorkbook(filename);
                var ws = workbook.Worksheets.FirstOrDefault(ws => ws.Name == Raportare.sheetDentare);
                for (int i = 0; i <= 29; i++)
                {
                    // Counts go to cells 0–29 in row order. Each value is parsed from its text, so
                    // a NULL count makes int.Parse throw.
                    ws.Cell(cells[i]).Value = int.Parse(pacientiValues[i]?.ToString());
                }
                for (int i = 30; i <= 41; i++)
                {
                    // Kerma values 0–7 are always written. From position 38 on, a value is written
                    // only when two matching patient counts are both positive; for i = 38 those
                    // are pacientiValues[20] and [25]. Otherwise the cell gets 0.
                    if ((i >= 38 && (int.Parse(pacientiValues[i - 18]?.ToString()) > 0 && int.Parse(pacientiValues[i - 13]?.ToString()) > 0)) || i < 38)
                    {
                        ws.Cell(cells[i]).Value = kermaValues[i - 30];
                    }
                    else
                    {
                        ws.Cell(cells[i]).Value = 0;
                    }
                }

                // This overwrites the cell 41 value set by the loop. The final rule for that cell
                // is kerma[11] when count 29 or count 24 is positive, otherwise 0.
                if (int.Parse(pacientiValues[29]?.ToString()) > 0 || int.Parse(pacientiValues[24]?.ToString()) > 0)
                {
                    ws.Cell(cells[41]).Value = kermaValues[11];
                }
                else
                {
                    ws.Cell(cells[41]).Value = 0;
                }
                ws = workbook.Worksheets.FirstOrDefault(ws => ws.Name == Raportare.sheetUnitate);
                var cellUnit = Raportare.CellsUnit.Split(',');
                ws.Cell(cellUnit[0]).Value = startDate.Year.ToString();
                // Only the quarter name goes here: "Trim III-2024" becomes "Trim III".
                ws.Cell(cellUnit[1]).Value = trimestruSelectat.Split("-")[0];
                ws.Cell(cellUnit[2]).Value = Raportare.Denumirea;
                ws.Cell(cellUnit[3]).Value = Raportare.Judet;
                ws.Cell(cellUnit[4]).Value = Raportare.Localitate;
                ws.Cell(cellUnit[5]).Value = Raportare.Adresa;
                ws.Cell(cellUnit[6]).Value = Raportare.Mobil;
                ws.Cell(cellUnit[7]).Value = Raportare.Email;
                ws.Cell(cellUnit[8]).Value = Raportare.ResponsabilRaportare + " / " + Raportare.MobilResponsabil;
                ws.Cell(cellUnit[9]).Value = Raportare.Director;

                ws = workbook.Worksheets.FirstOrDefault(ws => ws.Name == Raportare.sheetDispozitive);
                var cellDispo = Raportare.CellsDispo.Split(',');
                ws.Cell(cellDispo[0]).Value = totalDispozitive.Intraoral;
                ws.Cell(cellDispo[1]).Value = totalDispozitive.Panoramic;
                ws.Cell(cellDispo[2]).Value = totalDispozitive.CBCT;
                // Positions 3–5 repeat the intraoral, panoramic and CBCT counts from 0–2, and
                // position 6 takes the detector count.
                ws.Cell(cellDispo[3]).Value = totalDispozitive.Intraoral;
                ws.Cell(cellDispo[4]).Value = totalDispozitive.Panoramic;
                ws.Cell(cellDispo[5]).Value = totalDispozitive.CBCT;
                ws.Cell(cellDispo[6]).Value = totalDispozitive.Detector;

                // Saves under a per-quarter name, so the template named by xlsxDoze is not
                // overwritten and the email can find this file.
                workbook.SaveAs($"{Raportare.Path}\\Final\\Raport-{trimestruSelectat}.xlsx");

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Eroare la scrierea fișierului XLSX: {ex.Message}", "Eroare fișier XLSX", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }


        /// <summary>
        /// Checked turns on auto export, the ID photo and network export. Setting netexport fires
        /// its handler, which with NetLic set clears fotoid again. The server port in Program.nS
        /// changes at once, not through data. Unchecked turns auto export off and selects JSON.
        /// </summary>
        private void idocstoma_CheckedChanged(object sender, EventArgs e)
        {
            if(idocstoma.Checked)
            {
                autoExport.Checked = true;
                fotoid.Checked     = true;
                netexport.Checked  = true;
                if (Program.nS.wsPort != 9000)
                {
                    Program.nS.wsPort = 9000;
                }
            }
            else
            {
                autoExport.Checked = false;
                jsonctrl.Checked = true;
            }

        }

        /// <summary>
        /// Same as idocstoma_CheckedChanged but with fotoid off and port 18081. The port change
        /// applies immediately and does not wait for saving.
        /// </summary>
        private void renteon_CheckedChanged(object sender, EventArgs e)
        {
            if (renteon.Checked)
            {
                autoExport.Checked = true;
                fotoid.Checked     = false;
                netexport.Checked  = true;
                if (Program.nS.wsPort != 18081)
                {
                    Program.nS.wsPort = 18081;
                }
            }
            else
            {
                autoExport.Checked = false;
                jsonctrl.Checked = true;
            }

        }
    }
}
