/*
 * Gives each test its own temporary folder holding config.xml and Scripts/, runs the built
 * command-line program there under mono, and returns its printed output. The constructor writes
 * the config, Steps writes the migration plan, and Run reads whatever the folder then holds.
 * CreateDatabases recreates the named PostgreSQL databases, using the same Admin login the config
 * uses. Dispose removes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Npgsql;

namespace SqlScripter.Tests
{
    /// <summary>
    /// A temporary working folder with config.xml and Scripts/, in which the built SqlScripterCmd.exe
    /// runs under mono as a user starts it. Logins are the ones stubs/OleDb/start-server.sh makes.
    /// </summary>
    internal sealed class WorkFolder : IDisposable
    {
        /// <summary>
        /// Every password written or used here equals its login name, so Admin also logs in with
        /// the password scripter_admin.
        /// </summary>
        public const string Admin = "scripter_admin";
        public const string User = "scripter_user";
        /// <summary>A source login of null writes a source with no user: integrated security over this socket folder.</summary>
        public const string SocketFolder = "/var/run/postgresql";

        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no hyphens, so parallel instances never
        /// share a folder. The folder is only created by the first Write.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "scripter-" + Guid.NewGuid().ToString("N"));

        public WorkFolder(string databases = "<db name=\"one\" /><db name=\"two\" />", string settings = "",
            string sourceLogin = Admin, string sourcePassword = null, string targetLogin = Admin)
        {
            // The databases and settings arguments are raw XML fragments, inserted without
            // escaping. A null source login writes only the socket folder as the source name, with
            // no user or password. Otherwise, a null password falls back to the login name.
            Write("config.xml", "<configuration>" +
                (sourceLogin == null ? $"<source name=\"{SocketFolder}\" />"
                    : $"<source name=\"localhost\" user=\"{sourceLogin}\" password=\"{sourcePassword ?? sourceLogin}\" />") +
                $"<target name=\"localhost\" user=\"{targetLogin}\" password=\"{targetLogin}\" />" +
                $"<dbs>{databases}</dbs><settings>{settings}</settings></configuration>");
            Write("Scripts/Version.txt", "Test plan");
        }

        public void Steps(string steps)
        {
            // Each call overwrites Migration.xml, so only the last plan given is run.
            Write("Scripts/Migration.xml", "<steps name=\"Migration\">" + steps + "</steps>");
        }

        public void Write(string relativePath, string text)
        {
            var path = Path.Combine(Root, relativePath);
            // This creates any missing parent folders, so a path like "Scripts/Migration.xml"
            // works before Scripts exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public string Read(string relativePath)
        {
            return File.ReadAllText(Path.Combine(Root, relativePath));
        }

        public bool Exists(string relativePath)
        {
            // This is true for a file or a folder.
            return File.Exists(Path.Combine(Root, relativePath)) || Directory.Exists(Path.Combine(Root, relativePath));
        }

        /// <summary>
        /// Runs the program with these arguments and returns what it printed; a run that hangs is
        /// ended after a minute.
        /// </summary>
        public string Run(params string[] args)
        {
            var exe = Path.Combine(Path.GetDirectoryName(typeof(WorkFolder).Assembly.Location), "SqlScripterCmd.exe");
            // Each argument is wrapped in double quotes, so Run("a b") passes a single argument, a
            // b.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // This makes mono ignore case and accept backslashes in file paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Both pipes are drained before waiting. This keeps the child from blocking on a
                // full buffer.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                }
                // Stdout comes first, then stderr, not interleaved.
                return output.Result + error.Result;
            }
        }

        /// <summary>
        /// Makes these databases anew on the PostgreSQL stand-in.
        /// </summary>
        public static void CreateDatabases(params string[] names)
        {
            using (var connection = new NpgsqlConnection($"Host=localhost;Database=master;Username={Admin};Password={Admin}"))
            {
                connection.Open();
                foreach (var name in names)
                {
                    // WITH (FORCE) drops the database even while other sessions are connected to
                    // it. Names go into the SQL unquoted.
                    using (var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", connection))
                    {
                        command.ExecuteNonQuery();
                        command.CommandText = "CREATE DATABASE " + name;
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        public void Dispose()
        {
            // The delete is recursive and removes everything a run left behind.
            Directory.Delete(Root, true);
        }
    }
}
