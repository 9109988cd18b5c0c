/*
 * Exports each scanned document held in the shared scann object along two paths chosen from
 * Program.cfgScan. ScanExport runs for every new document. It remembers the image and enables the
 * Export button. For the NET format with the network licence and usage on, it also sends the scan
 * over the WebSocket and inserts it into the configured database straight away. ExportScan writes
 * the data file and the JPEG, either at once under AutoExport or when the button is pressed. It
 * reads scann at that moment, so a press exports the document read last.
 */
using System;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using Guna.UI2.WinForms;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DALVALIX;

/// <summary>
/// Exportul fiecărui document citit (apelat din <see cref="ShowScan"/>), după settings.ini și netsettings.ini:
/// SaveScann scrie Folder/FileName.json|txt|csv|xlsx (SINGLE: doar ultima scanare, MULTIPLE: se adaugă fiecare),
/// SaveID salvează imaginea actului în ImageFolder — imediat cu AutoExport, altfel la butonul Export;
/// formatul NET (cu licența de rețea) trimite fiecare scanare în baza de date și clientului WebSocket.
/// </summary>
public partial class MainForm
{
	private Guna2Button exportButton;
	/// <summary>
	/// Null until the first scan, so SaveID writes no image before a document has been read.
	/// </summary>
	private Image lastDocument;

	private void InitializeExport()
	{
		exportButton = new Guna2Button { BorderRadius = 10, Cursor = Cursors.Hand, FillColor = Color.FromArgb(60, 66, 72), ForeColor = Color.White,
			Location = new Point(670, 352), Name = "exportButton", Size = new Size(100, 34), Text = "Export", Enabled = false };
		exportButton.Click += (_, _) => ExportScan();
		Controls.Add(exportButton);
		// Butonul apare doar fără AutoExport; setările se pot schimba între timp.
		exportButton.Visible = !Program.cfgScan.AutoExport;
		Activated += (_, _) => exportButton.Visible = !Program.cfgScan.AutoExport;
	}

