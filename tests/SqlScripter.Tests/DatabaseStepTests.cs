using System.IO;
using Xunit;

namespace SqlScripter.Tests
{
    /// <summary>
    /// The database steps against the PostgreSQL stand-in that stubs/OleDb/start-server.sh starts.
    /// </summary>
    public class DatabaseStepTests
    {
        /// <summary>
        /// Each case gives the source login, its password, the check's params, whether the run goes
        /// on to Next and a text the output must hold. A non-sysadmin user stops the run unless
        /// ignoreSourceSysadminError = true, which still prints the message; a wrong password fails
        /// with PostgreSQL's 28P01; a null login connects over the socket folder with integrated
        /// security.
        /// </summary>
        [Theory]
        [InlineData(WorkFolder.Admin, null, "", true, "Connecting to server [localhost] using user [scripter_admin] ...  Ok")]
        [InlineData(WorkFolder.User, null, "", false, "The user provided is not in the SysAdmin Role")]
        [InlineData(WorkFolder.User, null, "ignoreSourceSysadminError = true", true, "The user provided is not in the SysAdmin Role")]
        [InlineData(WorkFolder.Admin, "wrong", "", false, "Error connection to server: 28P01: password authentication failed")]
        [InlineData(null, null, "", true, "Connecting to server [" + WorkFolder.SocketFolder + "] using integrated security")]
        public void TestConnectivityNeedsBothLoginsToBeSysadmin(string sourceLogin, string sourcePassword, string parameters, bool passes, string message)
        {
            using (var folder = new WorkFolder(sourceLogin: sourceLogin, sourcePassword: sourcePassword))
            {
                folder.Steps($"<step name=\"Check\" type=\"TestConnectivity\" params=\"{parameters}\" />" +
                             "<step name=\"Next\" type=\"CreateFolder\" params=\"Reached\" />");

                var output = folder.Run("Migration", "/Y");

                Assert.Contains(message, output);
                Assert.Equal(passes, folder.Exists("Reached"));
            }
        }

        [Fact]
        public void SqlStepRunsAFolderOfScriptsPerDatabaseIntoItsOutputFile()
        {
            // The two target databases are created before the run; the scripts then make their
            // tables inside them.
            WorkFolder.CreateDatabases("sst_sql_one", "sst_sql_two");
            using (var folder = new WorkFolder("<db name=\"one\" targetName=\"sst_sql_one\" /><db name=\"two\" targetName=\"sst_sql_two\" />",
                "<add key=\"Prefix\" value=\"pre\" />"))
            {
                // Batches split on GO lines in either case, and $(Prefix) takes the setting's
                // value pre, so in database one the first row reads pre-sst_sql_one.
                folder.Write("Scripts/Load/01_items.sql", "CREATE TABLE item (name text)\nGO\nINSERT INTO item VALUES ('$(Prefix)-' || current_database()), ('$(Prefix)-second')\ngo\n");
                folder.Write("Scripts/Load/02_list.sql", "SELECT name, 'second column' FROM item ORDER BY name\nGO\nSELECT 'last'\n");
                folder.Write("Scripts/notice.sql", "DO $$ BEGIN RAISE NOTICE 'notice from %', current_database(); END $$");
                folder.Write("Scripts/sessions.sql", "SELECT count(*) FROM pg_stat_activity WHERE application_name = 'SQL Migration' AND datname = current_database()");
                folder.Steps("<step name=\"Load\" type=\"Sql\" params=\"Scripts/Load/*.sql -> Out_%db%.txt\" />" +
                             "<step name=\"Notice\" type=\"Sql\" params=\"Scripts/notice.sql\" />" +
                             "<step name=\"Sessions\" type=\"Sql\" params=\"Scripts/sessions.sql -> Sessions_%db%.txt\" />");

                folder.Run("Migration", "/Y");

                // All batches of the folder's scripts go into one file per database, %db% giving
                // Out_one.txt; only the first column is expected, and ORDER BY name puts
                // pre-second before pre-sst_sql_one since e sorts before s.
                Assert.Equal(new[] { "pre-second", "pre-sst_sql_one", "last" }, File.ReadAllLines(Path.Combine(folder.Root, "Out_one.txt")));
                Assert.Equal(new[] { "pre-second", "pre-sst_sql_two", "last" }, File.ReadAllLines(Path.Combine(folder.Root, "Out_two.txt")));
                // The Notice step has no output file; the text of its RAISE NOTICE, raised while
                // connected to master, is expected in the verbose log.
                Assert.Contains("notice from master", folder.Read("Logs/Migration/Migration_Verbose.log"));
                // The Load step's sessions ended with it: only the counting session is left.
                Assert.Equal(new[] { "1" }, File.ReadAllLines(Path.Combine(folder.Root, "Sessions_one.txt")));
            }
        }

        [Fact]
        public void PerDatabaseScriptOpeningWithUseMasterRunsOnMaster()
        {
            using (var folder = new WorkFolder())
            {
                // The script opens in each target database, then its first batch, USE master,
                // moves the connection, so the second batch reports master for both one and two.
                folder.Write("Scripts/where.sql", "USE master\nGO\nSELECT current_database()\n");
                folder.Steps("<step name=\"Where\" type=\"Sql\" params=\"Scripts/where.sql -> Where_%db%.txt\" />");

                folder.Run("Migration", "/Y");

                Assert.Equal(new[] { "master" }, File.ReadAllLines(Path.Combine(folder.Root, "Where_one.txt")));
                Assert.Equal(new[] { "master" }, File.ReadAllLines(Path.Combine(folder.Root, "Where_two.txt")));
            }
        }

