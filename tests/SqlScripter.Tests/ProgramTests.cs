/*
 * Runs the built program in a WorkFolder, as a user would, for jobs and step types that touch no
 * database: index-file validation, CreateFolder, CommandLine, step flags, cleanup and an unknown
 * step type. Each test asserts on the console output and on which files and folders exist
 * afterward.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SqlScripter.Tests
{
    /// <summary>
    /// The jobs that need no database, run as a user runs them.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void ValidateIndexFilesCountsPartsAndMarksAMissingOne()
        {
            using (var folder = new WorkFolder())
            {
                // The blank line is skipped and Part2.sql still finds part2.sql, names matching
                // ignoring case, so good counts 2; bad lists two parts but part2.sql is missing,
                // which ValidateIndexFiles returns as -2 and the output shows as 2 files marked
                // invalid.
                folder.Write("Scripts/good/proc.split", "part1.sql\n\nPart2.sql\n");
                folder.Write("Scripts/good/part1.sql", "");
                folder.Write("Scripts/good/part2.sql", "");
                folder.Write("Scripts/bad/view.split", "part1.sql\npart2.sql\n");
                folder.Write("Scripts/bad/part1.sql", "");

                var output = folder.Run("/validateIndexFiles");

                Assert.Matches(@"good +2 files\n", output);
                Assert.Matches(@"bad +2 files \(INVALID INDEX FILE\)", output);
            }
        }

        [Fact]
        public void CreateFolderMakesOneFolderPerDatabaseUnderItsTargetName()
        {
            // %db% takes a database's targetName when it has one, uno here, and its name
            // otherwise, two.
            using (var folder = new WorkFolder("<db name=\"one\" targetName=\"uno\" /><db name=\"two\" />"))
            {
                folder.Steps("<step name=\"Folders\" type=\"CreateFolder\" params=\"Out/%db%\" />");

                folder.Run("Migration", "/Y");

                Assert.True(folder.Exists("Out/uno"));
                Assert.True(folder.Exists("Out/two"));
            }
        }

        [Fact]
        public void CommandLineRunsTheToolPerDatabaseAndLogsItsOutput()
        {
            using (var folder = new WorkFolder())
            {
                folder.Write("Scripts/SupportTools/greet.sh", "#!/bin/sh\necho \"tool saw $1\"\necho \"$1\" >> seen.txt\n");
                // The script is started as a program, so it needs the execute bit; WaitForExit
                // makes sure chmod is done before the run.
                Process.Start("chmod", "+x " + Path.Combine(folder.Root, "Scripts/SupportTools/greet.sh")).WaitForExit();
                folder.Steps("<step name=\"Greet\" type=\"CommandLine\" params=\"greet.sh %db%\" logOutput=\"true\" />" +
                             "<step name=\"Unlimited\" type=\"CommandLine\" params=\"greet.sh %db%\" parallelism=\"0\" />" +
                             "<step name=\"Next\" type=\"CreateFolder\" params=\"Reached\" />");

                folder.Run("Migration", "/Y");

                // logOutput sends the tool's output, echoed with $1 set to each database, into
                // Migration.log.
                var log = folder.Read("Logs/Migration.log");
                Assert.Contains("tool saw one", log);
                Assert.Contains("tool saw two", log);
                // parallelism 0 runs one tool per database, then the run goes on.
                Assert.Equal(new[] { "one", "one", "two", "two" }, File.ReadAllLines(Path.Combine(folder.Root, "seen.txt")).OrderBy(line => line));
                Assert.True(folder.Exists("Reached"));
            }
        }

        [Fact]
        public void StepWhoseFlagsDoNotHoldIsNeitherListedNorRun()
        {
            using (var folder = new WorkFolder(settings: "<add key=\"skipHidden\" value=\"true\" />"))
            {
                // skipHidden is true, so !skipHidden fails, the step is left out of the list and
                // the shown step takes number 01.
                folder.Steps("<step name=\"Hidden folder\" type=\"CreateFolder\" params=\"Hidden\" flags=\"!skipHidden\" />" +
                             "<step name=\"Shown folder\" type=\"CreateFolder\" params=\"Shown\" />");

                var output = folder.Run("Migration", "/Y");

                Assert.DoesNotContain("Hidden folder", output);
                Assert.False(folder.Exists("Hidden"));
                Assert.Contains("01.- Shown folder", output);
                Assert.True(folder.Exists("Shown"));
            }
        }

        [Fact]
        public void CleanupDeletesTheStepLogsAndSqlOutputFiles()
        {
            using (var folder = new WorkFolder())
            {
                folder.Steps("<step name=\"Folder\" type=\"CreateFolder\" params=\"Out\" />" +
                             "<step name=\"Report\" type=\"Sql\" params=\"Scripts/report.sql -> Out/report_%db%.txt\" flags=\"never\" />");
                folder.Run("Migration", "/Y");
                // The test writes Report's output file itself, as Scripts/report.sql is never
                // written; cleanup must still delete Out/report_one.txt, the file the step's
                // params give for database one.
                folder.Write("Out/report_one.txt", "old report");
                Assert.True(folder.Exists("Logs/Migration/Migration_Verbose.log"));

                folder.Run("Migration", "/cleanup");

                Assert.False(folder.Exists("Logs/Migration/Migration_Verbose.log"));
                Assert.False(folder.Exists("Out/report_one.txt"));
            }
        }

        [Fact]
        public void UnknownStepTypeIsReportedAndNothingRuns()
        {
            using (var folder = new WorkFolder())
            {
                // The unknown type is reported with the step's name, and not even the CreateFolder
                // step before it runs nor is a Logs folder made, so the steps are checked before
                // any runs.
                folder.Steps("<step name=\"Folder\" type=\"CreateFolder\" params=\"Out\" />" +
                             "<step name=\"Mystery\" type=\"Teleport\" />");

                var output = folder.Run("Migration", "/Y");

                Assert.Contains("Mystery - Teleport", output);
                Assert.False(folder.Exists("Out"));
                Assert.False(folder.Exists("Logs"));
            }
        }
    }
}
