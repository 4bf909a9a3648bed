/*
 * Runs an external program from the Scripts\SupportTools folder as a step, either once or once per
 * configured database when the parameters contain a database placeholder. In the per-database
 * case, Execute fills a shared queue with one entry per database and starts worker threads. Each
 * worker takes entries under a lock until the queue is empty, and Execute waits for all of them.
 * Each run substitutes variables into the command line, starts the process and, depending on the
 * step, waits for it and relays its output to the logger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SqlScripter.BusinessEntity;

namespace SqlScripter.BusinessLogic.StepHandlers
{
	public class CommandLine : StepHandler
	{
		private readonly Queue<KeyValuePair<Step, Database>> workQueue = new Queue<KeyValuePair<Step, Database>>();

		public override bool Execute(Step step)
		{
			var forEachDb = HasForEachDb(step.Params);
			var commandLine = ReplaceVariablesInFileName(step.Params);

			if (!forEachDb)
				return ExecuteCommandAsync(null, commandLine, step.LogOutput && !step.Async, step.Async);

			int parallelism;
			// A logged step uses one worker. Otherwise -1 means three workers, 0 means one per
			// database, and any other value is used as given.
			if (step.LogOutput)
				parallelism = 1;
			else if (step.Parallelism == -1)
				parallelism = 3;
			else if (step.Parallelism == 0)
				parallelism = ConfigReader.Config.Databases.Count;
			else
				parallelism = step.Parallelism;

			// Spin up our worker threads
			Thread[] workers = new Thread[parallelism];
			for (int i = 0; i < parallelism; i++)
			{
				var thread = new Thread(Worker);
				workers[i] = thread;
			}

			// Fill up queue
			lock (workQueue)
			{
				foreach (var db in ConfigReader.Config.Databases)
				{
					workQueue.Enqueue(new KeyValuePair<Step, Database>(step, db));
				}
			}

			foreach (var worker in workers)
			{
				worker.Start();
			}

			foreach (var worker in workers)
			{
				worker.Join();
			}

			return true;
		}

		void Worker()
		{
			while (true)
			{
				KeyValuePair<Step, Database> pair;
				lock (workQueue)
				{
					if (workQueue.Count == 0)
						break;
					pair = workQueue.Dequeue();
				}
				var step = pair.Key;
				var db = pair.Value;

				// Here %db% takes the database's Name, while %sourceDb% and %targetDb% take its
				// source and target names.
				var commandLine = ReplaceVariablesInFileName(step.Params);
				commandLine = ReplaceVariableInFileName(commandLine, "db", db.Name);
				commandLine = ReplaceVariableInFileName(commandLine, "sourceDb", db.SourceName);
				commandLine = ReplaceVariableInFileName(commandLine, "targetDb", db.TargetName);

				// The result is ignored, so Execute returns true for the per-database case
				// regardless.
				ExecuteCommandAsync(db.Name, commandLine, step.LogOutput && !step.Async, step.Async);
			}
		}

		private bool ExecuteCommandAsync(string dbName, string commandLine, bool logOutput, bool async)
		{
			if (dbName == null)
				Logger.InformationAsync(UiStrings.ExecutingCommand);
			else
				Logger.InformationAsync(UiStrings.ExecutingCommandForDb, dbName);

			Logger.VerboseInformationAsync(commandLine);

			// Splits at the first space: the first word names the program under
			// Scripts\SupportTools, and the rest is passed as arguments. For example, "tool.exe -a
			// -b" runs Scripts\SupportTools\tool.exe with "-a -b".
			var commandLineParts = commandLine.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
			Process process = new Process();
			process.StartInfo.FileName = Path.Combine("Scripts", "SupportTools", commandLineParts[0]);
			if (commandLineParts.Length == 2)
				process.StartInfo.Arguments = commandLineParts[1];
			
			var outputHandler = new DataReceivedEventHandler(OutputDataReceivedAsync);
			var errorHandler = new DataReceivedEventHandler(ErrorDataReceived);

			if (logOutput)
			{
				// Redirecting output requires UseShellExecute to be false; the unlogged path
				// instead opens the program in its own normal window.
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.RedirectStandardError = true;

				process.OutputDataReceived += outputHandler;
				process.ErrorDataReceived += errorHandler;
			}
			else
			{
				process.StartInfo.UseShellExecute = true;
				process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
			}

			process.Start();

			// When async, the method returns right after starting; callers pass logOutput false
			// then, so no output reading begins.
			if (!async)
			{
				if (logOutput)
				{
					process.BeginOutputReadLine();
					process.BeginErrorReadLine();
				}

				process.WaitForExit();
			}

			if (logOutput)
			{
				process.OutputDataReceived -= outputHandler;
				process.ErrorDataReceived -= errorHandler;
			}

			if (!async)
			{
				if (dbName == null)
					Logger.InformationAsync(UiStrings.FinishedExecutingCommand);
				else
					Logger.InformationAsync(UiStrings.FinishedExecutingCommandForDb, dbName);
			}

			// Disposing the Process object releases its handle but does not end the started
			// program, so async programs keep running.
			process.Dispose();
			return true;
		}

		private void OutputDataReceivedAsync(object sender, DataReceivedEventArgs e)
		{
			string text = string.Empty;
			// A null Data marks the end of a stream and is logged as an empty line.
			if (e != null)
				text = e.Data ?? string.Empty;

			Logger.InformationAsync(text);
			Logger.VerboseInformationAsync(text);
		}

		private void ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			string text = string.Empty;
			if (e != null)
				text = e.Data ?? string.Empty;

			Logger.ErrorAsync(text);
			Logger.VerboseInformationAsync(text);
		}
	}
}
