/*
 * Entry point of the command-line tool. It parses switches, then either validates split-file index
 * folders under Scripts or loads config.xml plus a step file from Scripts and runs that step
 * through ScriptRunner. All paths are relative to the current directory. Before a run, every file
 * in the step's log folder is deleted; with /cleanup the tool deletes them, asks the runner to
 * clean and stops there. Logger file names are set before Logger.Start, and Logger.Stop runs in a
 * finally block.
 */
using LogConsole;
using SqlScripter.BusinessLogic;
using System;
using System.IO;
using System.Windows.Forms;

namespace SqlScripter
{
    internal class Program
    {
        #region Methods

        private static void Main(string[] args)
        {
            // Show version banner
            FastConsole.WriteLine(AssemblyVersionHelper.GetVersionBanner());
            FastConsole.WriteLine("");


            // With no arguments there is no step name to run, so only the usage text is shown.
            if (args.Length == 0)
            {
                ShowHelp();
                return;
            }

            var path = Directory.GetCurrentDirectory();
            var configPath = Path.Combine(path, "config.xml");

            var cleanup = false;
            var autoReplace = false;
            var noUserValidation = false;

            if (args.Length >= 1)
            {
                // Arguments not starting with '/' are skipped here; the step name is taken from
                // args[0] further down.
                foreach (var s in args)
                {
                    // Switches are matched case-insensitively after trimming, so "/Y" and "/y" are
                    // the same. Any other switch shows help and exits.
                    if (s[0] == '/')
                    {
                        if (s.Trim().ToLowerInvariant() == "/cleanup")
                        {
                            cleanup = true;
                            continue;
                        }
                        if (s.Trim().ToLowerInvariant() == "/cs")
                        {
                            FolderManager.IsCaseSensitive = true;
                            continue;
                        }
                        if (s.Trim().ToLowerInvariant() == "/validateindexfiles")
                        {
                            autoReplace = true;
                            continue;
                        }
                        if (s.Trim().ToLowerInvariant() == "/y")
                        {
                            noUserValidation = true;
                            continue;
                        }

                        // invalid parameter
                        ShowHelp();
                        return;
                    }
                }
            }

            // Index validation replaces the step run; in this mode config.xml and the step file
            // are never read.
            if (autoReplace)
            {
                // loop each subfolder under Scripts that holds split files and validate its index
                var rootpath = Path.Combine(path, "Scripts");
                // The +1 also skips the path separator, so Substring(n) prints the folder relative
                // to "Scripts".
                var n = rootpath.Length + 1;
                // A folder is validated once for each .split file it holds, so a folder with three
                // such files is checked and printed three times.
                var files = Directory.GetFiles(rootpath, "*.split", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    var currpath = Path.GetDirectoryName(file);
                    var i = FolderManager.ValidateIndexFiles(currpath);
                    // ValidateIndexFiles reports a valid index as a non-negative file count and an
                    // invalid one as the negated count, e.g. -12 prints as "12 files (INVALID
                    // INDEX FILE)".
                    if (i >= 0)
                    {
                        FastConsole.WriteLine(currpath.Substring(n).PadRight(60) + " " + i.ToString("n0").PadLeft(10) + " files");
                    }
                    else
                    {
                        FastConsole.ForegroundColor = ConsoleColor.Red;
                        FastConsole.WriteLine(currpath.Substring(n).PadRight(60) + " " + (-i).ToString("n0").PadLeft(10) + " files (INVALID INDEX FILE)");
                        FastConsole.ForegroundColor = ConsoleColor.Gray;
                    }
                }
                return;
            }

            var stepname = args[0];

            try
            {
                ConfigReader.ReadConfig(configPath);
                // A false result from ReadSteps ends the run with no message from this method,
                // breaking into an attached debugger first.
                if (!ConfigReader.ReadSteps(Path.Combine(path + "\\Scripts", stepname + ".xml")))
                {
                    if (System.Diagnostics.Debugger.IsAttached)
                        System.Diagnostics.Debugger.Break();
                    return;
                }
            }
            catch (Exception ex)
            {
                FastConsole.ForegroundColor = ConsoleColor.Red;
                FastConsole.WriteLine(ex.ToString());
                FastConsole.ForegroundColor = ConsoleColor.Gray;
                return;
            }

            // From here on, the config's Name, not the argument, names the log folder and files.
            stepname = ConfigReader.Config.Name;

            #region [  Path  ]

            // This is the per-step folder, e.g. step Load run from D:\Run gives D:\Run\Logs\Load.
            var logPath = Path.Combine(path + "\\Logs\\", stepname);

            #endregion [  Path  ]

            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            if (cleanup)
            {
                FastConsole.WriteLine(UiStrings.DeletingGeneratedFiles);
                var files = Directory.GetFiles(logPath, "*.*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    FastConsole.WriteLine("   " + file);
                    File.Delete(file);
                }

                var runner = new ScriptRunner();
                runner.Clean(true);

                FastConsole.WriteLine("");
                FastConsole.WriteLine(UiStrings.Done);
                return;
            }
            else
            {
                // Without /cleanup, files left by the previous run are removed silently before the
                // new run writes its logs.
                var files = Directory.GetFiles(logPath, "*.*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    File.Delete(file);
                }
            }

            // The summary log and the error page sit directly in Logs and are not removed by the
            // deletes above. The verbose log goes in the per-step folder, which is emptied on each
            // run.
            Logger.FileLogFileName = Path.Combine(path + "\\Logs", stepname + ".log");
            Logger.VerboseFileLogFileName = Path.Combine(logPath, stepname + "_Verbose.log");
            Logger.ErrorLogFileName = Path.Combine(path + "\\Logs", stepname + "_Errors.htm");

            try
            {
                Logger.Start();

                var runner = new ScriptRunner();
                runner.Clean(false);

                runner.RunAsync(noUserValidation);

                FastConsole.WriteLine("");
            }
            finally
            {
                // Because Stop sits in a finally block, an exception from the runner still closes
                // the logs. The exception then propagates, and Done is not printed.
                Logger.Stop();
            }

            FastConsole.WriteLine(UiStrings.Done);
        }

        private static void ShowHelp()
        {
            // Usage appears in a Windows Forms message box, which blocks until the user dismisses
            // it.
            MessageBox.Show("Incorrect syntax:\n\n" +
                            "   SqlScripterCmd <stepname> [/cleanup] [/cs]\n" +
                            "   SqlScripterCmd [/validateIndexFiles]\n" +
                            "   /cleanup            Remove log files\n" +
                            "   /cs                 Use case sensitive file names\n" +
                            "   /Y                  Skip user validation\n" +
                            "   /validateIndexFiles Validate if the index files are correct\n");
        }

        #endregion Methods
    }
}
