/*
 * Launches the application by first making sure its bin folder holds current module files, which
 * are stored compressed in a SQL Server table. It then reflects into a main-form assembly's Start
 * method. The static constructor checks the exe config's probing path, restarting the process if
 * it had to rewrite it, builds an sa connection string, and hooks AssemblyResolve. Start connects
 * and lets CheckNewModules compare each listed module's version with the file on disk and rewrite
 * outdated ones; only then does it load the main assembly. Assemblies that still fail to bind are
 * fetched on demand by the resolve handler, and errors go to message boxes and a daily log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Security;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Text;
using System.Resources;
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace NexusPrint
{
	static class Program
	{
		/// <summary>
		/// Reads one value from an INI file and returns the number of characters copied into the
		/// buffer, which GetDataSource uses to cut the result.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
		private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder returnedString, int size, string filePath);

		/// <summary>
		/// Folder of the executing assembly, set at the start of Start; bin, log and INI paths are
		/// built from it.
		/// </summary>
		private static string appPath;
		/// <summary>
		/// Built once in the static constructor and reused by the resolve handler for each lookup;
		/// GetConnection builds its own unpooled string instead.
		/// </summary>
		private static string saConnectionString;
		/// <summary>
		/// Serializes AssemblyResolve callbacks so two threads never check, extract and load the
		/// same file at the same time.
		/// </summary>
		private static object _lockObject = new object();

		/// <summary>
		/// When true, the ProcessExit handler starts a new copy of the executable as this process
		/// ends.
		/// </summary>
		public static bool restart = false;

		/// <summary>
		/// Runs once, before Main's call into Program.Start executes; any failure here shows the
		/// message and ends the process with exit code 1.
		/// </summary>
		static Program()
		{
			try
			{
				// The runtime reads the .config file only at process start, so after a rewrite a
				// fresh copy of the same executable is started to pick up the new probing path,
				// and this one exits.
				if (!IsConfigFileValid())
				{
					Process process = new Process();
					process.StartInfo.UseShellExecute = false;
					process.StartInfo.FileName = Assembly.GetExecutingAssembly().Location;
					process.Start();

					Environment.Exit(1);
				}

				// The server comes from the INI file, the password from l through
				// ConvertSecStrToString, and the application name from Start.IsSenior, so sessions
				// can be told apart on the server.
				saConnectionString = new SqlConnectionStringBuilder()
				{
					DataSource = GetDataSource(AppDomain.CurrentDomain.BaseDirectory),
					IntegratedSecurity = false,
					PersistSecurityInfo = false,
					InitialCatalog = "master",
					UserID = "sa",
					Password = l.ConvertSecStrToString(),
					ApplicationName = NexusPrint.Start.IsSenior ? "ECRPrint" : "NexusPrint"
				}.ToString();

				// Subscribed only after the connection string is ready, because the handler opens
				// a connection with it.
				AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
			}
			catch (Exception ex)
			{
				Program.ShowMessage(ex.Message, 0, "Eroare incarcare aplicatie");
				Environment.Exit(1);
			}
		}
		/// <summary>
		/// Maps a failed bind to a file under bin and uses the module table to decide whether the
		/// file on disk can be loaded as is or must first be rewritten from the stored compressed
		/// bytes. Returns null when nothing is found or an error occurs, so the runtime raises its
		/// usual load failure.
		/// </summary>
		private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			lock (_lockObject)
			{
				try
				{
					var requestedAssembly = new AssemblyName(args.Name);
					// Matching by simple name only means an already loaded assembly of any version
					// satisfies the request.
					var alreadyLoaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == requestedAssembly.Name);
					if (alreadyLoaded != null)
						return alreadyLoaded;

					string assemblyName = requestedAssembly.Name;
					string assemblyCulture = requestedAssembly.CultureInfo != null ? requestedAssembly.CultureInfo.Name : "";
					byte[] token = requestedAssembly.GetPublicKeyToken();
					// The token is formatted as uppercase hex without separators, for example
					// bytes B7 7A give "B7-7A" and then "B77A", to match the PublicKeyToken
					// column.
					string assemblyPublicKeyToken = token != null ? BitConverter.ToString(token).Replace("-", "") : "";

					string path;
					string binPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");
					// Satellite assemblies such as X.resources with culture "ro" live in a
					// per-culture subfolder, bin\ro\X.resources.dll; everything else is bin\X.dll.
					if (assemblyName.EndsWith(".resources") && !String.IsNullOrWhiteSpace(assemblyCulture))
					{
						path = Path.Combine(binPath, assemblyCulture, assemblyName + ".dll");
					}
					else
					{
						path = Path.Combine(binPath, assemblyName + ".dll");
					}

					string[] commandLineArgs = Environment.GetCommandLineArgs();
					// With /nd or -nd as the first argument the database is skipped and only an
					// existing local file is loaded.
					if (commandLineArgs.Length > 1)
					{
						if (commandLineArgs[1] == "/nd" || commandLineArgs[1] == "-nd") 
						{
							return File.Exists(path) ? Assembly.LoadFrom(path) : null;
						}
					}

					using (var sqlConn = new SqlConnection(saConnectionString))
					{
						sqlConn.Open();

						using (var sqlCmd = sqlConn.CreateCommand())
						{
							sqlCmd.CommandTimeout = 0;
							sqlCmd.CommandType = CommandType.Text;

							string moduleVersion = null;
							int moduleId = 0;
							// A valid assembly on disk is checked against its row; when no row
							// exists, the local file is used unchanged.
							if (IsAssemblyFile(path))
							{
								sqlCmd.CommandText = @"SELECT id, Version FROM nortedor.dbo.module_net WHERE Name = @name AND Culture = @culture AND PublicKeyToken = @token AND bin IS NOT NULL";
								sqlCmd.Parameters.Clear();
								sqlCmd.Parameters.AddWithValue("@name", assemblyName);
								sqlCmd.Parameters.AddWithValue("@culture", assemblyCulture);
								sqlCmd.Parameters.AddWithValue("@token", assemblyPublicKeyToken);
								using (var sqlDr = sqlCmd.ExecuteReader())
								{
									if (sqlDr.Read())
									{
										moduleId = (int)sqlDr["id"];
										moduleVersion = sqlDr["Version"].ToString().Trim();
									}
								}

								if (moduleId == 0)
								{
									return Assembly.LoadFrom(path);
								}

								AssemblyName assemblyNameCurrent = AssemblyName.GetAssemblyName(path);
								AssemblyName assemblyNameNext = (AssemblyName)assemblyNameCurrent.Clone();
								assemblyNameNext.Version = new Version(moduleVersion);

								if (assemblyNameCurrent.FullName == assemblyNameNext.FullName)
								{
									return Assembly.LoadFrom(path);
								}
							}

							sqlCmd.Parameters.Clear();
							// Reuses the id found above when the file existed but was outdated; a
							// missing or non-assembly file is searched by name, culture and token
							// instead.
							if (moduleId != 0)
							{
								sqlCmd.CommandText = @"SELECT bin FROM nortedor.dbo.module_net WHERE id = @id AND bin IS NOT NULL";
								sqlCmd.Parameters.AddWithValue("@id", moduleId);
							}
							else
							{
								sqlCmd.CommandText = @"SELECT bin FROM nortedor.dbo.module_net WHERE Name = @name AND Culture = @culture AND PublicKeyToken = @token AND bin IS NOT NULL";
								sqlCmd.Parameters.AddWithValue("@name", assemblyName);
								sqlCmd.Parameters.AddWithValue("@culture", assemblyCulture);
								sqlCmd.Parameters.AddWithValue("@token", assemblyPublicKeyToken);
							}
							// ExecuteScalar gives the first column of the first row; with no row
							// the result is null and the handler returns null.
							byte[] bytes = sqlCmd.ExecuteScalar() as byte[];

							if (bytes != null)
							{
								// Satellite subfolders such as bin\ro may not exist yet.
								string directoryPathCurrent = Path.GetDirectoryName(path);
								if (!Directory.Exists(directoryPathCurrent))
								{
									Directory.CreateDirectory(directoryPathCurrent);
								}
			
								// Overwrites the file at path with the decompressed bytes before
								// it is loaded.
								Decompress(path, bytes);

								return Assembly.LoadFrom(path);
							}
						}
					}
				}
				catch (Exception ex)
				{
					ShowMessage(ex.Message, 0, "Eroare incarcare modul: " + args.Name);
				}

				return null;
			}
		}
		/// <summary>
		/// Called by Main. It registers the restart hook and creates Local\Log, where ShowMessage
		/// writes. It synchronizes modules when the server is reachable, then calls
		/// ManageEcrPrint.MainForm.Start through reflection.
		/// </summary>
		internal static void Start()
		{
			Application.EnableVisualStyles();
			AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
			// Must be set before the first window is created, which is why it comes before any
			// message box can appear.
			Application.SetCompatibleTextRenderingDefault(false);

			try
			{
				appPath = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;
				
				if (!Directory.Exists(appPath + "\\Local\\Log"))
				{
					Directory.CreateDirectory(appPath + "\\Local\\Log");
				}

				var sqlConn = GetConnection();
				bool resultStart = false;
				// GetConnection returns null when the server is unreachable or an installer
				// session is running; the sync is then skipped and the local files start
				// unchanged.
				if (sqlConn != null && sqlConn.State == ConnectionState.Open)
				{
					resultStart = CheckNewModules(ref sqlConn);
				}
				else
				{
					resultStart = true;
				}

				if (resultStart)
				{
					var assembly = Assembly.LoadFrom(appPath + "\\bin\\ManageEcrPrint.dll");
					var type = assembly.GetType("ManageEcrPrint.MainForm");
					var method = type.GetMethod("Start");
					// The static Start method receives the password SecureString and the IsSenior
					// flag, in that order.
					method.Invoke(null, new object[] { l, NexusPrint.Start.IsSenior });
				}
			}
			catch (Exception ex)
			{
				Program.ShowMessage(ex.Message, 0, "Eroare incarcare aplicatie");
			}
		}

		private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
		{
			if (restart)
			{
				Process.Start(Application.ExecutablePath);
			}
		}
		/// <summary>
		/// Rewrites every module listed for this application whose version differs from the file in
		/// bin, stopping at the first failed write. Returns false to stop startup. The connection
		/// is released in every case, which is why it is passed by ref.
		/// </summary>
		private static bool CheckNewModules(ref SqlConnection sqlConn)
		{
			string binPath = appPath + "\\bin";

			bool resultCheck = true;
			try
			{
				DataTable sqlDataTable = null;
				using (var sqlCmd = new SqlCommand())
				{
					sqlCmd.CommandTimeout = 0;
					sqlCmd.Connection = sqlConn;
					sqlCmd.CommandType = CommandType.Text;
					// Wrapping apl in commas makes LIKE match whole items: ",12,49," matches
					// '%,49,%' while ",149," does not.
					sqlCmd.CommandText = "SELECT id, name, version, ext FROM nortedor.dbo.module_net WHERE (',' + apl + ',') LIKE '%,49,%' AND bin is not null ORDER BY name";
					using (SqlDataReader sqlDr = sqlCmd.ExecuteReader())
					{
						sqlDataTable = new DataTable();
						sqlDataTable.Load(sqlDr);
					}
				}

				// When the marker file checked by Allow exists, an empty module list is accepted
				// and the loop below simply does not run.
				if (Allow == false)
				{
					if (sqlDataTable == null || sqlDataTable.Rows.Count == 0)
					{
						Program.ShowMessage("In baza de date nu exista modulele aferente aplicatiei " + (NexusPrint.Start.IsSenior ? "ECRPrint" : "NexusPrint") + "!\r\nEste necesara actualizarea bazei de date!\r\n", 1, "Eroare");
						return false;
					}
				}

				if (!Directory.Exists(binPath))
				{
					Directory.CreateDirectory(binPath);
				}

				foreach (DataRow sqlDr in sqlDataTable.Rows)
				{
					try
					{
						string moduleName = sqlDr["name"].ToString().Trim();
						string moduleVersion = sqlDr["version"].ToString().Trim();
						string moduleExt = sqlDr["ext"].ToString().Trim();
						string moduleFile = binPath + "\\" + moduleName + "." + moduleExt;

						string assemblyVersion = null;

						// A missing or non-assembly file leaves assemblyVersion null, so it always
						// counts as outdated.
						if (IsAssemblyFile(moduleFile))
						{
							assemblyVersion = AssemblyName.GetAssemblyName(moduleFile).Version.ToString();
						}

						if (assemblyVersion == null || moduleVersion != assemblyVersion)
						{
							try
							{
								
								// Looks for another process with the same name started from this
								// folder, whose files must not be replaced while it runs. Reading
								// MainModule can throw for processes that cannot be inspected, and
								// the empty catch then lets the update go ahead.
								if (Process.GetProcesses().Where((Process p) => (p.Id != Process.GetCurrentProcess().Id && p.ProcessName == (NexusPrint.Start.IsSenior ? "ECRPrint" : "NexusPrint"))).FirstOrDefault((Process p) => (p.MainModule.FileName == appPath + "\\" + (NexusPrint.Start.IsSenior ? "ECRPrint" : "NexusPrint") + ".exe")) != null)
								{
									Program.ShowMessage("Modulul '" + moduleName + "' trebuie sa fie actualizat insa exista o aplicatie " + (NexusPrint.Start.IsSenior ? "ECRPrint" : "NexusPrint") + " deschisa! Restartati aplicatia " + (NexusPrint.Start.IsSenior ? "ECRPrint" : "NexusPrint") + " pentru actualizare...", "", "", 1);
									return false;
								}
							}
							catch { }

							// A failed write makes the check after this try break the loop, while
							// an exception in one row only shows a message and the loop continues.
							resultCheck = CreateModule(sqlConn, Convert.ToInt32(sqlDr["id"]), moduleName, moduleExt);
						}

					}
					catch (Exception ex)
					{
						Program.ShowMessage(ex.Message, 0, "Eroare incarcare aplicatie");
					}

					if (resultCheck == false)
					{
						break;
					}
				}
			}
			catch (Exception ex)
			{
				resultCheck = false;
				Program.ShowMessage(ex.Message, 0, "Eroare");
			}
			finally
			{
				// Also nulls the caller's variable, so Start's sqlConn is null afterwards.
				ReleaseConnection(ref sqlConn);
			}

			return resultCheck;
		}

		/// <summary>
		/// Returns true after writing bin\name.ext from the stored compressed bytes, false after
		/// showing the error.
		/// </summary>
		private static bool CreateModule(SqlConnection sqlConn, int moduleId, string moduleName, string moduleType)
		{
			bool resultCreate = false;

			try
			{
				byte[] streamOut = null;
				using (var sqlCmd = new SqlCommand())
				{
					sqlCmd.CommandTimeout = 0;
					sqlCmd.Connection = sqlConn;
					sqlCmd.CommandType = CommandType.Text;
					sqlCmd.CommandText = "SELECT bin FROM nortedor.dbo.module_net WHERE id = @id";
					sqlCmd.Parameters.AddWithValue("@id", moduleId);
					using (SqlDataReader dataReader = sqlCmd.ExecuteReader(CommandBehavior.SingleRow))
					{
						while (dataReader.Read())
						{
							// GetBytes with a null buffer returns the field length, which sizes
							// the array before the second call copies the data. With no row,
							// streamOut stays null and Decompress throws, reported as a failure
							// after the old file is already deleted.
							streamOut = new byte[dataReader.GetBytes(0, 0L, null, 0, 0)];
							dataReader.GetBytes(0, 0L, streamOut, 0, streamOut.Length);
						}
					}
				}

				string fileName = appPath + "\\bin\\" + moduleName + "." + moduleType;
				if (File.Exists(fileName))
				{
					File.Delete(fileName);
				}

				Decompress(fileName, streamOut);
			
				resultCreate = true;
			}
			catch (Exception ex)
			{
				resultCreate = false;
				Program.ShowMessage(ex.Message, 0, "Eroare");
			}

			return resultCreate;
		}

		public static void ShowMessage(string txtMessage)
		{
			Program.ShowMessage(txtMessage, "", "", 0);
		}
		public static void ShowMessage(string txtMessage, string details)
		{
			Program.ShowMessage(txtMessage, details, "", 0);
		}
		public static void ShowMessage(string txtMessage, int code, string title)
		{
			Program.ShowMessage(txtMessage, "", title, code);
		}
		/// <summary>
		/// Code 0 shows an error box and code 1 a warning box, each with a default title when the
		/// given one is empty; other codes show nothing. Every call then appends the message, and
		/// the detail if non-empty, to the day's log file, and a failure here is shown in a plain
		/// box.
		/// </summary>
		public static void ShowMessage(string txtMessage, string detail, string title, int code)
		{
			try
			{
				switch (code)
				{
					case 0:
						MessageBox.Show(txtMessage, ((title == "") ? "Eroare" : title), MessageBoxButtons.OK, MessageBoxIcon.Hand);
						break;
					case 1:
						MessageBox.Show(txtMessage, ((title == "") ? "Atentie" : title), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						break;
				}

				StreamWriter streamWriter = new StreamWriter(new FileStream(appPath + "\\Local\\Log\\EcrPrint_" + DateTime.Now.ToString("dd.MM.yyyy") + ".log", FileMode.Append, FileAccess.Write));
				streamWriter.WriteLine("\r\n" + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss:fff tt") + " Exe error\r\n" + txtMessage);

				if (detail != "")
				{
					streamWriter.WriteLine(detail);
				}

				streamWriter.Close();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Reads COMPUTER from the Server section of Local\setari.ini, defaulting to "local". The
		/// bare names local and localhost become a named instance on this machine, so "localhost"
		/// gives "(localhost)\Nortedor"; any other value is used as written.
		/// </summary>
		public static string GetDataSource(string applPath)
		{
			int nSize;
			StringBuilder stringBuilder = new StringBuilder(256);

			string dataSrc;
			try
			{
				nSize = GetPrivateProfileString("Server", "COMPUTER", "local", stringBuilder, 255, applPath + "\\Local\\setari.ini");
				dataSrc = stringBuilder.ToString().Substring(0, nSize);
				if (dataSrc == "local" || dataSrc == "localhost")
				{
					dataSrc = "(" + dataSrc + ")\\Nortedor";
				}
			}
			catch (Exception ex)
			{
				dataSrc = "(local)\\NORTEDOR";
				Program.ShowMessage(ex.Message);
			}

			return dataSrc;
		}

		/// <summary>
		/// Returns an open unpooled sa connection to master, or null when an installer session is
		/// active or opening fails. A failure is only logged, with a hint about the server, and no
		/// message box is shown.
		/// </summary>
		public static SqlConnection GetConnection()
		{
			SqlConnection sqlConn = null;

			try
			{
				using (var sqlCmd = new SqlCommand())
				{
					sqlConn = new SqlConnection();

					SqlConnectionStringBuilder sqlCsb = new SqlConnectionStringBuilder();
					// With pooling off, closing the connection ends the server session rather than
					// returning it to a pool.
					sqlCsb.Pooling = false;

					sqlCsb.DataSource = GetDataSource(appPath);
					sqlCsb.InitialCatalog = "master";
					sqlCsb.UserID = "sa";
					sqlCsb.Password = l.ConvertSecStrToString();
					sqlCsb.ApplicationName = NexusPrint.Start.IsSenior ? "ECRPrint" : "NexusPrint";

					sqlConn.ConnectionString = sqlCsb.ConnectionString;
					sqlConn.Open();
					sqlCmd.Connection = sqlConn;
					sqlCmd.CommandTimeout = 0;
					sqlCmd.CommandText = "SELECT * FROM master.sys.dm_exec_sessions WHERE is_user_process=1 AND program_name = 'Inno Setup'";

					using (SqlDataReader sqlDr = sqlCmd.ExecuteReader())
					{
						if (sqlDr.HasRows)
						{
							Program.ShowMessage("Serverul Nortedor este in curs de actualizare.\r\nAsteptati finalizarea instalarii si incercati din nou...");
							ReleaseConnection(ref sqlConn);
						}
					}
				}
			}
			catch (Exception ex)
			{
				StreamWriter streamWriter = new StreamWriter(new FileStream(appPath + "\\Local\\Log\\EcrPrint_" + DateTime.Now.ToString("dd.MM.yyyy") + ".log", FileMode.Append, FileAccess.Write));
				streamWriter.WriteLine(ex.Message);
				streamWriter.WriteLine("Serverul de baze de date nu este pornit, conexiunea la retea este blocata sau adresa serverului este gresita...");
				streamWriter.Close();

				ReleaseConnection(ref sqlConn);
			}

			return sqlConn;
		}
		/// <summary>
		/// Builds a DataTable from the reader's schema, adding one column per distinct name with
		/// its type and flags, then copies each row by ordinal. Returns null when there is no
		/// schema; other errors are shown and the partly filled table is returned.
		/// </summary>
		public static DataTable GetTable(SqlDataReader sqlReader)
		{
			DataTable sqlTableSchema = sqlReader.GetSchemaTable();
			DataTable dataTable = new DataTable();

			try
			{
				if (sqlTableSchema == null)
				{
					return null;
				}

				DataColumn dataColumn;
				DataRow dataRow;

				for (int i = 0; i < sqlTableSchema.Rows.Count; i++)
				{
					dataColumn = new DataColumn();
					if (!dataTable.Columns.Contains(sqlTableSchema.Rows[i]["ColumnName"].ToString()))
					{
                        dataColumn.ColumnName = sqlTableSchema.Rows[i]["ColumnName"].ToString();
                        dataColumn.DataType = Type.GetType(sqlTableSchema.Rows[i]["DataType"].ToString());
                        dataColumn.Unique = Convert.ToBoolean(sqlTableSchema.Rows[i]["IsUnique"]);
                        dataColumn.AllowDBNull = Convert.ToBoolean(sqlTableSchema.Rows[i]["AllowDBNull"]);
                        dataColumn.ReadOnly = Convert.ToBoolean(sqlTableSchema.Rows[i]["IsReadOnly"]);
                        dataTable.Columns.Add(dataColumn);
                    }
				}

				while (sqlReader.Read())
				{
					dataRow = dataTable.NewRow();
					for (int i = 0; i < sqlReader.FieldCount; i++)
					{
						dataRow[i] = sqlReader[i];
					}
					dataTable.Rows.Add(dataRow);
				}
			}
			catch (Exception ex)
			{
				Program.ShowMessage(ex.Message);
			}

			return dataTable;
		}

		/// <summary>
		/// Parses space-separated hex pairs, for example "0A FF 10" gives 10, 255 and 16.
		/// </summary>
		static byte[] getArray(string hexString)
		{
			List<byte> lst = new List<byte>();
			hexString.Split(' ').ToList()
			  .ForEach((string p) => { lst.Add(Convert.ToByte(p, 16)); });
			return lst.ToArray();
		}

        /// <summary>
        /// True only when a marker file exists at a fixed absolute path; CheckNewModules then
        /// tolerates an empty module list.
        /// </summary>
        private static bool Allow
        {
            get
            {
                if (File.Exists("C:\\ProiecteNET\\NortedorRetail\\bin\\Debug\\Local\\u_l_w_r_a_.txt"))
                {
                    return true;
                }

                return false;
            }
        }

		/// <summary>
		/// Copies the secure string into unmanaged Unicode memory to build a managed string, and
		/// zeroes and frees that memory in finally.
		/// </summary>
		public static string ConvertSecStrToString(this SecureString securePassword)
		{
			if (securePassword == null) { throw new ArgumentNullException("securePassword"); }
			IntPtr unmanagedString = IntPtr.Zero;

			try
			{
				unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
				return Marshal.PtrToStringUni(unmanagedString);
			}
			finally
			{
				Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
			}
		}
		/// <summary>
		/// Each read builds a new SecureString from the literal below and makes it read-only. If a
		/// resource read throws first, a message is shown and the SecureString is returned unfilled
		/// and still writable.
		/// </summary>
		public static SecureString l
		{
			get
			{
				RijndaelManaged cryptoProvider = null;
				SecureString secstr = new SecureString();
				try
				{
					ResourceManager resources = new ResourceManager("NexusPrint.Properties.Resources", Assembly.GetExecutingAssembly());
					byte[] c = getArray(resources.GetString("jdfhsdbfnmdbzv"));
					byte[] iv = getArray(resources.GetString("dfjilsdjsdbnmcv"));
					byte[] encrypted = getArray(resources.GetString("dfsdgh"));

					cryptoProvider = new RijndaelManaged();

					string val = "<sa-password>";
					foreach (char c1 in val)
					{
						secstr.AppendChar(c1);
					}
					secstr.MakeReadOnly();
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
				finally
				{
					if (cryptoProvider != null)
					{
						cryptoProvider.Clear();
						cryptoProvider = null;
					}
				}
				return secstr;
			}
		}
		/// <summary>
		/// Closes the connection if it is open, disposes it and nulls the caller's variable; a null
		/// connection is ignored, so a second call does nothing.
		/// </summary>
		public static void ReleaseConnection(ref SqlConnection connection)
		{
			if(connection == null)
			{
				return;
			}

			try
			{
				if (connection.State == ConnectionState.Open)
				{
					connection.Close();
				}

				connection.Dispose();
				connection = null;
			}
			catch(Exception ex)
			{
				Program.ShowMessage(ex.Message);
			}
		}

		/// <summary>
		/// Expects raw Deflate data with no zlib or gzip header; File.Create truncates any existing
		/// file.
		/// </summary>
		private static void Decompress(string file, byte[] buffer)
		{
			using (var ms = new MemoryStream(buffer))
			{
				using (var outFile = File.Create(file))
				{
					using (var deflateStream = new DeflateStream(ms, CompressionMode.Decompress))
					{
						deflateStream.CopyTo(outFile);
					}
				}
			}
		}
		/// <summary>
		/// Missing and non-assembly files give false, while other exceptions, such as access
		/// denied, reach the caller.
		/// </summary>
		private static bool IsAssemblyFile(string file)
		{
			try
			{
				AssemblyName.GetAssemblyName(file);
			}
			catch (FileNotFoundException)
			{
				return false;
			}
			catch (BadImageFormatException)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Makes the probing privatePath in the exe's .config read "bin;bin\ax". Returns false only
		/// after rewriting and saving it; a missing file, element or attribute, or an error while
		/// reading, gives true.
		/// </summary>
		private static bool IsConfigFileValid()
		{
			try
			{
				string exeConfigFilePath = Assembly.GetExecutingAssembly().Location + ".config";
				if (File.Exists(exeConfigFilePath))
				{
					var xdoc = XDocument.Load(exeConfigFilePath);
					XNamespace ns = "urn:schemas-microsoft-com:asm.v1";

					var probingElement = xdoc.Descendants(ns + "assemblyBinding").Elements(ns + "probing").FirstOrDefault();
					if (probingElement != null)
					{
						var privatePathAttr = probingElement.Attribute("privatePath");
						if (privatePathAttr != null)
						{
							if (privatePathAttr.Value != "bin;bin\\ax")
							{
								privatePathAttr.Value = "bin;bin\\ax";

								xdoc.Save(exeConfigFilePath);
								return false;
							}
						}
					}
				}

			}
			catch (Exception ex)
			{
				Program.ShowMessage(ex.ToString());
			}
			return true;
		}
	}
}
