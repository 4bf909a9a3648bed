/*
 * Calls the program's classes directly for the rules the jobs rest on: step flags, the
 * leading-comment skip in SqlStartWith, FolderManager's name matching, and how Logger and
 * FileLogger write their files. ConfigReader.Config, FolderManager.IsCaseSensitive and the log
 * file names are static, so each test sets what it needs, and the FolderManager test puts its
 * switch back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SqlScripter.BusinessEntity;
using SqlScripter.BusinessLogic;
using SqlScripter.BusinessLogic.StepHandlers;
using Xunit;

namespace SqlScripter.Tests
{
    /// <summary>
    /// The rules the jobs rest on, called in the program's own assembly.
    /// </summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("on and yes", true)]
        [InlineData("on AND off", false)]
        [InlineData("on,missing", false)]
        [InlineData("on;yes", true)]
        [InlineData("!on", false)]
        [InlineData("not yes", true)]
        public void NeedsExecutionHoldsWhenEveryFlagHolds(string flags, bool expected)
        {
            // NeedsExecution reads the flags against these static settings, looked up ignoring
            // case; per the cases, "True" and "anything" hold while "false" and a key not set do
            // not, and "and" in either case, a comma or a semicolon joins flags while ! negates
            // one.
            ConfigReader.Config = new Config
            {
                Settings = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
                {
                    { "on", "True" }, { "yes", "anything" }, { "off", "false" },
                },
            };

            Assert.Equal(expected, new CreateFolder().NeedsExecution(new Step { Name = "s", Flags = flags }));
        }

        /// <summary>
        /// The first case needs no skipping; the second has spaces, a -- line, a multi-line block
        /// and a tab before lowercase use; an unclosed block swallows the rest; a -- after code is
        /// not leading and is not skipped.
        /// </summary>
        [Theory]
        [InlineData("USE [db]", true)]
        [InlineData("  -- header\n/* block\n comment */\n\tuse x", true)]
        [InlineData("/* unclosed use x", false)]
        [InlineData("SELECT 1 -- USE x", false)]
        public void SqlStartWithSkipsLeadingComments(string sql, bool expected)
        {
            Assert.Equal(expected, SqlUtil.SqlStartWith(sql, "USE "));
        }

        [Fact]
        public void FolderManagerMatchesNamesIgnoringCaseUnlessCaseSensitive()
        {
            var root = Path.Combine(Path.GetTempPath(), "folders-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "Scripts"));
            File.WriteAllText(Path.Combine(root, "Scripts", "b.SQL"), "b");
            File.WriteAllText(Path.Combine(root, "Scripts", "A.sql"), "a");
            File.WriteAllText(Path.Combine(root, "Scripts", "c.txt"), "c");
            try
            {
                // Case-insensitive: the lowercase scripts folder, written with a backslash,
                // resolves to Scripts, *.sql takes b.SQL but not c.txt, and A.sql sorts before
                // b.SQL ignoring case; B.sql reads b.SQL's text.
                FolderManager.IsCaseSensitive = false;
                Assert.Equal(new[] { "A.sql", "b.SQL" }, Array.ConvertAll(FolderManager.GetFiles(root + "\\scripts", "*.sql", SearchOption.TopDirectoryOnly), Path.GetFileName));
                Assert.Equal("b", FolderManager.ReadAllText(root + "\\SCRIPTS\\B.sql", false));
                Assert.Null(FolderManager.ReadAllText(root + "/Scripts/none.sql", false));
                Assert.Throws<FileNotFoundException>(() => FolderManager.ReadAllText(root + "/Scripts/none.sql", true));

                // Case-sensitive: *.sql no longer matches b.SQL, B.sql is not found, and no folder
                // is named scripts, so GetFiles throws DirectoryNotFoundException.
                FolderManager.IsCaseSensitive = true;
                Assert.Equal(new[] { "A.sql" }, Array.ConvertAll(FolderManager.GetFiles(root + "/Scripts", "*.sql", SearchOption.TopDirectoryOnly), Path.GetFileName));
                Assert.Null(FolderManager.ReadAllText(root + "/Scripts/B.sql", false));
                Assert.Throws<DirectoryNotFoundException>(() => FolderManager.GetFiles(root + "/scripts", "*.sql", SearchOption.TopDirectoryOnly));
            }
            finally
            {
                // The switch is static, so it is put back for the tests that follow.
                FolderManager.IsCaseSensitive = false;
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public async Task LoggerStopsWhenAScriptLogCannotBeWritten()
        {
            var folder = Path.Combine(Path.GetTempPath(), "logger-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                Logger.FileLogFileName = Path.Combine(folder, "run.log");
                Logger.VerboseFileLogFileName = Path.Combine(folder, "run_Verbose.log");
                Logger.ErrorLogFileName = Path.Combine(folder, "run_Errors.htm");
                // The script logs go under Logs/<name>/, which does not exist here.
                ConfigReader.Config = new Config { Name = Path.GetFileName(folder) + "/none" };
                Logger.Start();
                Logger.LogFileAsync("Scripts/a.sql", "batch 1", "SELECT 1");
                Logger.LogFileAsync("Scripts/a.sql", "batch 2", "SELECT 2");
                Logger.InformationAsync("after the failed write");

                // Stop runs on its own task so that a hang shows as the 30-second delay winning;
                // the message queued after the failed writes must still reach run.log.
                var stop = Task.Run(() => Logger.Stop());
                Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(30000)));
                Assert.Contains("after the failed write", File.ReadAllText(Logger.FileLogFileName));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void FileLoggerWritesTimedActionLinesToOneFile()
        {
            var folder = Path.Combine(Path.GetTempPath(), "filelogger-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The folder is not created beforehand; StartLogger must leave exactly one file in
                // it, as Single checks.
                FileLogger.StartLogger(folder);
                var copy = FileLogger.LogActionInProgress("Copy tables");
                FileLogger.LogActionResult(copy, 1234);
                FileLogger.LogInfo("Halfway");
                FileLogger.LogActionInProgress("sales", "Load rows");
                FileLogger.StopLogger();

                var lines = File.ReadAllLines(Directory.GetFiles(folder).Single());
                // Five lines: the action's start, its result with 1234 shown as 1,234 and the
                // elapsed ms, the info line, the sales action with its prefix, and an Unfinished
                // line for the action that got no result before StopLogger.
                Assert.Equal(5, lines.Length);
                Assert.Matches(@"^\d\d:\d\d:\d\d Copy tables$", lines[0]);
                Assert.Matches(@"^\d\d:\d\d:\d\d Copy tables +:  1,234 \(\d+ ms\)$", lines[1]);
                Assert.EndsWith(" Halfway", lines[2]);
                Assert.EndsWith(" sales: Load rows", lines[3]);
                Assert.Matches(@" Load rows +: Unfinished \(\d+ ms\)$", lines[4]);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
