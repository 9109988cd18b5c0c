/*
 * Lets the user set up a direct database link and a WebSocket port, and saves both to
 * netsettings.ini through Program. On load the form makes sure the file exists and checks
 * Program.cfgScan.NetLic. It then copies Program.nS into the controls and seeds the database and
 * table lists with only the saved values. Opening the database or table drop-down queries the live
 * server picked in ServerType, with a connection string rebuilt each time from host, hostPort,
 * username, passConnection and dbs. Errors from that listing end in a message box. Saving writes
 * the SERVER, DATA and WS sections and reloads Program's settings.
 */
using System.Data;
using System.Text;
using Newtonsoft.Json;
using IniParser.Model;
using System.Net.Http;
using System.Net.Http.Headers;
using MongoDB.Bson.Serialization.Conventions;
using System.Resources;
using MongoDB.Driver;

namespace DALVALIX
{
	/// <summary>
	/// Borderless WinForms dialog, built with the Settings dialog and the main window it reports
	/// status to.
	/// </summary>
	public class networksettings : Form
	{
		private Settings parrent;
		/// <summary>
		/// Main window whose DBStatus and wSStatus labels are recolored by the two toggles.
		/// </summary>
		private MainForm mainForm;

		/// <summary>
		/// InitializeComponent sets both toggles to checked before it wires their handlers, so
		/// those handlers, which use mainForm, do not run before mainForm is assigned here.
		/// </summary>
		public networksettings(Settings setDlg, MainForm mnF)
		{
			InitializeComponent();
			parrent = setDlg;
			mainForm = mnF;
		}

		#region Sql QUERRY-----------------------------------------

		/// <summary>
		/// Closes without writing anything, so edits made in the form are dropped.
		/// </summary>
		private void cancelNet_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// The window closes even when the write fails, because SaveNetworkIni reports a failure
		/// only through its own message box.
		/// </summary>
		private void saveNet_Click(object sender, EventArgs e)
		{
			// SaveSettings   (save new data)

			SaveNetworkIni();
			this.Close();
		}

		/// <summary>
		/// Control keys such as Backspace still pass, so the user can edit the port while any other
		/// non-digit key is swallowed.
		/// </summary>
		private void wsPort_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Doar numere in textbox
			if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
			{
				e.Handled = true;
			}
		}

		private void whPort_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Doar numere in textbox

