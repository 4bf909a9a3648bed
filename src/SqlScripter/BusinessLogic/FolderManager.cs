using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlScripter.BusinessLogic
{
    /// <summary>
    /// File access for script and index files. Names match ignoring case, as on Windows, unless
    /// IsCaseSensitive is set (/cs), on every platform; paths may be written with \ or /.
    /// </summary>
    public static class FolderManager
    {
        public static bool IsCaseSensitive { get; set; }

        private static StringComparison NameComparison
        {
            get { return IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase; }
        }

        /// <summary>
        /// The files under path whose names match searchPattern (* and ?), in name order.
        /// </summary>
        public static string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            // A pattern may still hold folders when the caller could not split a \ path.
            var fullPattern = Path.Combine(path, searchPattern).Replace('\\', '/');
            var folder = Resolve(Path.GetDirectoryName(fullPattern));
            if (folder == null || !Directory.Exists(folder))
            {
                throw new DirectoryNotFoundException(path);
            }
            var options = IsCaseSensitive ? RegexOptions.CultureInvariant : RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;
            var regex = new Regex("^" + Regex.Escape(Path.GetFileName(fullPattern)).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", options);
            return Directory.GetFiles(folder, "*", searchOption)
                .Where(f => regex.IsMatch(Path.GetFileName(f)))
                .OrderBy(f => f, IsCaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// The file's text; null when there is no such file, unless throwIfMissing.
        /// </summary>
        public static string ReadAllText(string path, bool throwIfMissing)
        {
            var file = FindFile(path);
            if (file == null)
            {
                if (throwIfMissing)
                {
                    throw new FileNotFoundException(string.Format(UiStrings.FileNotFound, path), path);
                }
                return null;
            }
            return File.ReadAllText(file);
        }

        /// <summary>
        /// Each *.split file in folder lists the part files of one split script, one name a line,
        /// relative to folder. Returns how many part files are listed, negated when any is missing.
        /// </summary>
        public static int ValidateIndexFiles(string folder)
        {
            var count = 0;
            var valid = true;
            foreach (var indexFile in GetFiles(folder, "*.split", SearchOption.TopDirectoryOnly))
            {
                foreach (var line in File.ReadAllLines(indexFile))
                {
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }
                    count++;
                    if (FindFile(Path.Combine(folder, line.Trim())) == null)
                    {
                        valid = false;
                    }
                }
            }
            return valid ? count : -count;
        }

        private static string FindFile(string path)
        {
            var file = Resolve(path);
            return file != null && File.Exists(file) ? file : null;
        }

        /// <summary>
        /// The path as it stands on disk, each part matched by name; null when a part is missing.
        /// </summary>
        private static string Resolve(string path)
        {
            path = path.Replace('\\', '/');
            var current = Path.GetPathRoot(path);
            foreach (var part in path.Substring(current.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parent = current.Length == 0 ? "." : current;
                if (part == "." || part == ".." || !Directory.Exists(parent))
                {
                    current = Path.Combine(current, part);
                    continue;
                }
                var names = Directory.GetFileSystemEntries(parent).Select(Path.GetFileName).ToList();
                var name = names.FirstOrDefault(n => n == part) ?? names.FirstOrDefault(n => string.Equals(n, part, NameComparison));
                if (name == null)
                {
                    return null;
                }
                current = Path.Combine(current, name);
            }
            return current.Length == 0 ? "." : current;
        }
    }
}