	/// <summary>Un document nou citit: NET pleacă imediat, fișierul și imaginea cu AutoExport sau la butonul Export.</summary>
	private void ScanExport(Image document)
	{
		lastDocument = document;
		exportButton.Enabled = true;
		Program.Config c = Program.cfgScan;
		if (c.Format == "NET" && c.NetLic && c.NetworkUsage)
		{
			try
			{
				// The send task is discarded, so failures that complete asynchronously do not
				// reach this catch; only InsertScan errors and a synchronous throw from
				// SendMessage land there.
				if (Program.nS.wsStatus) _ = Program.SendMessage(scann);
				if (Program.nS.StatusDB) InsertScan(Program.nS);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Eroare la exportul în baza de date: " + ex.Message, "Eroare export", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		// Under AutoExport the NET path is followed by the file and image export; ExportScan
		// itself skips the data file for NET.
		if (c.AutoExport) ExportScan();
	}

	/// <summary>Scrie documentul citit în fișierul de export și imaginea lui în ImageFolder (butonul Export).</summary>
	public void ExportScan()
	{
		Program.Config c = Program.cfgScan;
		try
		{
			if (c.SaveScann && c.Format != "NET")
			{
				// For example, Folder C:\Scan, FileName ids and Format CSV give C:\Scan\ids.csv;
				// MULTIPLE appends to it and SINGLE overwrites it.
				WriteScanFile(Path.Combine(c.Folder, c.FileName + "." + c.Format.ToLowerInvariant()), c.Format, c.Method == "MULTIPLE");
			}
			if (c.SaveID && lastDocument != null)
			{
				// Splitting on invalid file-name characters and concatenating the parts drops
				// them, e.g. POP, ION, RX and 123456 give POP_ION_RX123456, and a '/' inside a
				// name disappears.
				string name = string.Concat($"{scann.Numele}_{scann.Prenumele}_{scann.ID_Seria}{scann.ID_Nr}".Split(Path.GetInvalidFileNameChars()));
				lastDocument.Save(Path.Combine(c.ImageFolder, name + ".jpg"), ImageFormat.Jpeg);
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show("Eroare la salvarea datelor scanate: " + ex.Message, "Eroare export", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	private static void WriteScanFile(string file, string format, bool multiple)
	{
		// One (property name, text) pair for every public property of ID, read by reflection from
		// scann; DateTime values become dd.MM.yyyy.
		var row = typeof(ID).GetProperties().Select(p => (p.Name, Text: p.GetValue(scann) is DateTime d ? d.ToString("dd.MM.yyyy") : Convert.ToString(p.GetValue(scann)))).ToArray();
		// The file is appended to only in MULTIPLE mode and only when it already exists; otherwise
		// it is created or overwritten.
		bool add = multiple && File.Exists(file);
		switch (format)
		{
			case "JSON":
				JToken old = add ? JToken.Parse(File.ReadAllText(file)) : new JArray();
				JArray list = old as JArray ?? new JArray(old); // un fișier SINGLE (un obiect) devine primul element
				list.Add(JObject.FromObject(scann));
				// In SINGLE mode list holds only the new object, so just that object is written;
				// MULTIPLE writes the whole array.
				File.WriteAllText(file, (multiple ? list : list[0]).ToString(Formatting.Indented));
				break;
			case "TXT":
			case "CSV":
				// Wraps a field in quotes and doubles any inner quotes, e.g. a"b becomes "a""b".
				string Csv(string s) => "\"" + s?.Replace("\"", "\"\"") + "\"";
				// The header row is written only for CSV and only when the file is new; TXT writes
				// one "Name: value" line per property and a blank line after each document.
				string head = format == "CSV" ? string.Join(",", row.Select(r => Csv(r.Name))) + Environment.NewLine : "";
				string line = format == "CSV" ? string.Join(",", row.Select(r => Csv(r.Text))) + Environment.NewLine
					: string.Join(Environment.NewLine, row.Select(r => r.Name + ": " + r.Text)) + Environment.NewLine + Environment.NewLine;
				if (add) File.AppendAllText(file, line);
				else File.WriteAllText(file, head + line);
				break;
			case "XLSX":
				using (XLWorkbook wb = add ? new XLWorkbook(file) : new XLWorkbook())
				{
					IXLWorksheet ws = add ? wb.Worksheet(1) : wb.AddWorksheet("Scanari");
					// A new sheet takes data in row 2; an existing one continues after the last
					// used row, e.g. rows 1–3 used gives row 4. Row 1 is rewritten with the
					// property names each time.
					int r = add ? ws.LastRowUsed().RowNumber() + 1 : 2;
					for (int i = 0; i < row.Length; i++)
					{
						ws.Cell(1, i + 1).SetValue(row[i].Name);
						ws.Cell(r, i + 1).SetValue(row[i].Text ?? "");
					}
					wb.SaveAs(file);
				}
				break;
		}
	}

	/// <summary>Inserează documentul citit în nS.Table: coloanele din nS.Fields primesc valorile numite în nS.Values, ca parametri.</summary>
	private static void InsertScan(Program.netSettings n)
	{
		string[] fields = n.Fields.Split(',').Select(f => f.Trim()).ToArray();
		// Each name in Values is looked up as an ID property on scann, and unknown names or null
		// values become DBNull; Fields and Values pair up by position, so both need the same
		// count.
		object[] values = n.Values.Split(',').Select(v => typeof(ID).GetProperty(v.Trim())?.GetValue(scann) ?? DBNull.Value).ToArray();
		if (n.ServerType == "MongoDB")
		{
			// DBNull is turned back into a BSON null.
			var doc = new BsonDocument(fields.Select((f, i) => new BsonElement(f, BsonValue.Create(values[i] is DBNull ? null : values[i]))));
			new MongoClient($"mongodb://{n.Username}:{n.Password}@{n.Host}:{n.Port}/admin").GetDatabase(n.Database).GetCollection<BsonDocument>(n.Table).InsertOne(doc);
			return;
		}
		bool oracle = n.ServerType == "Oracle XE";
		string mark = oracle ? ":" : "@";
		// For example, fields "nume, cnp" and table scan give INSERT INTO scan (nume, cnp) VALUES
		// (@p0, @p1); Oracle prefixes Database as the schema and uses :p0, :p1.
		string sql = $"INSERT INTO {(oracle ? n.Database + "." : "")}{n.Table} ({string.Join(", ", fields)}) VALUES ({string.Join(", ", values.Select((_, i) => mark + "p" + i))})";
		// Aceleași conexiuni ca în setările de rețea; serverul implicit (port 3306) e MySQL/MariaDB.
		if (oracle)
		{
			// Oracle connects to the FREE service on Host:Port.
			using var oracleConnection = new Oracle.ManagedDataAccess.Client.OracleConnection($"User Id={n.Username};Password={n.Password};Data Source={n.Host}:{n.Port}/FREE;DBA Privilege=SYSDBA");
			oracleConnection.Open();
			using var oracleCommand = new Oracle.ManagedDataAccess.Client.OracleCommand(sql, oracleConnection);
			oracleCommand.Parameters.AddRange(values.Select((v, i) => new Oracle.ManagedDataAccess.Client.OracleParameter("p" + i, v)));
			oracleCommand.ExecuteNonQuery();
			return;
		}
		using DbConnection connection = n.ServerType switch
		{
			"SQLite" => new System.Data.SQLite.SQLiteConnection($"Data Source={n.Host};Version=3;" + (string.IsNullOrEmpty(n.Password) ? "" : $"Password={n.Password};")),
			"SQL Server" => new Microsoft.Data.SqlClient.SqlConnection($"Server={n.Host},{n.Port};Database={n.Database};User Id={n.Username};Password={n.Password};TrustServerCertificate=True;"),
			"PostgreSQL" => new Npgsql.NpgsqlConnection($"Host={n.Host};Port={n.Port};Username={n.Username};Password={n.Password};Database={n.Database}"),
			_ => new MySqlConnector.MySqlConnection($"Server={n.Host};Database={n.Database};Uid={n.Username};Port={n.Port};Pwd={n.Password};"),
		};
		// For SQLite, Host is the database file path, and a password is added only when one is
		// set.
		connection.Open();
		using DbCommand command = connection.CreateCommand();
		command.CommandText = sql;
		for (int i = 0; i < values.Length; i++)
		{
			DbParameter parameter = command.CreateParameter();
			// On this path mark is always "@" because Oracle returned earlier, so names such as
			// @p0 match the placeholders in the SQL.
			parameter.ParameterName = mark + "p" + i;
			parameter.Value = values[i];
			command.Parameters.Add(parameter);
		}
		command.ExecuteNonQuery();
	}
}
