/*
 * Runs SQL script steps whose parameter is a script path or pattern, optionally followed by "->"
 * and an output file, against the source or target server, optionally once per configured
 * database. Each resolved file is read, has its variables substituted, is split into GO batches
 * and runs batch by batch on a cached connection. Scripts that fail while continuing on error and
 * writing no output file go into a static retry queue shared by all instances. A later step whose
 * parameter is exactly RETRY_ERRORS replays that queue and writes what still fails to per-database
 * RETRY_ERRORS.sql files. Cached connections are released at the end of each Execute, and Clean
 * deletes the output files a step would produce.
 */
using LogConsole;
using SqlScripter.BusinessEntity;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlScripter.BusinessLogic.StepHandlers
{
  public class Sql : StepHandler
  {
    /// <summary>
    /// Everything needed to rerun a failed script later: the file name (used only for logs), the
    /// SQL after substitution, the database (null means master) and the server it failed on.
    /// </summary>
    class RetryInfo
    {
      public String FileName;
      public String Sql;
      public Database Db;
      public ServerConnectionInfo Server;
    }
    /// <summary>
    /// Static, so scripts queued by earlier Sql steps are still there when a RETRY_ERRORS step
    /// runs.
    /// </summary>
    private static readonly ConcurrentQueue<RetryInfo> retryQueue = new ConcurrentQueue<RetryInfo>();
    /// <summary>
    /// Matches GO only when it follows a CR or LF and is followed by a whitespace character, so GO
    /// inside a line or at the very start of the text is not a separator.
    /// </summary>
    private static readonly Regex batchSeparator = new Regex(@"(\r|\n)GO(\t|\s|\r|\n)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Uses the same "script-&gt;output" format as Execute; with more than one arrow, or with no
    /// output part, nothing is deleted.
    /// </summary>
    public override void Clean(Step step, Boolean console)
    {
      base.Clean(step, console);

      Boolean forEachDb = HasForEachDb(step.Params);
      String[] input = step.Params.Trim().Split(new String[] { "->" }, StringSplitOptions.None);
      if (input.Length > 2) return;
      String outputFile = null;
      if (input.Length == 2)
      {
        outputFile = input[1].Trim();
      }
      if (!forEachDb)
      {
        Clean(outputFile, console);
        return;
      }

      // With per-database expansion there is one output file per configured database, named by
      // substituting the database's Name.
      foreach (Database database in ConfigReader.Config.Databases)
      {
        Clean(ReplaceVariableInFileName(outputFile, "db", database.Name), console);
      }
    }

    /// <summary>
    /// A null or empty name is ignored; otherwise the path is echoed to the console when requested
    /// and the file is deleted if present.
    /// </summary>
    private void Clean(String outputFile, Boolean console)
    {
      if (!String.IsNullOrEmpty(outputFile))
      {
        if (console) FastConsole.WriteLine(@"   " + outputFile);
        if (File.Exists(outputFile))
        {
          File.Delete(outputFile);
        }
      }
    }

    public override Boolean Execute(Step step)
    {
      Boolean forEachDb = HasForEachDb(step.Params);
      ServerConnectionInfo server = GetServer(step.Params);
      // Checked before the arrow split, so RETRY_ERRORS takes no output file; each script is rerun
      // on the server it failed on.
      if (step.Params == "RETRY_ERRORS")
      {
        // ContinueOnError turns a retry that still has failures into a successful step.
        Boolean retried = ExecuteRetryAsync() || step.ContinueOnError;
        ReleaseCachedConnections();
        return retried;
      }
      String[] input = step.Params.Trim().Split(new String[] { "->" }, StringSplitOptions.None);
      if (input.Length > 2)
      {
        // More than one arrow is an invalid configuration and fails the step without running
        // anything.
        Logger.ErrorAsync(UiStrings.InvalidConfiguration, input[1]);
        return false;
      }
      String sqlFile = input[0].Trim();
      String outputFile = null;
      if (input.Length == 2)
      {
        outputFile = input[1].Trim();
      }
      try
      {
        // Without per-database expansion the script runs once; otherwise it runs for each
        // configured database in order, stopping at the first false result, which only comes when
        // ContinueOnError is off.
        if (!forEachDb)
        {
          return ResolveNameAndExecuteAsync(sqlFile, outputFile, step.ContinueOnError, server);
        }
        foreach (Database database in ConfigReader.Config.Databases)
        {
          if (!ResolveNameAndExecuteAsync(ReplaceVariableInFileName(sqlFile, "db", database.Name), ReplaceVariableInFileName(outputFile, "db", database.Name), step.ContinueOnError, server, database))
            return false;
        }
      }
      finally
      {
        // Runs on every exit path, including the early returns and exceptions.
        ReleaseCachedConnections();
      }
      return true;

    }

    /// <summary>
    /// Works in passes: each pass drains the queue, reruns each script with continue-on-error and
    /// no output file, and re-queues failures only after the pass. Passes repeat while something
    /// succeeded, so a script that failed only because another queued script had not yet run can
    /// succeed later. Example: 5 queued, 2 succeed, 3 remain, so another pass runs; if those 3 all
    /// fail again the count is unchanged and the loop stops.
    /// </summary>
    private Boolean ExecuteRetryAsync()
    {
      int queueSize;
      do
      {
        queueSize = retryQueue.Count();
        int queuePosition = 0;
        List<RetryInfo> stillFailed = new List<RetryInfo>();
        while (retryQueue.TryDequeue(out RetryInfo info))
        {
          queuePosition++;
          // Progress label such as "2/5 " built from the position in this pass and the pass's
          // starting size.
          string batchId = string.Format($"{queuePosition:n0}/{queueSize:n0} ");
          if (!ExecuteSqlScriptPerBatchAsync(info.FileName, null, true, info.Server, info.Db, info.Sql, batchId))
          {
            stillFailed.Add(info);
          }
          else
          {
            // Success is logged as an HTML detail row keyed by database (or master), file name
            // without extension, its parent folder name and "OK".
            Logger.HtmlErrorDetailAsync(info.Db != null ? info.Db.Name : "master", Path.GetFileNameWithoutExtension(info.FileName), Path.GetFileName(Path.GetDirectoryName(info.FileName)), "OK", info.Sql);
          }
        }
        foreach (RetryInfo info in stillFailed)
        {
          retryQueue.Enqueue(info);
        }
      } while (!retryQueue.IsEmpty && (queueSize != retryQueue.Count()));

      // Remaining failures are written grouped by database; entries with no database go to master.
      WriteSqlToRetry("master");
      foreach (Database db in ConfigReader.Config.Databases)
      {
        WriteSqlToRetry(db.Name);
      }

      // True only when every queued script eventually succeeded.
      return retryQueue.IsEmpty;
    }

    /// <summary>
    /// Selects the queued entries for one database, treating a null database as master, and writes
    /// them to Scripts\[dbName]\RETRY_ERRORS.sql. The file is overwritten in UTF-8, and each entry
    /// is a comment with its file name, then GO, the SQL and GO, so the file splits back into the
    /// same scripts. With no entries, any earlier file in that folder is deleted.
    /// </summary>
    private static void WriteSqlToRetry(String dbName)
    {
      List<RetryInfo> failedOntDb = retryQueue.Where(t => (t.Db != null && t.Db.Name == dbName) || (t.Db == null && dbName == "master")).ToList();
      String path = Path.Combine("Scripts", "[" + dbName + "]");
      String filename = Path.Combine(path, "RETRY_ERRORS.sql");
      if (failedOntDb.Any())
      {
        if (!Directory.Exists(path))
        {
          Directory.CreateDirectory(path);
        }
        using (StreamWriter sw = new StreamWriter(filename, false, Encoding.UTF8))
        {
          foreach (RetryInfo info in failedOntDb)
          {
            sw.WriteLine("--" + info.FileName);
            sw.WriteLine("GO");
            sw.WriteLine(info.Sql);
            sw.WriteLine("GO");
          }
        }
      }
      else
      {
        if (Directory.Exists(path))
        {
          File.Delete(filename);
        }
      }
    }

    /// <summary>
    /// Resolves the pattern to files, runs each and keeps going after a missing file so every file
    /// gets its attempt. Returns the combined success, or true whenever continueOnError is set.
    /// </summary>
    private Boolean ResolveNameAndExecuteAsync(String sqlFilePattern, String outputFile, Boolean continueOnError, ServerConnectionInfo server, Database db = null)
    {
      String sqlScript;
      Boolean success = true;
      String[] files;

      if (sqlFilePattern.Contains("*"))
      {
        // A "*" in the pattern is expanded only within the pattern's own directory, not its
        // subfolders.
        files = FolderManager.GetFiles(Path.GetDirectoryName(sqlFilePattern), Path.GetFileName(sqlFilePattern), SearchOption.TopDirectoryOnly);
      }
      else
      {
        files = new[] { sqlFilePattern };
      }
      // The file counter is shown only when there is more than one file, for example "3/10 ".
      int totalFiles = files.Count();
      int fileIndex = 0;
      foreach (String sqlFile in files)
      {
        fileIndex++;
        Logger.VerboseInformationAsync(sqlFile);
        sqlScript = ReadFile(sqlFile);
        if (sqlScript == null)
        {
          Logger.ErrorAsync("File not found : " + sqlFile);
          success = false;
          continue;
        }
        if (sqlScript.Trim().Length == 0)
        {
          //Skip empty files
          continue;
        }
        sqlScript = ReplaceVariablesInSQL(sqlScript);
        // For a specific database the script is made to target it: an existing leading USE gets
        // $(db) replaced, otherwise a "USE [$(db)]" batch is prepended before substitution.
        if (db != null)
        {
          if (SqlUtil.SqlStartWith(sqlScript, "USE "))
          {
            sqlScript = ReplaceVariableInSQL(sqlScript, "db", ConfigReader.GetServerDbName(server, db));
          }
          else
          {
            sqlScript = ReplaceVariableInSQL("USE [$(db)]" + Environment.NewLine + "GO" + Environment.NewLine + sqlScript, "db", ConfigReader.GetServerDbName(server, db));
          }
        }
        // Any $(db) still present runs the script once per configured database, substituting each
        // database's name as known on this server.
        if (sqlScript.Contains(@"$(db)"))
        {
          foreach (Database database in ConfigReader.Config.Databases)
          {
            String script = ReplaceVariableInSQL(sqlScript, "db", ConfigReader.GetServerDbName(server, database));

            Boolean success1 = ExecuteSqlScriptPerBatchAsync(sqlFile, outputFile, continueOnError, server, database, script, totalFiles == 1 ? "" : string.Format($"{fileIndex:n0}/{totalFiles:n0} "));
            // Only failures with continue-on-error and no output file are queued, so scripts that
            // write output are never retried.
            if (!success1 && continueOnError && outputFile == null)
            {
              EnqueueForRetryAsync(sqlFile, script, database, server);
            }
            success &= success1;
          }
        }
        else
        {
          Boolean success1 = ExecuteSqlScriptPerBatchAsync(sqlFile, outputFile, continueOnError, server, db, sqlScript, totalFiles == 1 ? "" : string.Format($"{fileIndex:n0}/{totalFiles:n0} "));
          if (!success1 && continueOnError && outputFile == null)
          {
            EnqueueForRetryAsync(sqlFile, sqlScript, db, server);
          }
          success &= success1;
        }
      }

      return success || continueOnError;
    }

    /// <summary>
    /// Stores the already-substituted SQL, so the retry does not read or substitute the file again.
    /// </summary>
    private void EnqueueForRetryAsync(String filename, String sqlScript, Database db, ServerConnectionInfo server)
    {
      Logger.InformationAsync("Enqueued for retry: " + filename);
      retryQueue.Enqueue(new RetryInfo { FileName = filename, Sql = sqlScript, Db = db, Server = server });
    }

    private ServerConnectionInfo GetServer(String parameters)
    {
      // Prefixes are checked on the whole parameter, then on the file name after a \ or /;
      // anything else defaults to the target server.
      parameters = parameters.Replace('/', '\\');
      // Example: "scripts/source_schema.sql" becomes "scripts\source_schema.sql", fails both
      // prefix checks and then matches "\source_", selecting Source; "deploy.sql" falls through to
      // Target.
      if (parameters.StartsWith("source_", StringComparison.InvariantCultureIgnoreCase)) return ConfigReader.Config.Source;
      if (parameters.StartsWith("target_", StringComparison.InvariantCultureIgnoreCase)) return ConfigReader.Config.Target;
      if (parameters.IndexOf("\\source_", 0, StringComparison.InvariantCultureIgnoreCase) != -1) return ConfigReader.Config.Source;
      if (parameters.IndexOf("\\target_", 0, StringComparison.InvariantCultureIgnoreCase) != -1) return ConfigReader.Config.Target;
      return ConfigReader.Config.Target;
    }

    /// <summary>
    /// Returns false without running anything if any "$(" remains, logging the file and a
    /// 40-character snippet from that point. Otherwise it runs the batches in order and returns the
    /// combined batch success. An exception, or a USE batch naming another database, stops the
    /// remaining batches and returns false.
    /// </summary>
    private Boolean ExecuteSqlScriptPerBatchAsync(String sqlFile, String outputFile, Boolean continueOnError, ServerConnectionInfo server, Database db, String sqlScript, String batchIdInfo)
    {
      int i = sqlScript.IndexOf(@"$(");
      if (i != -1)
      {
        Logger.ErrorAsync(sqlFile);
        Logger.ErrorAsync(UiStrings.MissingVariableSettings, this.GetSnippet(sqlScript, i, 40));
        return false;
      }
      if (outputFile != null && File.Exists(outputFile))
      {
        // Any existing output file is removed before the first batch runs.
        File.Delete(outputFile);
      }
      // The appended "\r" lets a GO on the last line match, since the regex needs a following
      // whitespace character. Each separator is normalised to "\nGO\r" and then split on. Example:
      // "A\r\nGO\r\nB" becomes "A\r\nGO\r\nB\r", which splits into "A\r" and "\nB\r".
      var batches = batchSeparator.Replace(sqlScript + "\r", "\nGO\r").Split(new[] { "\nGO\r" }, System.StringSplitOptions.RemoveEmptyEntries);
      Boolean success = true;

      ScripterConnection conn;
      //allow USE master always
      //initial USE [db] will be skipped in script when db == null
      if (sqlScript.StartsWith("USE master", StringComparison.InvariantCultureIgnoreCase) && sqlScript.Length > 10 && "\r\n\t ".Contains(sqlScript[10]))
      {
        conn = GetCachedConnection(server, null);
      }
      else
      {
        conn = GetCachedConnection(server, db);
      }

      int batchId = 0;
      Boolean isUnimportantBatchType = false;
      // Builds labels like "2/5  - (3/12) ", with the file counter followed by the batch number
      // out of the total; with a single batch no batch counter is shown.
      if (batchIdInfo != String.Empty) batchIdInfo += " - ";
      String innerDisplayInfo;
      String batchIdInfo2;
      if (batches.Length > 1)
      {
        batchIdInfo += "(";
        innerDisplayInfo = "/" + batches.Length.ToString("n0", CultureInfo.InvariantCulture) + ") ";
      }
      else
      {
        innerDisplayInfo = string.Empty;
      }
      batchIdInfo2 = batchIdInfo;
      foreach (String sql in batches)
      {
        String sqlTrimmed = sql.Trim();
        if (string.IsNullOrEmpty(sqlTrimmed))
          continue;
        try
        {
          batchId++;
          /*print what is being created or altered can be used for diagnosis*/
          String whatString = null;
          // Finds the first CREATE, else ALTER, else DROP, to show which object a batch touches.
          int j = sqlTrimmed.IndexOf("CREATE ", 0, StringComparison.InvariantCultureIgnoreCase);
          if (j == -1) j = sqlTrimmed.IndexOf("ALTER ", 0, StringComparison.InvariantCultureIgnoreCase);
          if (j == -1) j = sqlTrimmed.IndexOf("DROP ", 0, StringComparison.InvariantCultureIgnoreCase);

          if (j != -1)
          {
            //filter creation date (at the end of the endcode)
            int iDate = sqlTrimmed.IndexOf(" date", j, StringComparison.InvariantCultureIgnoreCase);
            // A " date" within 10 characters of the keyword, as in a header line "Create date", is
            // treated as noise, and the search for CREATE resumes 20 characters further on.
            if (iDate != -1 && iDate < j + 10)
              j = sqlTrimmed.IndexOf("CREATE ", j + 20, StringComparison.InvariantCultureIgnoreCase);
          }
          if (j != -1)
          {
            // Takes the rest of that line and cuts it after the second "]", or after the third
            // when a dot follows the second. Example: "ALTER TABLE [a].[b].[c] ADD x" gives "ALTER
            // TABLE [a].[b].[c]", and "CREATE PROCEDURE [dbo].[P] AS" gives "CREATE PROCEDURE
            // [dbo].[P]".
            whatString = sqlTrimmed.Substring(j).Split(new[] { '\n' }, 2)[0].Trim();
            j = whatString.IndexOf("]");
            if (j != -1)
            {
              j = whatString.IndexOf("]", j + 1);
              if (j != -1)
              {
                if (whatString.Length > j + 3 && whatString[j + 1] == '.')
                {
                  int j2 = whatString.IndexOf("]", j + 1);
                  if (j2 != -1)
                  {
                    whatString = whatString.Substring(0, j2 + 1);
                  }
                  else
                  {
                    whatString = whatString.Substring(0, j + 1);
                  }
                }
                else
                {
                  whatString = whatString.Substring(0, j + 1);
                }
              }
            }
          }
          if (innerDisplayInfo == string.Empty)
          {
            batchIdInfo2 = batchIdInfo;
          }
          else if (whatString == null)
          {
            batchIdInfo2 = batchIdInfo + batchId.ToString("n0", CultureInfo.InvariantCulture) + innerDisplayInfo;
          }
          else
          {
            batchIdInfo2 = batchIdInfo + batchId.ToString("n0", CultureInfo.InvariantCulture) + innerDisplayInfo + " <blue>" + whatString + "<normal> ";
          }

          /* check if it is an unimportant query*/
          isUnimportantBatchType = true;
          foreach (String s in sqlTrimmed.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
          {
            String trimmedLine = s.TrimStart();
            //we skip SET today because most of them are SET Statistics
            if (!trimmedLine.StartsWith("/*", false, CultureInfo.InvariantCulture) && !trimmedLine.StartsWith("--", false, CultureInfo.InvariantCulture) && !trimmedLine.StartsWith("SET ", true, CultureInfo.InvariantCulture) && !trimmedLine.StartsWith("USE ", true, CultureInfo.InvariantCulture) && trimmedLine.Length > 0)
            {
              isUnimportantBatchType = false;
              break;
            }
          }

          if (isUnimportantBatchType) //unimportant querries like SET ...
          {
            // A USE [..] batch is never executed. It is accepted only when it names the database
            // this call targets (the SourceName on the source server, otherwise the TargetName, or
            // master when there is no database); any other name fails the whole script.
            if (sqlTrimmed.StartsWith(@"USE ["))
            {
              String dbUse = (db == null) ? "USE [master]" : ("USE [" + (server.GenericName == "Source" ? db.SourceName : db.TargetName) + "]");
              if (sqlTrimmed != dbUse && sqlTrimmed != (dbUse + ";"))
              {
                Logger.ResultAsync("Unsupported operation " + sqlTrimmed);
                return false;
              }
              continue;
            }
            else if (conn.LastUnimportantQuery == sqlTrimmed)
            {
              Logger.LogFileAsync(sqlFile, batchIdInfo2, "/*Skipped*/" + sqlTrimmed);
              continue;
            }
            else
            {
              conn.LastUnimportantQuery = sqlTrimmed;
            }
          }
          else
          {
            // Progress lines, and the OK after them, are printed only for important batches.
            if (db == null)
            {
              Logger.PartialInformationAsync(UiStrings.ExecutingBatchNumber, batchIdInfo2);
            }
            else
            {
              Logger.PartialInformationAsync(UiStrings.ExecutingBatchNumberInDb, batchIdInfo2, db.Name);
            }
          }

          // A failed batch does not end the loop; later batches still run and the failure is
          // carried in the combined result.
          var batchSuccess = ExecuteSql(conn, sqlFile, batchIdInfo2, sqlTrimmed, outputFile, continueOnError, isUnimportantBatchType);
          success &= batchSuccess;
          if (!isUnimportantBatchType && batchSuccess) Logger.ResultAsync(UiStrings.Ok);
        }
        catch (Exception ex)
        {
          // Unimportant batches print no progress line before running, so one is printed here to
          // give the failure context; the exception itself appears only in verbose output.
          if (isUnimportantBatchType)
          {
            if (db == null)
            {
              Logger.PartialInformationAsync(UiStrings.ExecutingBatchNumber, batchIdInfo2);
            }
            else
            {
              Logger.PartialInformationAsync(UiStrings.ExecutingBatchNumberInDb, batchIdInfo2, db.Name);
            }
          }
          Logger.VerboseInformationAsync(ex.ToString());
          return false;
        }
      }
      return success;
    }
  }
}