			if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Picks the lister by substring of the item text, so "MySQL" matches "MySQL (MySql,
		/// MariaDb)". SQLite has no branch because a SQLite file has no database list, and
		/// ServerType_SelectedIndexChanged disables dbs for it.
		/// </summary>
		private void dbs_DropDown(object sender, EventArgs e) // Listez bazele de date de pe server
		{
			try
			{
				if (ServerType.Text.Contains("MySQL") == true)
				{
					ListMYSQLDB();
				}
				if (ServerType.Text.Contains("SQL Server") == true)
				{
					ListSQLSERVERDB();
				}
				if (ServerType.Text.Contains("PostgreSQL") == true)
				{
					ListPSQLDB();
				}
				if (ServerType.Text.Contains("Oracle XE") == true)
				{
					ListORACLEDB();
				}
				if (ServerType.Text.Contains("MongoDB") == true)
				{
					ListMongoDBDB();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Each check is independent, but no two item texts share these substrings, so one lister
		/// runs per server type. "Oracle" matches "Oracle XE".
		/// </summary>
		private void tbs_DropDown(object sender, EventArgs e) // Listez tabelele din baza de date
		{
			try
			{
				if (ServerType.Text.Contains("SQLite") == true)
				{
					ListSQLITETables();
				}
				if (ServerType.Text.Contains("MySQL") == true)
				{
					ListMYSQLTables();
				}
				if (ServerType.Text.Contains("SQL Server") == true)
				{
					ListSQLSERVERTables();
				}
				if (ServerType.Text.Contains("PostgreSQL") == true)
				{
					ListPSQLTables();
				}
				if (ServerType.Text.Contains("Oracle") == true)
				{
					ListORACLETables();
				}
				if (ServerType.Text.Contains("MongoDB") == true)
				{
					ListMongoDBTables();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// With host "localhost", port "3306" and database "shop", the string reads "Server =
		/// localhost;Database=shop; Uid = root; Port = 3306;Pwd = …;". The first column of SHOW
		/// TABLES is the table name. The list is cleared only after the query runs, so a failed
		/// connection leaves the old items in place.
		/// </summary>
		private void ListMYSQLTables()
		{
			string connectionString = "Server = " + host.Text + ";Database=" + dbs.Text +
										"; Uid = " + username.Text + "; Port = " + hostPort.Text + ";Pwd = " + passConnection.Text + ";";

			try
			{
				using (MySqlConnector.MySqlConnection connection = new MySqlConnector.MySqlConnection(connectionString))
				{
					connection.Open();

					// Query to list the tables in the current database
					string query = "SHOW TABLES";

					using (MySqlConnector.MySqlCommand command = new MySqlConnector.MySqlCommand(query, connection))
					{
						using (MySqlConnector.MySqlDataReader reader = command.ExecuteReader())
						{
							// Clear any existing items in the tables ComboBox
							tbs.Items.Clear();

							// Iterate over the rows returned by the query
							while (reader.Read())
							{
								// Add each table name to the tables ComboBox
								tbs.Items.Add(reader.GetString(0));
							}
						}
					}
				}
			}
			catch (MySqlConnector.MySqlException ex)
			{
				// Only MySqlException is caught here; any other exception reaches the handler in
				// tbs_DropDown.
				MessageBox.Show(ex.Message, "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// host holds the database file path for SQLite, and the Password key is added only when a
		/// password was typed. The list is cleared before connecting, so a failure leaves it empty.
		/// </summary>
		private void ListSQLITETables()
		{
			string connectionString = null;
			if (passConnection.Text != "")
			{
				connectionString = "Data Source=" + host.Text + ";Version=3;" + "Password=" + passConnection.Text + ";";
			}
			else
			{
				connectionString = "Data Source=" + host.Text + ";Version=3;";
			}

			tbs.Items.Clear();

			try
			{
				using (System.Data.SQLite.SQLiteConnection connection = new System.Data.SQLite.SQLiteConnection(connectionString))
				{
					connection.Open();

					// Query to list the tables in the current database
					string query = "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name;";

					using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(query, connection))
					{
						using (System.Data.SQLite.SQLiteDataReader reader = command.ExecuteReader())
						{
							// Iterate over the rows returned by the query
							while (reader.Read())
							{
								// Add each table name to the tables ComboBox
								tbs.Items.Add(reader["name"].ToString());
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// "host,port" is the SQL Server form for an explicit port. Only base tables in the
		/// database picked in dbs are listed, without schema prefixes, and views are left out.
		/// </summary>
		private void ListSQLSERVERTables()
		{
			tbs.Items.Clear();
			string connectionString = $"Server={host.Text},{hostPort.Text};Database={dbs.Text};User Id={username.Text};Password={passConnection.Text};TrustServerCertificate=True;";
			try
			{
				// Create and open a connection to the database
				using (Microsoft.Data.SqlClient.SqlConnection connection = new Microsoft.Data.SqlClient.SqlConnection(connectionString))
				{
					connection.Open();

					// Query to list table names
					string query = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'";

					using (Microsoft.Data.SqlClient.SqlCommand command = new Microsoft.Data.SqlClient.SqlCommand(query, connection))
					{
						using (Microsoft.Data.SqlClient.SqlDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								string tableName = reader.GetString(0);

								tbs.Items.Add(tableName);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("An error occurred: " + ex.Message);
			}
		}

		/// <summary>
		/// Fills tbs with PostgreSQL schema names, not tables. The table itself is then picked in
		/// tablesSchema, and SaveNetworkIni joins the two as "schema.table".
		/// </summary>
		private void ListPSQLTables()
		{
			tbs.Items.Clear();

			string connectionString = $"Host={host.Text};Port={hostPort.Text};Username={username.Text};Password={passConnection.Text};Database={dbs.Text}";

			try
			{
				using (Npgsql.NpgsqlConnection connection = new Npgsql.NpgsqlConnection(connectionString))
				{
					connection.Open();

					using (Npgsql.NpgsqlCommand command = new Npgsql.NpgsqlCommand("SELECT schema_name FROM information_schema.schemata;", connection))
					using (Npgsql.NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default))
					{
						while (reader.Read())
						{
							tbs.Items.Add(reader.GetString(0));
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void ListTableSchema()
		{
			tablesSchema.Items.Clear();

			string connectionString = $"Host={host.Text};Port={hostPort.Text};Username={username.Text};Password={passConnection.Text};Database={dbs.Text}";

			try
			{
				using (Npgsql.NpgsqlConnection connection = new Npgsql.NpgsqlConnection(connectionString))
				{
					connection.Open();

					using (Npgsql.NpgsqlCommand command = new Npgsql.NpgsqlCommand("SELECT table_name FROM information_schema.tables WHERE table_schema = @schemaName;", connection))
					{
						command.Parameters.AddWithValue("schemaName", tbs.Text);

						using (Npgsql.NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default))
						{
							while (reader.Read())
							{
								tablesSchema.Items.Add(reader.GetString(0));
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Connects to the fixed service FREE with SYSDBA privilege. dbs holds a user name from
		/// ListORACLEDB and is uppercased to match OWNER, because Oracle stores unquoted names in
		/// capitals.
		/// </summary>
		private void ListORACLETables()
		{
			tbs.Items.Clear();
			string cdb = "FREE";

			string connectionString = $"User Id={username.Text};Password={passConnection.Text};Data Source={host.Text}:{hostPort.Text}/{cdb};DBA Privilege=SYSDBA";
			string query = "SELECT TABLE_NAME FROM ALL_TABLES WHERE OWNER = :owner ORDER BY TABLE_NAME";

			// The connection is created outside the try, so an error from its constructor is shown
			// by tbs_DropDown's handler instead.
			using (Oracle.ManagedDataAccess.Client.OracleConnection connection = new Oracle.ManagedDataAccess.Client.OracleConnection(connectionString))
			{

				try
				{
					connection.Open();

					using (Oracle.ManagedDataAccess.Client.OracleCommand command = new Oracle.ManagedDataAccess.Client.OracleCommand(query, connection))
					{
						command.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter("owner", dbs.Text.ToUpper()));

						using (Oracle.ManagedDataAccess.Client.OracleDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								tbs.Items.Add(reader["TABLE_NAME"].ToString());
							}
						}
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show("Error: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Authenticates against the admin database, lists the collections of the database picked
		/// in dbs, and selects the first one when any exist.
		/// </summary>
		private void ListMongoDBTables()
		{
			tbs.Items.Clear();

			var connectionString = $"mongodb://{username.Text}:{passConnection.Text}@{host.Text}:{hostPort.Text}/admin";

			try
			{
				// Connect to MongoDB
				var mongoClient = new MongoClient(connectionString);
				IMongoDatabase database = mongoClient.GetDatabase(dbs.Text);

				// List the collection names in the selected database
				var collections = database.ListCollectionNames().ToList();
				foreach (var collectionName in collections)
				{
					tbs.Items.Add(collectionName);
				}

				if (collections.Count > 0) tbs.SelectedIndex = 0;
			}
			catch (Exception ex)
			{
				MessageBox.Show($"Error: {ex.Message}");
			}
		}

		/// <summary>
		/// No Database key here, since SHOW DATABASES needs only a server login.
		/// </summary>
		private void ListMYSQLDB()
		{
			dbs.Items.Clear();
			string connectionString = "Server = " + host.Text + ";Uid = " + username.Text + "; Port = " + hostPort.Text + ";Pwd = " + passConnection.Text + ";";

			string query = "SHOW DATABASES";

			try
			{
				using (MySqlConnector.MySqlConnection connection = new MySqlConnector.MySqlConnection(connectionString))
				{
					connection.Open();

					using (MySqlConnector.MySqlCommand command = new MySqlConnector.MySqlCommand(query, connection))
					{
						using (MySqlConnector.MySqlDataReader reader = command.ExecuteReader())
						{
							// Clear any existing items in the databases ComboBox
							dbs.Items.Clear();

							// Iterate over the rows returned by the query
							while (reader.Read())
							{
								// Add each database name to the databases ComboBox
								dbs.Items.Add(reader.GetString(0));
							}
						}
					}
				}
			}
			catch (MySqlConnector.MySqlException ex)
			{
				MessageBox.Show(ex.Message, "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// No Database key is given. Every row of pg_database is listed, template databases
		/// included.
		/// </summary>
		private void ListPSQLDB()
		{
			dbs.Items.Clear();

			string connectionString = $"Host={host.Text};Port = {hostPort.Text};Username={username.Text};Password={passConnection.Text};";

			try
			{
				using (Npgsql.NpgsqlConnection connection = new Npgsql.NpgsqlConnection(connectionString))
				{
					connection.Open();

					// Query to list the databases
					string query = "SELECT datname FROM pg_database;";

					using (Npgsql.NpgsqlCommand command = new Npgsql.NpgsqlCommand(query, connection))
					{
						using (Npgsql.NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default))
						{
							// Clear any existing items in the databases ComboBox
							dbs.Items.Clear();

							// Iterate over the rows returned by the query
							while (reader.Read())
							{
								// Add each database name to the databases ComboBox
								dbs.Items.Add(reader.GetString(0));
							}
						}
					}
				}
			}
			catch (Npgsql.NpgsqlException ex)
			{
				MessageBox.Show(ex.Message, "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Connects to master so that sys.databases can be read before a database is chosen. System
		/// databases appear in the list too.
		/// </summary>
		private void ListSQLSERVERDB()
		{
			dbs.Items.Clear();
			string connectionString = $"Server={host.Text},{hostPort.Text};Database=master;User Id={username.Text};Password={passConnection.Text};TrustServerCertificate=True;";
			try
			{
				// Create and open a connection to the database
				using (Microsoft.Data.SqlClient.SqlConnection connection = new Microsoft.Data.SqlClient.SqlConnection(connectionString))
				{
					connection.Open();

					// Query to list database names
					string query = "SELECT name FROM sys.databases";

					using (Microsoft.Data.SqlClient.SqlCommand command = new Microsoft.Data.SqlClient.SqlCommand(query, connection))
					{
						using (Microsoft.Data.SqlClient.SqlDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								string databaseName = reader.GetString(0);

								dbs.Items.Add(databaseName);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("An error occurred: " + ex.Message);
			}
		}

		/// <summary>
		/// Oracle has no separate databases at this level, so the user names from ALL_USERS fill
		/// dbs. ListORACLETables then uses the chosen one as the table owner.
		/// </summary>
		private void ListORACLEDB()
		{
			dbs.Items.Clear();

			string connectionString = $"User Id={username.Text};Password={passConnection.Text};Data Source={host.Text}:{hostPort.Text}/FREE;DBA Privilege=SYSDBA";
			try
			{
				using (Oracle.ManagedDataAccess.Client.OracleConnection connection = new Oracle.ManagedDataAccess.Client.OracleConnection(connectionString))
				{
					connection.Open();

					// Query to list the users (schemas) of the database
					string query = "SELECT USERNAME FROM ALL_USERS ORDER BY USERNAME";

					using (Oracle.ManagedDataAccess.Client.OracleCommand command = new Oracle.ManagedDataAccess.Client.OracleCommand(query, connection))
					{
						using (Oracle.ManagedDataAccess.Client.OracleDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								string userName = reader.GetString(0);

								dbs.Items.Add(userName);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("An error occurred: " + ex.Message);
			}
		}

		/// <summary>
		/// Credentials are checked against admin, as in ListMongoDBTables, and every database name
		/// on the server is added.
		/// </summary>
		private void ListMongoDBDB()
		{
			dbs.Items.Clear();

			var connectionString = $"mongodb://{username.Text}:{passConnection.Text}@{host.Text}:{hostPort.Text}/admin";

			try
			{
				// List the database names on the server
				var mongoClient = new MongoClient(connectionString);
				foreach (var databaseName in mongoClient.ListDatabaseNames().ToList())
				{
					dbs.Items.Add(databaseName);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show($"Error: {ex.Message}");
			}
		}

		#endregion

		/// <summary>
		/// The case numbers follow the order of ServerType.Items: 0 SQLite, 1 MySQL, 2 SQL Server,
		/// 3 PostgreSQL, 4 Oracle XE, 5 MongoDB. Reordering those items requires reordering the
		/// cases. Every case clears host, username and password and fills in that server's default
		/// port.
		/// </summary>
		private void ServerType_SelectedIndexChanged(object sender, EventArgs e)
		{
			dbs.Items.Clear();
			tbs.Items.Clear();
			switch (ServerType.SelectedIndex)
			{
				// SQLite uses a file path instead of a server. The port is fixed at "0" and
				// locked, the file picker is shown, and the password stays enabled for encrypted
				// files.
				case 0:
					hostPort.Text = "0";
					selectSQLiteFile.Enabled = true;
					selectSQLiteFile.Visible = true;
					hostPort.Enabled = false;
					username.Enabled = false;
					tablesSchema.Visible = false;
					username.Text = "";
					passConnection.Text = "";
					dbs.Enabled = false;
					tbs.Enabled = true;
					host.Text = "";
					host.PlaceholderText = "ex: C:\\my.db";
					host.Focus();
					break;
				case 1:
					selectSQLiteFile.Enabled = false;
					selectSQLiteFile.Visible = false;
					tablesSchema.Visible = false;
					username.Enabled = true;
					username.Text = "";
					passConnection.Text = "";
					dbs.Enabled = true;
					tbs.Enabled = true;
					host.Text = "";
					hostPort.Text = "3306";
					host.PlaceholderText = "ex: localhost";
					if (hostPort.Enabled == false) hostPort.Enabled = true;
					break;
				case 2:
					selectSQLiteFile.Enabled = false;
					selectSQLiteFile.Visible = false;
					tablesSchema.Visible = false;
					username.Enabled = true;
					username.Text = "";
					passConnection.Text = "";
					dbs.Enabled = true;
					tbs.Enabled = true;
					host.Text = "";
					hostPort.Text = "1433";
					host.PlaceholderText = "ex: localhost";
					if (hostPort.Enabled == false) hostPort.Enabled = true;
					break;
				// Only PostgreSQL shows tablesSchema, because its table pick is split into schema
				// and table.
				case 3:
					selectSQLiteFile.Enabled = false;
					selectSQLiteFile.Visible = false;
					tablesSchema.Visible = true;
					username.Enabled = true;
					username.Text = "";
					passConnection.Text = "";
					dbs.Enabled = true;
					tbs.Enabled = true;
					host.Text = "";
					hostPort.Text = "5432";
					host.PlaceholderText = "ex: localhost";
					if (hostPort.Enabled == false) hostPort.Enabled = true;
					break;
				case 4:
					selectSQLiteFile.Enabled = false;
					selectSQLiteFile.Visible = false;
					tablesSchema.Visible = false;
					tbs.Enabled = true;
					username.Enabled = true;
					username.Text = "";
					passConnection.Text = "";
					dbs.Enabled = true;
					host.Text = "";
					hostPort.Text = "1521";
					host.PlaceholderText = "ex: localhost";
					if (hostPort.Enabled == false) hostPort.Enabled = true;
					break;
				case 5:
					selectSQLiteFile.Enabled = false;
					dbs.Enabled = true;
					selectSQLiteFile.Visible = false;
					tbs.Enabled = true;
					tablesSchema.Visible = false;
					username.Enabled = true;
					username.Text = "";
					passConnection.Text = "";
					host.Text = "";
					hostPort.Text = "27017";
					host.PlaceholderText = "ex: localhost";
					if (hostPort.Enabled == false) hostPort.Enabled = true;
					break;
			}
		}

		/// <summary>
		/// Same digit-only filter as wsPort.
		/// </summary>
		private void hostPort_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Doar numere in textbox
			if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Switching on enables every database field, including those that the SQLite case
		/// disables, until ServerType changes again. tablesSchema and selectSQLiteFile are left as
		/// they are.
		/// </summary>
		private void dirDB_CheckedChanged(object sender, EventArgs e)
		{
			if (dirDB.Checked) // pentru verificare
			{
				mainForm.DBStatus.ForeColor = System.Drawing.Color.Lime;

				ServerType.Enabled = true;
				host.Enabled = true;
				hostPort.Enabled = true;
				username.Enabled = true;
				passConnection.Enabled = true;
				dbs.Enabled = true;
				tbs.Enabled = true;
				DBFields.Enabled = true;
				DBValues.Enabled = true;
			}

			if (dirDB.Checked == false) // pentru verificare 
			{
				mainForm.DBStatus.ForeColor = System.Drawing.Color.Gray;

				ServerType.Enabled = false;
				host.Enabled = false;
				hostPort.Enabled = false;
				username.Enabled = false;
				passConnection.Enabled = false;
				dbs.Enabled = false;
				tbs.Enabled = false;
				DBFields.Enabled = false;
				DBValues.Enabled = false;
			}
		}

		/// <summary>
		/// wsPort is cleared on every change. networksettings_Load therefore sets websocket.Checked
		/// before wsPort.Text, so the saved port is not wiped.
		/// </summary>
		private void websocket_CheckedChanged(object sender, EventArgs e)
		{
			if (websocket.Checked) // pentru verificare
			{
				mainForm.wSStatus.ForeColor = System.Drawing.Color.Lime;
				wsPort.Text = "";
				wsPort.Enabled = true;
			}

			if (websocket.Checked == false) // pentru verificare
			{
				mainForm.wSStatus.ForeColor = System.Drawing.Color.Gray;
				wsPort.Text = "";
				wsPort.Enabled = false;
			}
		}

		/// <summary>
		/// If the check fails, an error is shown and the process exits with Program.sm.errcode.
		/// ServerType.Text is assigned before host, port, username and password because selecting
		/// an item can run ServerType_SelectedIndexChanged, which blanks those fields.
		/// RefreshDBandTables runs last so the lists show the saved values.
		/// </summary>
		private void networksettings_Load(object sender, EventArgs e)
		{
			if (File.Exists("netsettings.ini") == false) Program.SaveDefaultNetworkIni();

			if (Program.cfgScan.NetLic == true)
			{
				Program.ReadNetworkIni();
				dirDB.Checked = Program.nS.StatusDB;
				ServerType.Text = Program.nS.ServerType;
				host.Text = Program.nS.Host;
				hostPort.Text = Program.nS.Port.ToString();
				username.Text = Program.nS.Username;
				passConnection.Text = Program.nS.Password;
				tbs.Items.Add(Program.nS.Table);
				websocket.Checked = Program.nS.wsStatus;
				wsPort.Text = Program.nS.wsPort.ToString();
				DBFields.Text = Program.nS.Fields;
				DBValues.Text = Program.nS.Values;
				RefreshDBandTables();
			}
			else
			{
				MessageBox.Show("Utilizarea de software piratat este ilegală conform legii nr. 8/1996 actualizată privind protecţia drepturilor de autor.\nIncidentul a fost raportat către dezvoltator.", "Raportare incident", MessageBoxButtons.OK, MessageBoxIcon.Error);
				System.Environment.Exit(Program.sm.errcode);
			}
		}

		/// <summary>
		/// Status values are written with bool.ToString(), giving "True" or "False". For
		/// PostgreSQL, Table becomes tbs + "." + tablesSchema; with schema "public" and table
		/// "orders" it is "public.orders".
		/// </summary>
		private void SaveNetworkIni()
		{
			var parser = new IniParser.FileIniDataParser();
			IniData netData = new IniData();
			netData["SERVER"]["Status"] = dirDB.Checked.ToString();
			netData["SERVER"]["ServerType"] = ServerType.Text;
			netData["SERVER"]["Host"] = host.Text;
			netData["SERVER"]["Port"] = hostPort.Text;
			netData["SERVER"]["Username"] = username.Text;
			netData["SERVER"]["Password"] = passConnection.Text;
			netData["SERVER"]["Database"] = dbs.Text;
			if (ServerType.Text == "PostgreSQL") netData["SERVER"]["Table"] = tbs.Text + "." + tablesSchema.Text;
			else netData["SERVER"]["Table"] = tbs.Text;

			netData["DATA"]["FIELDS"] = DBFields.Text;
			netData["DATA"]["VALUES"] = DBValues.Text;

			netData["WS"]["Status"] = websocket.Checked.ToString();
			netData["WS"]["Port"] = wsPort.Text;

			// A false result from Program.EncodeNetworkFile is treated as success, and Program.nS
			// is reread from the new file. A true result shows the save error.
			if (Program.EncodeNetworkFile(netData.ToString(), "netsettings.ini") == false)
			{
				Program.ReadNetworkIni();
			}
			else
			{
				MessageBox.Show("Eroare salvare date de conectare", "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Puts only the saved database and table into the lists as single selected items, so they
		/// show without querying a server. For PostgreSQL, "public.orders" splits into tbs "public"
		/// and tablesSchema "orders".
		/// </summary>
		private void RefreshDBandTables()
		{
			dbs.Items.Clear();
			dbs.Items.Add(Program.nS.Database);
			dbs.SelectedIndex = 0;
			if (Program.nS.ServerType == "PostgreSQL")
			{
				string[] words = Program.nS.Table.Split('.');
				tbs.Items.Clear();
				tbs.Items.Add(words[0]);
				tbs.SelectedIndex = 0;
				tablesSchema.Items.Clear();
				tablesSchema.Items.Add(words[1]);
				tablesSchema.SelectedIndex = 0;
			}
			else
			{
				tbs.Items.Clear();
				tbs.Items.Add(Program.nS.Table);
				tbs.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// The open-file dialog runs on its own STA thread, and Join blocks the UI thread until it
		/// closes. On cancel, selectedFile stays null and host.Text is set to it.
		/// </summary>
		private void selectSQLiteFile_Click(object sender, EventArgs e)
		{
			string selectedFile = null;

			Thread thread = new Thread(() =>
			{
				OpenFileDialog open_file = new OpenFileDialog();
				open_file.Filter = "Database Files (*.db)|*.db|All Files (*.*)|*.*";
				open_file.Title = "Select a SQLite database File";
				open_file.InitialDirectory = "C:\\";

				if (open_file.ShowDialog() == DialogResult.OK)
				{
					selectedFile = open_file.FileName;
				}
			});

			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			thread.Join();

			host.Text = selectedFile;
		}

		/// <summary>
		/// When the list closes with nothing selected, the first item is selected. The empty catch
		/// absorbs the out-of-range error that this throws when the list has no items.
		/// </summary>
		private void dbs_DropDownClosed(object sender, EventArgs e)
		{
			try
			{
				if (dbs.SelectedIndex == -1) // nimic selectat
				{
					dbs.SelectedIndex = 0; // revin la primul element
				}
			}
			catch { }
		}

		/// <summary>
		/// Same fallback as dbs_DropDownClosed, applied to the table list.
		/// </summary>
		private void tbs_DropDownClosed(object sender, EventArgs e)
		{
			try
			{
				if (tbs.SelectedIndex == -1)
				{
					tbs.SelectedIndex = 0;
				}
			}
			catch { }
		}

		/// <summary>
		/// Queries PostgreSQL each time the list opens, so the result follows the schema shown in
		/// tbs at that moment.
		/// </summary>
		private void tablesSchema_DropDown(object sender, EventArgs e)
		{
			ListTableSchema();
		}

		/// <summary>
		/// Disposing components also disposes the netsettings borderless-form component, which was
		/// created with that container.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout. The item order of ServerType sets the indexes used in
		/// ServerType_SelectedIndexChanged. dbs, tbs and tablesSchema each start with one empty
		/// item, and both toggles start checked.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges1 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges2 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges3 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges4 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges5 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges6 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges7 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges8 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges9 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges10 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges11 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges12 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges13 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges14 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges15 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges16 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges17 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges18 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges19 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges20 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges21 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges22 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges23 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges24 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges25 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges26 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges27 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges28 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges29 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges30 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			Guna.UI2.WinForms.Suite.CustomizableEdges customizableEdges31 = new Guna.UI2.WinForms.Suite.CustomizableEdges();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(networksettings));
			netsettings = new Guna.UI2.WinForms.Guna2BorderlessForm(components);
			cancelNet = new Guna.UI2.WinForms.Guna2Button();
			saveNet = new Guna.UI2.WinForms.Guna2Button();
			dirDB = new Guna.UI2.WinForms.Guna2ToggleSwitch();
			websocket = new Guna.UI2.WinForms.Guna2ToggleSwitch();
			wsPort = new Guna.UI2.WinForms.Guna2TextBox();
			ServerType = new Guna.UI2.WinForms.Guna2ComboBox();
			username = new Guna.UI2.WinForms.Guna2TextBox();
			passConnection = new Guna.UI2.WinForms.Guna2TextBox();
			host = new Guna.UI2.WinForms.Guna2TextBox();
			hostPort = new Guna.UI2.WinForms.Guna2TextBox();
			dbs = new Guna.UI2.WinForms.Guna2ComboBox();
			tbs = new Guna.UI2.WinForms.Guna2ComboBox();
			DBFields = new Guna.UI2.WinForms.Guna2TextBox();
			DBValues = new Guna.UI2.WinForms.Guna2TextBox();
			selectSQLiteFile = new Guna.UI2.WinForms.Guna2CircleButton();
			tablesSchema = new Guna.UI2.WinForms.Guna2ComboBox();
			SuspendLayout();
			// 
			// netsettings
			// 
			netsettings.BorderRadius = 20;
			netsettings.ContainerControl = this;
			netsettings.DockIndicatorColor = System.Drawing.Color.Transparent;
			netsettings.DockIndicatorTransparencyValue = 0.6D;
			netsettings.DragStartTransparencyValue = 0.6D;
			netsettings.TransparentWhileDrag = true;
			// 
			// cancelNet
			// 
			cancelNet.AutoRoundedCorners = true;
			cancelNet.BackColor = System.Drawing.Color.Transparent;
			cancelNet.BorderRadius = 29;
			cancelNet.Cursor = Cursors.Hand;
			cancelNet.CustomizableEdges = customizableEdges1;
			cancelNet.DisabledState.BorderColor = System.Drawing.Color.DarkGray;
			cancelNet.DisabledState.CustomBorderColor = System.Drawing.Color.DarkGray;
			cancelNet.DisabledState.FillColor = System.Drawing.Color.FromArgb(169, 169, 169);
			cancelNet.DisabledState.ForeColor = System.Drawing.Color.FromArgb(141, 141, 141);
			cancelNet.FillColor = System.Drawing.Color.Transparent;
			cancelNet.Font = new System.Drawing.Font("Segoe UI", 9F);
			cancelNet.ForeColor = System.Drawing.Color.Transparent;
			cancelNet.HoverState.Image = Properties.Resources.Anulare_O;
			cancelNet.Image = Properties.Resources.Anulare_N;
			cancelNet.ImageSize = new System.Drawing.Size(146, 60);
			cancelNet.Location = new System.Drawing.Point(303, 468);
			cancelNet.Name = "cancelNet";
			cancelNet.ShadowDecoration.CustomizableEdges = customizableEdges2;
			cancelNet.Size = new System.Drawing.Size(144, 60);
			cancelNet.TabIndex = 16;
			cancelNet.Click += cancelNet_Click;
			// 
			// saveNet
			// 
			saveNet.AutoRoundedCorners = true;
			saveNet.BackColor = System.Drawing.Color.Transparent;
			saveNet.BorderRadius = 29;
			saveNet.Cursor = Cursors.Hand;
			saveNet.CustomizableEdges = customizableEdges3;
			saveNet.DisabledState.BorderColor = System.Drawing.Color.DarkGray;
			saveNet.DisabledState.CustomBorderColor = System.Drawing.Color.DarkGray;
			saveNet.DisabledState.FillColor = System.Drawing.Color.FromArgb(169, 169, 169);
			saveNet.DisabledState.ForeColor = System.Drawing.Color.FromArgb(141, 141, 141);
			saveNet.FillColor = System.Drawing.Color.Transparent;
			saveNet.Font = new System.Drawing.Font("Segoe UI", 9F);
			saveNet.ForeColor = System.Drawing.Color.Transparent;
			saveNet.HoverState.Image = Properties.Resources.salvare_O;
			saveNet.Image = Properties.Resources.salvare_N;
			saveNet.ImageSize = new System.Drawing.Size(146, 60);
			saveNet.Location = new System.Drawing.Point(151, 468);
			saveNet.Name = "saveNet";
			saveNet.ShadowDecoration.CustomizableEdges = customizableEdges4;
			saveNet.Size = new System.Drawing.Size(144, 60);
			saveNet.TabIndex = 15;
			saveNet.Click += saveNet_Click;
			// 
			// dirDB
			// 
			dirDB.BackColor = System.Drawing.Color.Transparent;
			dirDB.Checked = true;
			dirDB.CheckedState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			dirDB.CheckedState.FillColor = System.Drawing.Color.FromArgb(44, 48, 54);
			dirDB.CheckedState.InnerBorderColor = System.Drawing.Color.White;
			dirDB.CheckedState.InnerColor = System.Drawing.Color.FromArgb(242, 122, 84);
			dirDB.Cursor = Cursors.Hand;
			dirDB.CustomizableEdges = customizableEdges5;
			dirDB.Location = new System.Drawing.Point(280, 111);
			dirDB.Name = "dirDB";
			dirDB.ShadowDecoration.CustomizableEdges = customizableEdges6;
			dirDB.ShadowDecoration.Depth = 50;
			dirDB.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
			dirDB.ShadowDecoration.Shadow = new Padding(1);
			dirDB.Size = new System.Drawing.Size(54, 22);
			dirDB.TabIndex = 1;
			dirDB.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(125, 137, 149);
			dirDB.UncheckedState.FillColor = System.Drawing.Color.FromArgb(44, 48, 54);
			dirDB.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
			dirDB.UncheckedState.InnerBorderRadius = 6;
			dirDB.UncheckedState.InnerColor = System.Drawing.Color.Silver;
			dirDB.CheckedChanged += dirDB_CheckedChanged;
			// 
			// websocket
			// 
			websocket.BackColor = System.Drawing.Color.Transparent;
			websocket.Checked = true;
			websocket.CheckedState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			websocket.CheckedState.FillColor = System.Drawing.Color.FromArgb(44, 48, 54);
			websocket.CheckedState.InnerBorderColor = System.Drawing.Color.White;
			websocket.CheckedState.InnerColor = System.Drawing.Color.FromArgb(242, 122, 84);
			websocket.Cursor = Cursors.Hand;
			websocket.CustomizableEdges = customizableEdges7;
			websocket.Location = new System.Drawing.Point(278, 400);
			websocket.Name = "websocket";
			websocket.ShadowDecoration.CustomizableEdges = customizableEdges8;
			websocket.ShadowDecoration.Depth = 50;
			websocket.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
			websocket.ShadowDecoration.Shadow = new Padding(1);
			websocket.Size = new System.Drawing.Size(54, 22);
			websocket.TabIndex = 13;
			websocket.UncheckedState.BorderColor = System.Drawing.Color.FromArgb(125, 137, 149);
			websocket.UncheckedState.FillColor = System.Drawing.Color.FromArgb(44, 48, 54);
			websocket.UncheckedState.InnerBorderColor = System.Drawing.Color.White;
			websocket.UncheckedState.InnerBorderRadius = 6;
			websocket.UncheckedState.InnerColor = System.Drawing.Color.Silver;
			websocket.CheckedChanged += websocket_CheckedChanged;
			// 
			// wsPort
			// 
			wsPort.BackColor = System.Drawing.Color.Transparent;
			wsPort.BorderColor = System.Drawing.Color.Transparent;
			wsPort.BorderRadius = 8;
			wsPort.BorderThickness = 0;
			wsPort.CustomizableEdges = customizableEdges9;
			wsPort.DefaultText = "";
			wsPort.DisabledState.BorderColor = System.Drawing.Color.Transparent;
			wsPort.DisabledState.FillColor = System.Drawing.Color.FromArgb(64, 64, 64);
			wsPort.DisabledState.ForeColor = System.Drawing.Color.Silver;
			wsPort.DisabledState.PlaceholderForeColor = System.Drawing.Color.Silver;
			wsPort.FillColor = System.Drawing.Color.FromArgb(43, 46, 52);
			wsPort.FocusedState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			wsPort.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
			wsPort.ForeColor = System.Drawing.Color.White;
			wsPort.HoverState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			wsPort.Location = new System.Drawing.Point(284, 431);
			wsPort.Name = "wsPort";
			wsPort.PlaceholderForeColor = System.Drawing.Color.DimGray;
			wsPort.PlaceholderText = "ex: 7900";
			wsPort.SelectedText = "";
			wsPort.ShadowDecoration.CustomizableEdges = customizableEdges10;
			wsPort.Size = new System.Drawing.Size(111, 22);
			wsPort.TabIndex = 14;
			wsPort.TextAlign = HorizontalAlignment.Center;
			wsPort.TextOffset = new System.Drawing.Point(10, 0);
			wsPort.KeyPress += wsPort_KeyPress;
			// 
			// ServerType
			// 
			ServerType.AutoRoundedCorners = true;
			ServerType.BackColor = System.Drawing.Color.Transparent;
			ServerType.BorderColor = System.Drawing.Color.Black;
			ServerType.BorderRadius = 11;
			ServerType.CustomizableEdges = customizableEdges11;
			ServerType.DisabledState.BorderColor = System.Drawing.Color.Transparent;
			ServerType.DisabledState.FillColor = System.Drawing.Color.FromArgb(64, 64, 64);
			ServerType.DisabledState.ForeColor = System.Drawing.Color.Silver;
			ServerType.DrawMode = DrawMode.OwnerDrawFixed;
			ServerType.DropDownStyle = ComboBoxStyle.DropDownList;
			ServerType.FillColor = System.Drawing.Color.FromArgb(43, 46, 52);
			ServerType.FocusedColor = System.Drawing.Color.FromArgb(242, 122, 84);
			ServerType.FocusedState.BorderColor = System.Drawing.Color.FromArgb(242, 122, 84);
			ServerType.Font = new System.Drawing.Font("Segoe UI", 10F);
			ServerType.ForeColor = System.Drawing.Color.White;
			ServerType.ItemHeight = 19;
			ServerType.Items.AddRange(new object[] { "SQLite", "MySQL (MySql, MariaDb)", "SQL Server", "PostgreSQL", "Oracle XE", "MongoDB" });
			ServerType.Location = new System.Drawing.Point(248, 138);
			ServerType.Margin = new Padding(0);
			ServerType.Name = "ServerType";
			ServerType.ShadowDecoration.CustomizableEdges = customizableEdges12;
			ServerType.Size = new System.Drawing.Size(207, 25);
			ServerType.StartIndex = 1;
			ServerType.TabIndex = 2;
			ServerType.TextAlign = HorizontalAlignment.Center;
			ServerType.SelectedIndexChanged += ServerType_SelectedIndexChanged;
			// 
			// username
			// 
			username.BackColor = System.Drawing.Color.Transparent;
			username.BorderColor = System.Drawing.Color.Transparent;
			username.BorderRadius = 8;
			username.BorderThickness = 0;
			username.CustomizableEdges = customizableEdges13;
			username.DefaultText = "";
			username.DisabledState.BorderColor = System.Drawing.Color.Transparent;
			username.DisabledState.FillColor = System.Drawing.Color.FromArgb(64, 64, 64);
			username.DisabledState.ForeColor = System.Drawing.Color.Silver;
			username.DisabledState.PlaceholderForeColor = System.Drawing.Color.Silver;
			username.FillColor = System.Drawing.Color.FromArgb(43, 46, 52);
			username.FocusedState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			username.Font = new System.Drawing.Font("Segoe UI", 9F);
			username.ForeColor = System.Drawing.Color.White;
			username.HoverState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			username.Location = new System.Drawing.Point(192, 200);
			username.Name = "username";
			username.PlaceholderForeColor = System.Drawing.Color.DimGray;
			username.PlaceholderText = "ex: root";
			username.SelectedText = "";
			username.ShadowDecoration.CustomizableEdges = customizableEdges14;
			username.Size = new System.Drawing.Size(130, 22);
			username.TabIndex = 5;
			username.TextAlign = HorizontalAlignment.Center;
			username.TextOffset = new System.Drawing.Point(10, 0);
			// 
			// passConnection
			// 
			passConnection.BackColor = System.Drawing.Color.Transparent;
			passConnection.BorderColor = System.Drawing.Color.Transparent;
			passConnection.BorderRadius = 8;
			passConnection.BorderThickness = 0;
			passConnection.CustomizableEdges = customizableEdges15;
			passConnection.DefaultText = "";
			passConnection.DisabledState.BorderColor = System.Drawing.Color.Transparent;
			passConnection.DisabledState.FillColor = System.Drawing.Color.FromArgb(64, 64, 64);
			passConnection.DisabledState.ForeColor = System.Drawing.Color.Silver;
			passConnection.DisabledState.PlaceholderForeColor = System.Drawing.Color.Silver;
			passConnection.FillColor = System.Drawing.Color.FromArgb(43, 46, 52);
			passConnection.FocusedState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			passConnection.Font = new System.Drawing.Font("Segoe UI", 9F);
			passConnection.ForeColor = System.Drawing.Color.White;
			passConnection.HoverState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			passConnection.Location = new System.Drawing.Point(325, 200);
			passConnection.Name = "passConnection";
			passConnection.PasswordChar = '*';
			passConnection.PlaceholderForeColor = System.Drawing.Color.DimGray;
			passConnection.PlaceholderText = "user password";
			passConnection.SelectedText = "";
			passConnection.ShadowDecoration.CustomizableEdges = customizableEdges16;
			passConnection.Size = new System.Drawing.Size(130, 22);
			passConnection.TabIndex = 6;
			passConnection.TextAlign = HorizontalAlignment.Center;
			passConnection.TextOffset = new System.Drawing.Point(10, 0);
			// 
			// host
			// 
			host.BackColor = System.Drawing.Color.Transparent;
			host.BorderColor = System.Drawing.Color.Transparent;
			host.BorderRadius = 8;
			host.BorderThickness = 0;
			host.CustomizableEdges = customizableEdges17;
			host.DefaultText = "";
			host.DisabledState.BorderColor = System.Drawing.Color.Transparent;
			host.DisabledState.FillColor = System.Drawing.Color.FromArgb(64, 64, 64);
			host.DisabledState.ForeColor = System.Drawing.Color.Silver;
			host.DisabledState.PlaceholderForeColor = System.Drawing.Color.Silver;
			host.FillColor = System.Drawing.Color.FromArgb(43, 46, 52);
			host.FocusedState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			host.Font = new System.Drawing.Font("Segoe UI", 9F);
			host.ForeColor = System.Drawing.Color.White;
			host.HoverState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			host.Location = new System.Drawing.Point(192, 172);
			host.Name = "host";
			host.PlaceholderForeColor = System.Drawing.Color.DimGray;
			host.PlaceholderText = "ex: localhost";
			host.SelectedText = "";
			host.ShadowDecoration.CustomizableEdges = customizableEdges18;
			host.Size = new System.Drawing.Size(130, 22);
			host.TabIndex = 3;
			host.TextAlign = HorizontalAlignment.Center;
			host.TextOffset = new System.Drawing.Point(10, 0);
			// 
			// hostPort
			// 
			hostPort.BackColor = System.Drawing.Color.Transparent;
			hostPort.BorderColor = System.Drawing.Color.Transparent;
			hostPort.BorderRadius = 8;
			hostPort.BorderThickness = 0;
			hostPort.CustomizableEdges = customizableEdges19;
			hostPort.DefaultText = "";
			hostPort.DisabledState.BorderColor = System.Drawing.Color.Transparent;
			hostPort.DisabledState.FillColor = System.Drawing.Color.FromArgb(64, 64, 64);
			hostPort.DisabledState.ForeColor = System.Drawing.Color.Silver;
			hostPort.DisabledState.PlaceholderForeColor = System.Drawing.Color.Silver;
			hostPort.FillColor = System.Drawing.Color.FromArgb(43, 46, 52);
			hostPort.FocusedState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			hostPort.Font = new System.Drawing.Font("Segoe UI", 9F);
			hostPort.ForeColor = System.Drawing.Color.White;
			hostPort.HoverState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			hostPort.Location = new System.Drawing.Point(325, 172);
			hostPort.Name = "hostPort";
			hostPort.PlaceholderForeColor = System.Drawing.Color.DimGray;
			hostPort.PlaceholderText = "ex: 1234";
			hostPort.SelectedText = "";
			hostPort.ShadowDecoration.CustomizableEdges = customizableEdges20;
			hostPort.Size = new System.Drawing.Size(130, 22);
			hostPort.TabIndex = 4;
			hostPort.TextAlign = HorizontalAlignment.Center;
			hostPort.TextOffset = new System.Drawing.Point(10, 0);
			hostPort.KeyPress += hostPort_KeyPress;
			// 
			// dbs
			// 
			dbs.AutoRoundedCorners = true;
			dbs.BackColor = System.Drawing.Color.Transparent;
			dbs.BorderColor = System.Drawing.Color.Black;
			dbs.BorderRadius = 11;
			dbs.CustomizableEdges = customizableEdges21;
			dbs.DisabledState.BorderColor = System.Drawing.Color.Transparent;
			dbs.DisabledState.FillColor = System.Drawing.Color.FromArgb(64, 64, 64);
			dbs.DisabledState.ForeColor = System.Drawing.Color.Silver;
			dbs.DrawMode = DrawMode.OwnerDrawFixed;
			dbs.DropDownStyle = ComboBoxStyle.DropDownList;
			dbs.FillColor = System.Drawing.Color.FromArgb(43, 46, 52);
			dbs.FocusedColor = System.Drawing.Color.FromArgb(242, 122, 84);
			dbs.FocusedState.BorderColor = System.Drawing.Color.FromArgb(242, 122, 84);
			dbs.Font = new System.Drawing.Font("Segoe UI", 10F);
			dbs.ForeColor = System.Drawing.Color.White;
			dbs.ItemHeight = 19;
			dbs.Items.AddRange(new object[] { "" });
			dbs.Location = new System.Drawing.Point(192, 230);
			dbs.Margin = new Padding(0);
			dbs.Name = "dbs";
			dbs.ShadowDecoration.CustomizableEdges = customizableEdges22;
			dbs.Size = new System.Drawing.Size(263, 25);
			dbs.TabIndex = 7;
			dbs.TextAlign = HorizontalAlignment.Center;
			dbs.DropDown += dbs_DropDown;
			dbs.DropDownClosed += dbs_DropDownClosed;
			// 
			// tbs
			// 
			tbs.AutoRoundedCorners = true;
			tbs.BackColor = System.Drawing.Color.Transparent;
			tbs.BorderColor = System.Drawing.Color.Black;
			tbs.BorderRadius = 11;
			tbs.CustomizableEdges = customizableEdges23;
			tbs.DisabledState.BorderColor = System.Drawing.Color.Transparent;
			tbs.DisabledState.FillColor = System.Drawing.Color.FromArgb(64, 64, 64);
			tbs.DisabledState.ForeColor = System.Drawing.Color.Silver;
			tbs.DrawMode = DrawMode.OwnerDrawFixed;
			tbs.DropDownStyle = ComboBoxStyle.DropDownList;
			tbs.FillColor = System.Drawing.Color.FromArgb(43, 46, 52);
			tbs.FocusedColor = System.Drawing.Color.FromArgb(242, 122, 84);
			tbs.FocusedState.BorderColor = System.Drawing.Color.FromArgb(242, 122, 84);
			tbs.Font = new System.Drawing.Font("Segoe UI", 10F);
			tbs.ForeColor = System.Drawing.Color.White;
			tbs.ItemHeight = 19;
			tbs.Items.AddRange(new object[] { "" });
			tbs.Location = new System.Drawing.Point(192, 259);
			tbs.Margin = new Padding(0);
			tbs.Name = "tbs";
			tbs.ShadowDecoration.CustomizableEdges = customizableEdges24;
			tbs.Size = new System.Drawing.Size(182, 25);
			tbs.TabIndex = 8;
			tbs.TextAlign = HorizontalAlignment.Center;
			tbs.DropDown += tbs_DropDown;
			tbs.DropDownClosed += tbs_DropDownClosed;
			// 
			// DBFields
			// 
			DBFields.BackColor = System.Drawing.Color.Transparent;
			DBFields.BorderColor = System.Drawing.Color.Transparent;
			DBFields.BorderRadius = 8;
			DBFields.BorderThickness = 0;
			DBFields.CustomizableEdges = customizableEdges25;
			DBFields.DefaultText = "";
			DBFields.DisabledState.BorderColor = System.Drawing.Color.Transparent;
			DBFields.DisabledState.FillColor = System.Drawing.Color.FromArgb(64, 64, 64);
			DBFields.DisabledState.ForeColor = System.Drawing.Color.Silver;
			DBFields.DisabledState.PlaceholderForeColor = System.Drawing.Color.Silver;
			DBFields.FillColor = System.Drawing.Color.FromArgb(43, 46, 52);
			DBFields.FocusedState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			DBFields.Font = new System.Drawing.Font("Segoe UI", 9F);
			DBFields.ForeColor = System.Drawing.Color.Gray;
			DBFields.HoverState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			DBFields.Location = new System.Drawing.Point(95, 292);
			DBFields.MaxLength = 65535;
			DBFields.Name = "DBFields";
			DBFields.PlaceholderText = "";
			DBFields.SelectedText = "";
			DBFields.ShadowDecoration.CustomizableEdges = customizableEdges26;
			DBFields.Size = new System.Drawing.Size(475, 22);
			DBFields.TabIndex = 9;
			DBFields.TextOffset = new System.Drawing.Point(10, 0);
			// 
			// DBValues
			// 
			DBValues.BackColor = System.Drawing.Color.Transparent;
			DBValues.BorderColor = System.Drawing.Color.Transparent;
			DBValues.BorderRadius = 8;
			DBValues.BorderThickness = 0;
			DBValues.CustomizableEdges = customizableEdges27;
			DBValues.DefaultText = "";
			DBValues.DisabledState.BorderColor = System.Drawing.Color.Transparent;
			DBValues.DisabledState.FillColor = System.Drawing.Color.FromArgb(64, 64, 64);
			DBValues.DisabledState.ForeColor = System.Drawing.Color.Silver;
			DBValues.DisabledState.PlaceholderForeColor = System.Drawing.Color.Silver;
			DBValues.FillColor = System.Drawing.Color.FromArgb(43, 46, 52);
			DBValues.FocusedState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			DBValues.Font = new System.Drawing.Font("Segoe UI", 9F);
			DBValues.ForeColor = System.Drawing.Color.Gray;
			DBValues.HoverState.BorderColor = System.Drawing.Color.FromArgb(94, 148, 255);
			DBValues.Location = new System.Drawing.Point(95, 323);
			DBValues.MaxLength = 65535;
			DBValues.Name = "DBValues";
			DBValues.PlaceholderText = "";
			DBValues.SelectedText = "";
			DBValues.ShadowDecoration.CustomizableEdges = customizableEdges28;
			DBValues.Size = new System.Drawing.Size(475, 22);
			DBValues.TabIndex = 10;
			DBValues.TextOffset = new System.Drawing.Point(10, 0);
			// 
			// selectSQLiteFile
			// 
			selectSQLiteFile.BackColor = System.Drawing.Color.Transparent;
			selectSQLiteFile.Cursor = Cursors.Hand;
			selectSQLiteFile.DisabledState.BorderColor = System.Drawing.Color.DarkGray;
			selectSQLiteFile.DisabledState.CustomBorderColor = System.Drawing.Color.DarkGray;
			selectSQLiteFile.DisabledState.FillColor = System.Drawing.Color.FromArgb(169, 169, 169);
			selectSQLiteFile.DisabledState.ForeColor = System.Drawing.Color.FromArgb(141, 141, 141);
			selectSQLiteFile.FillColor = System.Drawing.Color.Transparent;
			selectSQLiteFile.Font = new System.Drawing.Font("Segoe UI", 9F);
			selectSQLiteFile.ForeColor = System.Drawing.Color.Transparent;
			selectSQLiteFile.HoverState.Image = Properties.Resources.settings_O;
			selectSQLiteFile.Image = Properties.Resources.settings_N;
			selectSQLiteFile.ImageSize = new System.Drawing.Size(48, 48);
			selectSQLiteFile.Location = new System.Drawing.Point(458, 160);
			selectSQLiteFile.Name = "selectSQLiteFile";
			selectSQLiteFile.ShadowDecoration.CustomizableEdges = customizableEdges29;
			selectSQLiteFile.ShadowDecoration.Mode = Guna.UI2.WinForms.Enums.ShadowMode.Circle;
			selectSQLiteFile.Size = new System.Drawing.Size(48, 48);
			selectSQLiteFile.TabIndex = 48;
			selectSQLiteFile.Visible = false;
			selectSQLiteFile.Click += selectSQLiteFile_Click;
			// 
			// tablesSchema
			// 
			tablesSchema.AutoRoundedCorners = true;
			tablesSchema.BackColor = System.Drawing.Color.Transparent;
			tablesSchema.BorderColor = System.Drawing.Color.Black;
			tablesSchema.BorderRadius = 11;
			tablesSchema.CustomizableEdges = customizableEdges30;
			tablesSchema.DisabledState.BorderColor = System.Drawing.Color.Transparent;
			tablesSchema.DisabledState.FillColor = System.Drawing.Color.FromArgb(64, 64, 64);
			tablesSchema.DisabledState.ForeColor = System.Drawing.Color.Silver;
			tablesSchema.DrawMode = DrawMode.OwnerDrawFixed;
			tablesSchema.DropDownStyle = ComboBoxStyle.DropDownList;
			tablesSchema.FillColor = System.Drawing.Color.FromArgb(43, 46, 52);
			tablesSchema.FocusedColor = System.Drawing.Color.FromArgb(242, 122, 84);
			tablesSchema.FocusedState.BorderColor = System.Drawing.Color.FromArgb(242, 122, 84);
			tablesSchema.Font = new System.Drawing.Font("Segoe UI", 10F);
			tablesSchema.ForeColor = System.Drawing.Color.White;
			tablesSchema.ItemHeight = 19;
			tablesSchema.Items.AddRange(new object[] { "" });
			tablesSchema.Location = new System.Drawing.Point(388, 259);
			tablesSchema.Margin = new Padding(0);
			tablesSchema.Name = "tablesSchema";
			tablesSchema.ShadowDecoration.CustomizableEdges = customizableEdges31;
			tablesSchema.Size = new System.Drawing.Size(182, 25);
			tablesSchema.TabIndex = 8;
			tablesSchema.TextAlign = HorizontalAlignment.Center;
			tablesSchema.Visible = false;
			tablesSchema.DropDown += tablesSchema_DropDown;
			// 
			// networksettings
			// 
			AccessibleRole = AccessibleRole.Window;
			AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			AutoScaleMode = AutoScaleMode.Dpi;
			BackgroundImage = (System.Drawing.Image)resources.GetObject("$this.BackgroundImage");
			BackgroundImageLayout = ImageLayout.Stretch;
			ClientSize = new System.Drawing.Size(600, 532);
			Controls.Add(selectSQLiteFile);
			Controls.Add(DBValues);
			Controls.Add(DBFields);
			Controls.Add(hostPort);
			Controls.Add(host);
			Controls.Add(passConnection);
			Controls.Add(username);
			Controls.Add(tablesSchema);
			Controls.Add(tbs);
			Controls.Add(dbs);
			Controls.Add(ServerType);
			Controls.Add(wsPort);
			Controls.Add(websocket);
			Controls.Add(dirDB);
			Controls.Add(cancelNet);
			Controls.Add(saveNet);
			DoubleBuffered = true;
			FormBorderStyle = FormBorderStyle.None;
			Name = "networksettings";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Network Settings";
			Load += networksettings_Load;
			ResumeLayout(false);
		}

		/// <summary>
		/// Gives this window rounded 20-pixel corners and makes it transparent while dragged.
		/// </summary>
		private Guna.UI2.WinForms.Guna2BorderlessForm netsettings;
		private Guna.UI2.WinForms.Guna2Button cancelNet;
		private Guna.UI2.WinForms.Guna2Button saveNet;
		private Guna.UI2.WinForms.Guna2ToggleSwitch websocket;
		private Guna.UI2.WinForms.Guna2ToggleSwitch dirDB;
		private Guna.UI2.WinForms.Guna2TextBox wsPort;
		private Guna.UI2.WinForms.Guna2ComboBox ServerType;
		private Guna.UI2.WinForms.Guna2TextBox hostPort;
		private Guna.UI2.WinForms.Guna2TextBox host;
		private Guna.UI2.WinForms.Guna2TextBox passConnection;
		private Guna.UI2.WinForms.Guna2TextBox username;
		/// <summary>
		/// Holds table names, but schema names when PostgreSQL is selected.
		/// </summary>
		private Guna.UI2.WinForms.Guna2ComboBox tbs;
		private Guna.UI2.WinForms.Guna2ComboBox dbs;
		private Guna.UI2.WinForms.Guna2TextBox DBValues;
		private Guna.UI2.WinForms.Guna2TextBox DBFields;
		private Guna.UI2.WinForms.Guna2CircleButton selectSQLiteFile;
		/// <summary>
		/// Holds the PostgreSQL table within the schema picked in tbs; hidden for other server
		/// types.
		/// </summary>
		private Guna.UI2.WinForms.Guna2ComboBox tablesSchema;
		private System.ComponentModel.IContainer components = null;
	}
}
