/*
 * Holds the user-facing texts that the step handlers and logger print. Entries with {0} or {1} are
 * format strings filled through string.Format or logger calls that take arguments. Markers like
 * <green> and <normal> are colour tags of the same kind ExecuteSql embeds directly.
 */
namespace SqlScripter.BusinessLogic
{
	public static class UiStrings
	{
		/// <summary>
		/// These are public static fields without readonly, so any code can replace a text at
		/// runtime.
		/// </summary>
		public static string YesNo = "(Y/N)";
		public static string Yes = "Y";
		public static string AreYouSureYouWantToContinue = "Are you sure you want to continue";
		public static string TheFollowingStepsAreAboutToRun = "The following steps will get executed during [{0}]";

		public static string Done = "Done";
		public static string ExecutionAborted = "Execution Aborted";
		public static string InvalidConfiguration = "Invalid configuration found";
		public static string PreExecuteFailed = "PreExecute step [{0}] failed";
		public static string ExecuteFailed = "Execute step [{0}] failed";
		public static string PostExecuteFailed = "PostExecute step [{0}] failed";

		public static string ConnectingUsingUser = "Connecting to server [{0}] using user [{1}] ... ";
		public static string ConnectingUsingIntegratedSecurity = "Connecting to server [{0}] using integrated security [{1}] ... ";
		/// <summary>
		/// Filled with the server name by GetDbCommand and with the exception message by
		/// GetConnection.
		/// </summary>
		public static string ConnectivityError = "Error connection to server: {0}";
		public static string UserIsNotSysAdmin = "The user provided is not in the SysAdmin Role";

		public static string FolderExists = "<green>Already Exists<normal>";
		public static string CreatingFolder = "<green>Created<normal>";
		public static string Ok = "<green>Ok<normal>";
		/// <summary>
		/// Error and Warning carry no colour tags; ExecuteSql colours the following message line
		/// instead.
		/// </summary>
		public static string Error = "Error";
		public static string Warning = "Warning";

		public static string FileNotFound = "File not found: {0}";
		public static string ExecutingBatchNumber = "Executing batch {0}";
		public static string ExecutingBatchNumberInDb = "Executing batch {0}in {1}";
		public static string MissingVariableSettings = "Missing variable configuration: {0}";

		public static string DeletingGeneratedFiles = "Deleting generated files";

		public static string ExecutingCommand = "Executing command";
		public static string ExecutingCommandForDb = "Executing command for database [{0}]";
		public static string FinishedExecutingCommand = "Completed command";
		public static string FinishedExecutingCommandForDb = "Completed command for database [{0}]";
		/// <summary>
		/// {0} is the step name and {1} its raw flag text, as NeedsExecution fills them.
		/// </summary>
		public static string ExecutionSkipped = "Execution of [{0}] skipped based on flags [{1}]";

		public static string Database = "Database";
		public static string ObjectType = "Object Type";
		public static string Errors = "Errors";
		public static string ObjectName = "Object Name";
	}
}
