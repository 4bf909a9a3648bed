/*
 * Base class for the steps of a run. Each subclass implements Execute, and this class decides from
 * the configured flag settings whether a step runs at all. It also supplies shared helpers. They
 * open OLE DB connections to SQL Server using either integrated security or a user and password,
 * and cache them per server and database until ReleaseCachedConnections disposes them. They run
 * SQL batches, sending server messages and result rows to an output file and the logs. They also
 * substitute configuration variables into file names and SQL text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Security.Principal;
using SqlScripter.BusinessEntity;

namespace SqlScripter.BusinessLogic
{
	public abstract class StepHandler
	{
		/// <summary>
		/// Does the work of the step and returns whether it succeeded.
		/// </summary>
		public abstract bool Execute(Step step);

		public string Name
		{
			// Runtime type name of the concrete handler, so a CommandLine handler reports
			// "CommandLine".
			get { return GetType().Name; }
		}

		/// <summary>
		/// Defaults to true; a subclass overrides it to report that it can run without a password.
		/// </summary>
		public virtual bool NeedsPassword
		{
			get { return true; }
		}

		/// <summary>
		/// PreExecute and PostExecute are not virtual, so they return true for every handler
		/// whatever the step.
		/// </summary>
		public bool PreExecute(Step step)
		{
			return true;
		}

		public bool PostExecute(Step step)
		{
			return true;
		}

		public virtual void Clean(Step step, bool console)
		{
		}

		/// <summary>
		/// Every flag term must pass for the step to run. For example, Flags "A and !B" with
		/// settings a=true and b=false runs, while a missing a or b=true skips it.
		/// </summary>
		public bool NeedsExecution(Step step)
		{
			if (step.Flags == null)
				return true;

			// Terms are lowercased and looked up by that lowercased name; " and ", commas and
			// semicolons all act as separators.
			var flags = step.Flags.ToLowerInvariant().Split(new[] { " and ", ",", ";" }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var flag in flags)
			{
				// Every "!" in the term becomes "not ", so "!verbose" and "not verbose" behave
				// alike.
				var realFlag = flag.Replace("!", "not ");
				if (realFlag.StartsWith("not "))
				{
					realFlag = realFlag.Substring(4).Trim();
					// A negated flag skips the step only when the setting exists and reads true; a
					// missing setting lets it run.
					if (ConfigReader.Config.Settings.ContainsKey(realFlag) && ConfigReader.Config.Settings[realFlag].ToLowerInvariant().Trim() == "true")
					{
						Logger.VerboseInformationAsync(string.Format(UiStrings.ExecutionSkipped, step.Name, step.Flags));
						return false;
					}
				}
				else
				{
					realFlag = realFlag.Trim();
					// A plain flag needs the setting to exist, and any value other than false,
					// such as "yes", counts as on.
					if (!ConfigReader.Config.Settings.ContainsKey(realFlag))
					{
						Logger.VerboseInformationAsync(string.Format(UiStrings.ExecutionSkipped, step.Name, step.Flags));
						return false;
					}

					if (ConfigReader.Config.Settings[realFlag].ToLowerInvariant().Trim() == "false")
					{
						Logger.VerboseInformationAsync(string.Format(UiStrings.ExecutionSkipped, step.Name, step.Flags));
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Keyed by server name joined directly to database name; entries live until
		/// ReleaseCachedConnections.
		/// </summary>
		protected Dictionary<string, ScripterConnection> ConnectionCache = new Dictionary<string, ScripterConnection>();

		// Gets a connection to the given database within the given server configuration
		// If no database is specified we default to the "master" database
		protected ScripterConnection GetCachedConnection(ServerConnectionInfo server, Database db)
		{
			string dbName;
			// With no database the connection goes to master. Otherwise the source or target name
			// is picked by comparing the server by reference with the configured source.
			if (db == null)
			{
				dbName = "master";
			}
			else if (server == ConfigReader.Config.Source)
			{
				dbName = db.SourceName;
			}
			else
			{
				dbName = db.TargetName;
			}

			ScripterConnection conn;
			if (!ConnectionCache.TryGetValue(server.Name + dbName, out conn))
			{
				// A failed open still returns a wrapper with no underlying connection, and that
				// wrapper is cached, so GetDbCommand on it throws InvalidOperationException every
				// time.
				conn = GetConnection(server, false, dbName);
				ConnectionCache[server.Name + dbName] = conn;
			}

			return conn;
		}

		/// <summary>
		/// Releases any connections in the cache.
		/// </summary>
		protected void ReleaseCachedConnections()
		{
			// Disposing each wrapper disposes its OLE DB connection if one was opened.
			foreach (var conn in ConnectionCache.Values)
			{
				conn.Dispose();
			}

			ConnectionCache.Clear();
		}

		protected ScripterConnection GetConnection(ServerConnectionInfo server, bool displayInfo, string databaseName = "master")
		{
			string connectionString;
			// A null user selects Windows integrated security, and that template leaves the {1}
			// and {2} format slots unused.
			if (server.User == null)
			{
				connectionString = "Provider=sqloledb;Data Source='{0}';Initial Catalog='{3}';Integrated security=SSPI;Application Name=SQL Migration;";
				if (displayInfo)
				{
					var currentWindowsUser = WindowsIdentity.GetCurrent().Name;
					Logger.PartialInformationAsync(UiStrings.ConnectingUsingIntegratedSecurity, server.Name, currentWindowsUser);
				}
			}
			else
			{
				connectionString = "Provider=sqloledb;Data Source='{0}';Initial Catalog='{3}';User Id='{1}';Password='{2}';Application Name=SQL Migration";
				if (displayInfo)
				{
					Logger.PartialInformationAsync(UiStrings.ConnectingUsingUser, server.Name, server.User);
				}
			}

			OleDbConnection conn;
			try
			{
				// Format slots are {0} server name, {1} user, {2} password and {3} database.
				conn = new OleDbConnection(string.Format(connectionString, server.Name, server.User, server.Password, databaseName));
				// Opened here, so a failed login is reported by this catch with the server's reason.
				conn.Open();
				if (displayInfo)
				{
					Logger.ResultAsync(UiStrings.Ok);
				}
			}
			catch (Exception exc)
			{
				Logger.VerboseInformationAsync(exc.ToString());
				if (displayInfo)
				{
					Logger.ErrorAsync(UiStrings.ConnectivityError, exc.Message);
				}

				// The failure is not rethrown. The caller gets a wrapper whose connection is null,
				// and the error surfaces when the first command is created.
				conn = null;
			}

			return new ScripterConnection(conn) { Database = databaseName, DataSource = server.Name };
		}

		// Executes an SQL statement that should not return a result set
		protected bool ExecuteSql(ScripterConnection conn, string filename, string sectionName, string sql, string outputFile, bool continueOnError, bool logExecution)
		{
			// Without an explicit target, rows and messages go to the verbose log file.
			if (outputFile == null)
				outputFile = Logger.VerboseFileLogFileName;
			try
			{
				Logger.LogFileAsync(filename, sectionName, sql);
				// If the connection never opened, GetDbCommand throws here, outside the error
				// logging below; the finally block still runs.
				using (var command = conn.GetDbCommand(sql))
				{
					ScripterConnection.MessageHandler handler = (isError, message) =>
					{
						if (logExecution)
						{
							// print out periods every time we get a message to log to screen
							Logger.PartialInformationAsync(".");
						}

						if (!isError)
						{
							Logger.WriteLineAsync(outputFile, message);
						}
						else
						{
							// print out the messages as a multi line comment
							// the messages will probably relate to the statement just executed
							var sbTemp = "/*" + message + "*/";
							Logger.WriteLineAsync(outputFile, sbTemp);
							Logger.VerboseInformationAsync(sbTemp);
							Logger.LogFileAsync(filename, sectionName, sbTemp);
						}
					};
					try
					{
						// Assigned after GetDbCommand because GetDbCommand clears InfoMessage; set
						// before it, the handler would be lost.
						conn.InfoMessage = handler;
						command.CommandTimeout = 7200; // 2 hours
						// Every result set is drained, and the first column of each row goes to
						// the output file, so a batch with several SELECTs has all of them
						// written.
						using (var sr = command.ExecuteReader())
						{
							do
							{
								while (sr.Read())
								{
									if (logExecution)
									{
										// print out periods every time we get a message to log to screen
										Logger.PartialInformationAsync(".");
									}

									Logger.WriteLineAsync(outputFile, sr[0].ToString());
								}
							} while (sr.NextResult());
						}

						return true;
					}
					catch (Exception exc)
					{
						conn.LastUnimportantQuery = null;	// clear this if we are failing
						if (!continueOnError)
						{
							Logger.ErrorAsync(UiStrings.Error);
						}
						else
						{
							Logger.WarningAsync(UiStrings.Warning);
						}

						var sbTemp = "/*" + Logger.RemoveFormat(UiStrings.Error) + " - " + conn.DataSource + ": " + exc.Message + "*/";
						Logger.WriteLineAsync(outputFile, sbTemp);
						if (!continueOnError)
						{
							Logger.InformationAsync("<red>" + exc.Message + "<normal>");
						}
						else
						{
							Logger.InformationAsync("<yellow>" + exc.Message + "<normal>");
						}

						Logger.VerboseInformationAsync(sbTemp);
						Logger.LogFileAsync(filename, sectionName, sbTemp);

						// extract the name of the object and the name of the type of object (could also be Table:Constraint for DRI)
						int p = sectionName.IndexOf('[');
						int q = sectionName.LastIndexOf(']');
						string objectName;
						string objectType;
						// For "CREATE TABLE [dbo].[Orders]", p is 13 and q is the last index.
						// objectName is "[dbo].[Orders]", and the text between "CREATE " and "[",
						// trimmed, gives objectType "TABLE".
						if (p != -1 && q != -1 && p != q)
						{
							objectName = sectionName.Substring(p, q - p + 1);
							int r = sectionName.IndexOf("CREATE ", 0, System.StringComparison.InvariantCultureIgnoreCase);
							if (r != -1 && r < p)
							{
								objectType = sectionName.Substring(r + 7, p - r - 7).Trim();
							}
							else
							{
								// Without a preceding CREATE, the type is the text after the first
								// ">" (or from the start when there is none) up to the "["; if
								// that ">" lies past the "[", the type is empty.
								int typeStart = sectionName.IndexOf(">") + 1;
								objectType = typeStart < p ? sectionName.Substring(typeStart, p - typeStart).Trim() : "";
							}
						}
						else
						{
							objectName = sectionName;
							objectType = "";
						}

						Logger.HtmlErrorDetailAsync(conn.Database, objectName, objectType, exc.Message, sql);

						// When errors must not be ignored, the exception is rethrown after the
						// details are logged; otherwise false tells the caller the batch failed.
						if (!continueOnError)
							throw;

						return false;
					}
				}
			}
			finally
			{
				// Runs whether the batch succeeded, failed or threw.
				Logger.EndWriteLineAsync();
			}
		}

		/// <summary>
		/// Called once per row with the live reader, so values must be read inside the callback
		/// before the next row.
		/// </summary>
		public delegate void ProcessRowDelegate(IDataRecord reader);

		// Executes a query and enumerates the results
		protected void ExecuteSql(ScripterConnection conn, string sql, ProcessRowDelegate processRecord)
		{
			// Unlike the other overload, this one attaches no message handler, sets no timeout and
			// lets every exception propagate.
			using (var command = conn.GetDbCommand(sql))
			{
				using (var sr = command.ExecuteReader())
				{
					do
					{
						while (sr.Read())
						{
							processRecord(sr);
						}
					} while (sr.NextResult());
				}
			}
		}

		protected string ReplaceVariableInFileName(string text, string variable, string value)
		{
			// File names use %name% tokens and SQL uses $(name) tokens; both go through the same
			// ordinal replacement.
			return ReplaceVariable(text, "%" + variable + "%", value);
		}

		protected string ReplaceVariableInSQL(string text, string variable, string value)
		{
			return ReplaceVariable(text, "$(" + variable + ")", value);
		}

		protected string ReplaceVariablesInFileName(string text)
		{
			return ReplaceVariables(text, "%", "%");
		}

		protected string ReplaceVariablesInSQL(string text)
		{
			return ReplaceVariables(text, "$(", ")");
		}

		private string ReplaceVariables(string text, string start, string end)
		{
			// The connection-string tokens expand to text containing %sourceUser% and
			// %sourcePass%. In file-name mode those are replaced further down; in SQL mode, which
			// matches only $( ) tokens, they stay as written.
			if (ConfigReader.Config.Source.User == null)
				text = ReplaceVariable(text, $"{start}sourceUserPassConnString{end}", "Integrated Security=SSPI");
			else
				text = ReplaceVariable(text, $"{start}sourceUserPassConnString{end}", "User ID=%sourceUser%;Password=%sourcePass%");

			if (ConfigReader.Config.Target.User == null)
				text = ReplaceVariable(text, $"{start}targetUserPassConnString{end}", "Integrated Security=SSPI");
			else
				text = ReplaceVariable(text, $"{start}targetUserPassConnString{end}", "User ID=%targetUser%;Password=%targetPass%");

			text = ReplaceVariable(text, $"{start}source{end}", ConfigReader.Config.Source.Name);
			// A missing user or password is substituted as "-".
			text = ReplaceVariable(text, $"{start}sourceUser{end}", ConfigReader.Config.Source.User ?? "-");
			text = ReplaceVariable(text, $"{start}sourcePass{end}", ConfigReader.Config.Source.Password ?? "-");
			text = ReplaceVariable(text, $"{start}target{end}", ConfigReader.Config.Target.Name);
			text = ReplaceVariable(text, $"{start}targetUser{end}", ConfigReader.Config.Target.User ?? "-");
			text = ReplaceVariable(text, $"{start}targetPass{end}", ConfigReader.Config.Target.Password ?? "-");

			// Settings are applied last, so a setting named like a built-in token such as source
			// changes nothing, because that token is already replaced.
			foreach (var kvp in ConfigReader.Config.Settings)
				text = ReplaceVariable(text, $"{start}{kvp.Key}{end}", kvp.Value);
			return text;
		}

		private string ReplaceVariable(string text, string variableWithSeparators, string value)
		{
			if (text == null)
				return null;

			int pos = 0;
			while (true)
			{
				// The match is ordinal, so token case must match exactly.
				pos = text.IndexOf(variableWithSeparators, pos, System.StringComparison.Ordinal);
				if (pos == -1)
					return text;
				text = text.Substring(0, pos) + value + text.Substring(pos + variableWithSeparators.Length);
				// The search resumes after the inserted value, so a value that contains the token
				// is not expanded again and the loop ends. For example, "%db%_%db%" with value "x"
				// becomes "x_x".
				pos += value.Length;
			}
		}

		// Tells you if the given parameters specify they want to do each database processing
		protected bool HasForEachDb(string parameters)
		{
			bool forEach = false;
			// The check ignores case, so %DB% or %SourceDb% also mark the step as per-database.
			if (parameters.ToLowerInvariant().Contains("%db%"))
				forEach = true;
			if (parameters.ToLowerInvariant().Contains("%sourcedb%"))
				forEach = true;
			if (parameters.ToLowerInvariant().Contains("%targetdb%"))
				forEach = true;

			return forEach;
		}

		// Reads a file and returns the content
		protected string ReadFile(string relativePath)
		{
			return FolderManager.ReadAllText(relativePath, false);
		}

		protected string GetSnippet(string text, int pos, int len)
		{
			// Returns up to len characters from pos, stopping at the next newline. For example,
			// "abc\ndef" with pos 0 and len 10 gives "abc".
			int newPos = text.IndexOf('\n', pos);
			int max = text.Length;
			if (newPos == -1)
				newPos = max;

			return text.Substring(pos, Math.Min(len, newPos - pos));
		}
	}
}
