using System;
using System.Data;
using System.Data.OleDb;

namespace SqlScripter.BusinessLogic
{
	/// <summary>
	/// Wraps an OLE DB connection that may be null when opening failed.
	/// </summary>
	public class ScripterConnection : IDisposable
	{
		public delegate void MessageHandler(bool error, string message);

		private readonly IDbConnection conn;
		private bool _disposed;

		/// <summary>
		/// Gets or sets the database this connection is in.
		/// </summary>
		public string Database { get; set; }

		/// <summary>
		/// Gets or sets the data source this instance represents.
		/// </summary>
		public string DataSource { get; set; }

		/// <summary>
		/// Gets or sets the info message handler for this instance.
		/// </summary>
		public MessageHandler InfoMessage { get; set; }

		public string LastUnimportantQuery { get; internal set; }

		public ScripterConnection(OleDbConnection conn)
		{
			this.conn = conn;

			if (conn != null)
			{
				conn.InfoMessage += (s, e) =>
				{
					if (InfoMessage != null)
					{
						foreach (OleDbError error in e.Errors)
						{
							// A native error code of 0 marks an informational message, which goes
							// through as non-error.
							if (error.NativeError == 0)
								InfoMessage(false, error.Message);
							else
							{
								// "Changed database context to" notices under 100 characters are
								// dropped, not reported as errors.
								if (!error.Message.StartsWith("Changed database context to") || error.Message.Length >= 100)
									InfoMessage(true, error.Message);
							}
						}
					}
				};
			}
		}

		internal IDbCommand GetDbCommand(string sql)
		{
			if (conn == null)
				throw new InvalidOperationException(string.Format(UiStrings.ConnectivityError, DataSource));
			var cmd = conn.CreateCommand();
			cmd.CommandText = sql;
			cmd.CommandType = CommandType.Text;
			// Clears any handler left by an earlier command; callers set theirs after this call.
			InfoMessage = null;
			return cmd;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing && conn != null)
					conn.Dispose();
				_disposed = true;
			}
		}
	}
}
