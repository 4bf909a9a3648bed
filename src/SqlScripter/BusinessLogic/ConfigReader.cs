/*
 * Loads the run's XML configuration and its step list into static state that the rest of the
 * program reads. ReadConfig must run first. It deserializes the Config, copies its XML settings
 * into a dictionary that ignores case, labels the two servers, and adds a RootPath entry taken
 * from the config file's folder. ReadSteps then deserializes the steps and copies their name onto
 * Config. It also binds each step to a StepHandler found by reflection over the executing
 * assembly, matched by handler Name without regard to case. GetServerDbName picks a database's
 * source or target name for a given server.
 */
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System;
using System.Reflection;
using SqlScripter.BusinessEntity;

namespace SqlScripter.BusinessLogic
{
    public static class ConfigReader
    {
        public static Config Config { get; set; }

        public static StepConfiguration StepsConfig { get; set; }

        public static string GetServerDbName(ServerConnectionInfo server, Database db)
        {
            // This compares references, so the argument must be the very Config.Target instance.
            // An equal but separate object gets the source name.
            if (server == ConfigReader.Config.Target)
            {
                return db.TargetName;
            }
            else
            {
                return db.SourceName;
            }
        }

        public static void ReadConfig(string path)
        {
            // Read XML Config File
            var root = new XmlSerializer(typeof(Config));
            Config config;
            using (var reader = new StreamReader(path))
            {
                config = (Config)root.Deserialize(reader);
            }
            // Keys ignore case, so two XML settings whose keys differ only by case make Add throw.
            config.Settings = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var item in config.XmlSettings)
            {
                config.Settings.Add(item.Key, item.Value);
            }
            config.Source.GenericName = "Source";
            config.Target.GenericName = "Target";

            // This is added after the XML settings, so an XML setting already named RootPath (in
            // any case) makes this Add throw.
            config.Settings.Add("RootPath", Path.GetDirectoryName(path));

            Config = config;
        }

        public static bool ReadSteps(string path)
        {
            var stepHandlers = LoadHandlers();

            // Read XML Steps File
            var sSer = new XmlSerializer(typeof(StepConfiguration));
            if (!File.Exists(path))
            {
                LogConsole.FastConsole.ForegroundColor = ConsoleColor.Red;
                LogConsole.FastConsole.WriteLine("Path not found: " + path);
                LogConsole.FastConsole.ForegroundColor = ConsoleColor.Gray;
                return false;
            }
            StepConfiguration stepsConfig;
            using (var reader = new StreamReader(path))
            {
                stepsConfig = (StepConfiguration)sSer.Deserialize(reader);
            }

            StepsConfig = stepsConfig;

            // Config must already be set by ReadConfig, or this line throws a
            // NullReferenceException.
            Config.Name = stepsConfig.Name;

            foreach (var step in stepsConfig.Steps)
            {
                // The first step with an unknown Type ends the method with false. By then
                // StepsConfig is already replaced, and the earlier steps already have their
                // handlers bound.
                if (!stepHandlers.TryGetValue(step.Type, out var handler))
                {
                    LogConsole.FastConsole.ForegroundColor = ConsoleColor.Red;
                    LogConsole.FastConsole.WriteLine("    " + step.Name + " - " + step.Type);
                    LogConsole.FastConsole.ForegroundColor = ConsoleColor.Gray;
                    return false;
                }
                step.Handler = handler;

                // A handler that needs a password requires the step to carry Params.
                if (step.Params == null && step.Handler.NeedsPassword)
                {
                    LogConsole.FastConsole.ForegroundColor = ConsoleColor.Red;
                    LogConsole.FastConsole.WriteLine("    " + step.Name + " - " + step.Type + " - params");
                    LogConsole.FastConsole.ForegroundColor = ConsoleColor.Gray;
                    return false;
                }
            }
            return true;
        }

        private static Dictionary<string, StepHandler> LoadHandlers()
        {
            var s = new Dictionary<string, StepHandler>(StringComparer.InvariantCultureIgnoreCase);
            Type[] types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (var type in types)
            {
                // IsSubclassOf also matches indirect subclasses. Every match must be creatable
                // through a public parameterless constructor, or CreateInstance throws.
                if (type.IsSubclassOf(typeof(StepHandler)))
                {
                    AddHandler(s, (StepHandler)Activator.CreateInstance(type));
                }
            }
            return s;
        }

        private static void AddHandler(Dictionary<string, StepHandler> stepHandlers, StepHandler handler)
        {
            // Two handlers with the same Name, ignoring case, make Add throw ArgumentException.
            stepHandlers.Add(handler.Name, handler);
        }
    }
}
