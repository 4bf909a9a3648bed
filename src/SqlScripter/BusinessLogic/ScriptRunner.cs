/*
 * Runs the loaded steps in order. RunAsync prints a banner with Scripts\Version.txt, the two
 * servers and each database mapping. It then lists the steps whose handlers say they need
 * execution and, unless told to skip, asks for a Yes/No confirmation in a message box. Each listed
 * step then runs through PreExecute, Execute and PostExecute. Any false result or exception stops
 * the run and returns false. ReadConfig and ReadSteps must have filled ConfigReader before these
 * methods are called. Clean asks every step's handler to clean up.
 */
using System;
using System.IO;
using System.Windows.Forms;
using LogConsole;

namespace SqlScripter.BusinessLogic
{
    public class ScriptRunner
    {
        public bool RunAsync(bool skipUserValidation = false)
        {
            Logger.InformationAsync(new string('-', 70));
            // The path is relative to the current directory. A missing file throws before any step
            // runs.
            string version = File.ReadAllText(@"Scripts\Version.txt");
            FastConsole.WriteMultiLine(version);
            Logger.VerboseInformationAsync(version);
            Logger.InformationAsync("       {0} -----> {1}  {2}", ConfigReader.Config.Source.Name, ConfigReader.Config.Target.Name, Environment.MachineName);
            Logger.InformationAsync(new string('-', 70));

            // Source names are padded to the longest one so the arrows line up. With "A" and
            // "Sales", "A" becomes "A    ".
            int maxLen = 0;
            foreach (var db in ConfigReader.Config.Databases)
            {
                maxLen = Math.Max(maxLen, db.SourceName.Length);
            }
            foreach (var db in ConfigReader.Config.Databases)
            {
                // Only databases renamed on the target show an arrow.
                if (db.SourceName != db.TargetName)
                {
                    Logger.InformationAsync("       {0} -----> {1}", db.SourceName.PadRight(maxLen), db.TargetName);
                }
                else
                {
                    Logger.InformationAsync("       {0}", db.SourceName.PadRight(maxLen));
                }
            }

            Logger.InformationAsync(new string('-', 70));

            Logger.InformationAsync("");
            Logger.InformationAsync("");

            Logger.InformationAsync(string.Format(UiStrings.TheFollowingStepsAreAboutToRun, ConfigReader.StepsConfig.Name));
            // Numbering counts only the steps that will run. The list matches the later run only
            // if NeedsExecution answers the same both times.
            int count = 0;
            foreach (var step in ConfigReader.StepsConfig.Steps)
            {
                if (step.Handler.NeedsExecution(step))
                {
                    count++;
                    Logger.InformationAsync("      " + count.ToString("D2") + ".- " + step.Name);
                }
            }
            if (!skipUserValidation)
            {
                Logger.InformationAsync("");
                // The modal dialog blocks the run. Choosing No returns before any step executes.
                if (!ValidateYesNo(UiStrings.AreYouSureYouWantToContinue))
                {
                    Logger.ErrorAsync(UiStrings.ExecutionAborted);
                    return false;
                }
            }
            Logger.InformationAsync("");
            Logger.InformationAsync("");

            Logger.InformationAsync(DateTime.Now.ToLongDateString());
            count = 0;
            foreach (var step in ConfigReader.StepsConfig.Steps)
            {
                // The try also covers NeedsExecution. Any exception is logged with the step's
                // name, type, params and full stack text, and the remaining steps are skipped.
                try
                {
                    if (step.Handler.NeedsExecution(step))
                    {
                        count++;

                        Logger.InformationAsync(new string('-', 70));
                        Logger.InformationAsync(count.ToString("D2") + ".- " + step.Name);
                        Logger.InformationAsync("");
                        // Each phase runs only if the previous one returned true. Steps that
                        // already finished are not undone.
                        if (!step.Handler.PreExecute(step))
                        {
                            Logger.ErrorAsync(UiStrings.PreExecuteFailed, step.Name);
                            return false;
                        }
                        if (!step.Handler.Execute(step))
                        {
                            Logger.ErrorAsync(UiStrings.ExecuteFailed, step.Name);
                            return false;
                        }
                        if (!step.Handler.PostExecute(step))
                        {
                            Logger.ErrorAsync(UiStrings.PostExecuteFailed, step.Name);
                            return false;
                        }
                        Logger.InformationAsync("");
                        Logger.InformationAsync("");
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorAsync("{0} - {1} - {2}", step.Name, step.Type, step.Params);
                    Logger.ErrorAsync(ex.ToString());
                    return false;
                }
            }

            return true;
        }

        private static bool ValidateYesNo(string message)
        {
            // The dialog is titled with the steps configuration name.
            return MessageBox.Show(message, ConfigReader.StepsConfig.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Every step is cleaned, whether or not it needed execution. The console flag is passed to
        /// each handler unchanged.
        /// </summary>
        public void Clean(bool console)
        {
            foreach (var step in ConfigReader.StepsConfig.Steps)
            {
                step.Handler.Clean(step, console);
            }
        }
    }
}
