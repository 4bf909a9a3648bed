/*
 * Creates the folder named by the step parameters, or one folder per configured database when they
 * hold a database placeholder, logging for each whether it already existed.
 */
using System.IO;
using SqlScripter.BusinessEntity;

namespace SqlScripter.BusinessLogic.StepHandlers
{
	public class CreateFolder : StepHandler
	{
		public override bool Execute(Step step)
		{
			var forEachDb = HasForEachDb(step.Params);
			var newFolder = ReplaceVariablesInFileName(step.Params);

			if (forEachDb)
			{
				foreach (var db in ConfigReader.Config.Databases)
				{
					// Here %db% takes the database's target name.
					var path = ReplaceVariableInFileName(newFolder, "db", db.TargetName);
					if (!this.Create(path))
						return false;
				}
			}
			else
			{
				this.Create(newFolder);
			}

			return true;
		}

		private bool Create(string folder)
		{
			if (Directory.Exists(folder))
			{
				Logger.PartialInformationAsync(folder);
				Logger.ResultAsync(UiStrings.FolderExists);
			}
			else
			{
				Logger.PartialInformationAsync(folder);
				// Failures throw from CreateDirectory, so Create itself only ever returns true.
				Directory.CreateDirectory(folder);
				Logger.ResultAsync(UiStrings.CreatingFolder);
			}

			return true;
		}
	}
}