        [Fact]
        public void FailedBatchUnderContinueOnErrorIsReportedAndTheRunGoesOn()
        {
            WorkFolder.CreateDatabases("sst_err_one");
            using (var folder = new WorkFolder("<db name=\"one\" targetName=\"sst_err_one\" />"))
            {
                // Square-bracket names, which SQL Server accepts, are a syntax error in
                // PostgreSQL, so the view's batch fails.
                folder.Write("Scripts/Views/broken.sql", "CREATE VIEW [dbo].[v_broken] AS SELECT 1\nGO\n");
                folder.Steps("<step name=\"Views\" type=\"Sql\" params=\"Scripts/Views/*.sql -> Out_%db%.txt\" continueOnError=\"true\" />" +
                             "<step name=\"Next\" type=\"CreateFolder\" params=\"Reached\" />");

                folder.Run("Migration", "/Y");

                // The error report gets one HTML row for the failure: database, object type and
                // name matching the CREATE statement, then PostgreSQL's code and message;
                // continueOnError lets Next still run.
                Assert.Contains("<tr><td>sst_err_one</td><td>VIEW</td><td>[dbo].[v_broken]</td><td>42601: syntax error", folder.Read("Logs/Migration_Errors.htm"));
                Assert.True(folder.Exists("Reached"));
            }
        }

        [Fact]
        public void RetryErrorsRerunsFailedScriptsAndKeepsTheRetryFilesInStep()
        {
            WorkFolder.CreateDatabases("sst_retry_one", "sst_retry_two", "sst_retry_source");
            using (var folder = new WorkFolder("<db name=\"one\" sourceName=\"sst_retry_source\" targetName=\"sst_retry_one\" />" +
                "<db name=\"two\" sourceName=\"sst_retry_source\" targetName=\"sst_retry_two\" />"))
            {
                // In database one a_view fails at first, since b_table runs after it, and c_broken
                // fails on every try; two's scripts all succeed, and a stale RETRY_ERRORS file
                // sits under Scripts/[two].
                folder.Write("Scripts/one/a_view.sql", "CREATE VIEW later_view AS SELECT n FROM later_table");
                folder.Write("Scripts/one/b_table.sql", "CREATE TABLE later_table (n integer)");
                folder.Write("Scripts/one/c_broken.sql", "SELECT n FROM no_such_table");
                folder.Write("Scripts/two/a_fine.sql", "SELECT 1");
                folder.Write("Scripts/[two]/RETRY_ERRORS.sql", "--left by an earlier run");
                // A source script is retried on the source server, in its source database.
                folder.Write("Scripts/source_one/a_view.sql", "CREATE VIEW source_view AS SELECT n FROM source_table");
                folder.Write("Scripts/source_one/b_table.sql", "CREATE TABLE source_table (n integer)");
                folder.Write("Scripts/source_two/a_fine.sql", "SELECT 1");
                folder.Steps("<step name=\"Objects\" type=\"Sql\" params=\"Scripts/%db%/*.sql\" continueOnError=\"true\" />" +
                             "<step name=\"Source objects\" type=\"Sql\" params=\"Scripts/source_%db%/*.sql\" continueOnError=\"true\" />" +
                             "<step name=\"Retry\" type=\"Sql\" params=\"RETRY_ERRORS\" continueOnError=\"true\" />");

                folder.Run("Migration", "/Y");

                // After the Retry step, one's retry file keeps only the script that still fails:
                // later_view, whose table exists by then, and source_view, rerun on the source,
                // are gone, as is two's stale file.
                var retry = folder.Read("Scripts/[one]/RETRY_ERRORS.sql");
                Assert.Contains("no_such_table", retry);
                Assert.DoesNotContain("later_view", retry);
                Assert.DoesNotContain("source_view", retry);
                Assert.False(folder.Exists("Scripts/[two]/RETRY_ERRORS.sql"));
            }
        }

        [Fact]
        public void ScriptWithAnUnsetVariableIsRefused()
        {
            using (var folder = new WorkFolder())
            {
                // $(Unset) names no setting in the work folder's config, so the script is refused:
                // no output file is written and the run stops before Next.
                folder.Write("Scripts/vars.sql", "SELECT '$(Unset)'");
                folder.Steps("<step name=\"Vars\" type=\"Sql\" params=\"Scripts/vars.sql -> Out.txt\" />" +
                             "<step name=\"Next\" type=\"CreateFolder\" params=\"Reached\" />");

                var output = folder.Run("Migration", "/Y");

                Assert.Contains("Missing variable configuration: $(Unset)", output);
                Assert.False(folder.Exists("Out.txt"));
                Assert.False(folder.Exists("Reached"));
            }
        }

        [Fact]
        public void SourcePrefixedScriptRunsOnTheSourceServer()
        {
            // The source login is the non-admin user, so current_user tells the source and target
            // sessions apart.
            using (var folder = new WorkFolder(sourceLogin: WorkFolder.User))
            {
                folder.Write("Scripts/source_who.sql", "SELECT current_user");
                folder.Write("Scripts/who.sql", "SELECT current_user");
                folder.Steps("<step name=\"Source\" type=\"Sql\" params=\"Scripts/source_who.sql -> source.txt\" />" +
                             "<step name=\"Target\" type=\"Sql\" params=\"Scripts/who.sql -> target.txt\" />");

                folder.Run("Migration", "/Y");

                // Trim drops a leading byte order mark and the line end that the output file may
                // hold around the single value.
                Assert.Equal(WorkFolder.User, folder.Read("source.txt").Trim('\uFEFF', '\r', '\n'));
                Assert.Equal(WorkFolder.Admin, folder.Read("target.txt").Trim('\uFEFF', '\r', '\n'));
            }
        }
    }
}
