// Stand-in for the IDE add-in namespace SAL.EnvDTE: the host and solution model members that the plug-in calls.
using System;
using System.Collections.Generic;
using SAL.Flatbed;

namespace SAL.EnvDTE
{
    public enum ProjectKind
    {
        Project,
        vsProjectItemKindSolutionItems,
    }

    public enum ProjectItemKind
    {
        PROJECT_FILE,
        MODEL_FOLDER,
    }

    public interface IHostAddIn
    {
        event EventHandler SolutionOpened;

        ISolution Solution { get; }

        IPlugins Plugins { get; }

        object GetSolutionParameter(string name);

        void SetSolutionParameter(string name, object value);
    }

    public interface IPlugins
    {
        ISettingsProvider Settings(IPlugin plugin);
    }

    public interface ISettingsProvider
    {
        void LoadAssemblyParameters(object settings);

        void SaveAssemblyParameters();
    }

    public interface ISolution
    {
        string SolutionFile { get; }

        IEnumerable<ISolutionProject> Projects { get; }
    }

    public interface ISolutionProject
    {
        ProjectKind KindType { get; }

        string FilePath { get; }

        string Name { get; }

        IEnumerable<ISolutionItem> Items { get; }
    }

    public interface ISolutionItem
    {
        ProjectItemKind KindType { get; }

        string FilePath { get; }

        string Name { get; }

        ISolutionItem Parent { get; }

        IEnumerable<ISolutionItem> Items { get; }
    }
}
