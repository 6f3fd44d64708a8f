// Stand-in for the IDE add-in host: opens a solution from a .sln on disk and raises SolutionOpened, keeps
// solution parameters in a file beside the .sln and plug-in settings in a folder it is given.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SAL.Flatbed;

namespace SAL.EnvDTE
{
    public class SolutionHost : IHostAddIn, IPlugins
    {
        private const string SolutionFolderKind = "2150E333-8FDC-42A3-9474-1A3956D46DE8";
        private static readonly Regex ProjectLine = new Regex(
            @"^Project\(""\{(?<kind>[^}]+)\}""\)\s*=\s*""(?<name>[^""]*)""\s*,\s*""(?<path>[^""]*)""", RegexOptions.Multiline);
        private static readonly string[] FileItemNames = { "Compile", "Content", "None", "EmbeddedResource" };

        private readonly string _settingsFolder;

        public event EventHandler SolutionOpened;

        public ISolution Solution { get; private set; }

        public IPlugins Plugins
        {
            get { return this; }
        }

        private string ParametersFile
        {
            get { return Solution.SolutionFile + ".params"; }
        }

        public SolutionHost(string settingsFolder)
        {
            _settingsFolder = settingsFolder;
        }

        public void OpenSolution(string solutionFile)
        {
            solutionFile = Path.GetFullPath(solutionFile);
            var folder = Path.GetDirectoryName(solutionFile);
            var projects = new List<ISolutionProject>();

            foreach (Match line in ProjectLine.Matches(File.ReadAllText(solutionFile)))
            {
                var name = line.Groups["name"].Value;

                if (String.Equals(line.Groups["kind"].Value, SolutionFolderKind, StringComparison.OrdinalIgnoreCase))
                    projects.Add(new SolutionProject(ProjectKind.vsProjectItemKindSolutionItems, null, name, new ISolutionItem[0]));
                else
                {
                    var projectFile = FullPath(folder, line.Groups["path"].Value);
                    projects.Add(new SolutionProject(ProjectKind.Project, projectFile, name, ReadItems(projectFile)));
                }
            }

            Solution = new Solution(solutionFile, projects);
            SolutionOpened?.Invoke(this, EventArgs.Empty);
        }

        public object GetSolutionParameter(string name)
        {
            ReadValues(ParametersFile).TryGetValue(name, out var value);
            return value;
        }

        public void SetSolutionParameter(string name, object value)
        {
            var values = ReadValues(ParametersFile);

            if (value == null)
                values.Remove(name);
            else
                values[name] = value.ToString();
            WriteValues(ParametersFile, values);
        }

        public ISettingsProvider Settings(IPlugin plugin)
        {
            return new SettingsProvider(Path.Combine(_settingsFolder, plugin.GetType().Assembly.GetName().Name + ".settings"), plugin);
        }

        /// <summary>
        /// The project's top-level tree items. A file shows at its Link, else at its Include when that lies
        /// inside the project folder, else at its file name.
        /// </summary>
        private static IEnumerable<ISolutionItem> ReadItems(string projectFile)
        {
            var projectFolder = Path.GetDirectoryName(projectFile);
            var root = new SolutionItem(ProjectItemKind.MODEL_FOLDER, projectFolder, null, null);

            foreach (var element in XDocument.Load(projectFile).Descendants().Where(e => FileItemNames.Contains(e.Name.LocalName)))
            {
                var include = (string) element.Attribute("Include");
                if (include == null) continue;

                var filePath = FullPath(projectFolder, include);
                var treePath = (string) element.Attribute("Link")
                    ?? (string) element.Elements().FirstOrDefault(e => e.Name.LocalName == "Link")
                    ?? (filePath.StartsWith(projectFolder + Path.DirectorySeparatorChar)
                        ? filePath.Substring(projectFolder.Length + 1)
                        : Path.GetFileName(filePath));
                var names = treePath.Split('\\', '/');
                var parent = root;

                foreach (var name in names.Take(names.Length - 1))
                {
                    parent = parent.Children.FirstOrDefault(i => i.KindType == ProjectItemKind.MODEL_FOLDER && i.Name == name)
                        ?? parent.Add(new SolutionItem(ProjectItemKind.MODEL_FOLDER, Path.Combine(parent.FilePath, name), name, parent));
                }
                parent.Add(new SolutionItem(ProjectItemKind.PROJECT_FILE, filePath, names.Last(), parent));
            }

            return root.Items;
        }

        // Paths in .sln and project files are written with backslashes.
        private static string FullPath(string folder, string path)
        {
            return Path.GetFullPath(Path.Combine(folder, path.Replace('\\', Path.DirectorySeparatorChar)));
        }

        private static Dictionary<string, string> ReadValues(string file)
        {
            return File.Exists(file)
                ? File.ReadAllLines(file).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1])
                : new Dictionary<string, string>();
        }

        private static void WriteValues(string file, Dictionary<string, string> values)
        {
            File.WriteAllLines(file, values.Select(p => p.Key + "=" + p.Value));
        }

        private class SettingsProvider : ISettingsProvider
        {
            private readonly string _file;
            private readonly IPlugin _plugin;

            public SettingsProvider(string file, IPlugin plugin)
            {
                _file = file;
                _plugin = plugin;
            }

            public void LoadAssemblyParameters(object settings)
            {
                foreach (var value in ReadValues(_file))
                {
                    var property = settings.GetType().GetProperty(value.Key);
                    property?.SetValue(settings, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value.Value));
                }
            }

            public void SaveAssemblyParameters()
            {
                var settings = ((IPluginSettings) _plugin).Settings;

                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                WriteValues(_file, settings.GetType().GetProperties().ToDictionary(
                    p => p.Name, p => TypeDescriptor.GetConverter(p.PropertyType).ConvertToInvariantString(p.GetValue(settings))));
            }
        }
    }

    internal class Solution : ISolution
    {
        public string SolutionFile { get; }

        public IEnumerable<ISolutionProject> Projects { get; }

        public Solution(string solutionFile, IEnumerable<ISolutionProject> projects)
        {
            SolutionFile = solutionFile;
            Projects = projects;
        }
    }

    internal class SolutionProject : ISolutionProject
    {
        public ProjectKind KindType { get; }

        public string FilePath { get; }

        public string Name { get; }

        public IEnumerable<ISolutionItem> Items { get; }

        public SolutionProject(ProjectKind kindType, string filePath, string name, IEnumerable<ISolutionItem> items)
        {
            KindType = kindType;
            FilePath = filePath;
            Name = name;
            Items = items;
        }
    }

    internal class SolutionItem : ISolutionItem
    {
        internal readonly List<SolutionItem> Children = new List<SolutionItem>();

        public ProjectItemKind KindType { get; }

        public string FilePath { get; }

        public string Name { get; }

        public ISolutionItem Parent { get; }

        public IEnumerable<ISolutionItem> Items
        {
            get { return Children; }
        }

        public SolutionItem(ProjectItemKind kindType, string filePath, string name, ISolutionItem parent)
        {
            KindType = kindType;
            FilePath = filePath;
            Name = name;
            Parent = parent;
        }

        internal SolutionItem Add(SolutionItem item)
        {
            Children.Add(item);
            return item;
        }
    }
}
