/*
 * Scans each opened solution for project files whose real path lies outside the solution folder,
 * unless a per-solution parameter turns the scan off. It searches only projects whose own folder
 * lies inside the solution folder, and it recurses into folders. A non-empty result goes to a
 * dialog that is created on first use and reused for later solutions. The dialog's ItemsSelected
 * event brings back the user's choice. The handler saves a changed default action, may turn off
 * the scan for this solution, and then creates a symbolic link, a hard link or a copy at each
 * destination. Disconnection unsubscribes from the host and disposes the dialog.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using PluginDTE.SymLink.Data;
using SAL.EnvDTE;
using SAL.Flatbed;


namespace PluginDTE.SymLink
{
    public class Plugin : IPlugin, IPluginSettings<PluginSettings>
    {
        private readonly IHostAddIn _hostAddIn;
        private TraceSource _trace;
        private SelectSymLinkFilesDlg _dlg;
        private PluginSettings _settings;


        internal TraceSource Trace
        {
            // Built on first use and cached for the plugin's lifetime.
            get { return _trace ?? (_trace = CreateTraceSource("PluginDTE.SymLink")); }
        }

        internal IHostAddIn HostAddIn
        {
            get { return _hostAddIn;}
        }

        object IPluginSettings.Settings
        {
            get { return Settings; }
        }

        public PluginSettings Settings
        {
            get
            {
                if (_settings == null)
                {
                    _settings = new PluginSettings();

                    // Loaded from the host once, on first read; later reads return the same
                    // instance, and changes reach the host only through SaveAssemblyParameters.
                    HostAddIn.Plugins.Settings(this).LoadAssemblyParameters(_settings);
                }
                return _settings;
            }
        }

        internal SelectSymLinkFilesDlg SelectDialog
        {
            get
            {
                if (_dlg == null)
                {
                    // The dialog hides instead of closing, so this single instance and its one
                    // subscription serve every later solution; the action given here is only the
                    // initial selection.
                    _dlg = new SelectSymLinkFilesDlg(Settings.DefaultAction);
                    _dlg.ItemsSelected += SelectSymLinkFilesDlg_ItemsSelected;
                }
                return _dlg;
            }
        }

        private bool CheckEnabled
        {
            get
            {
                string val = (string) HostAddIn.GetSolutionParameter("SymLink_ExternalCheckDisabled");

                // A stored "false" parses to false and turns the scan off, and "true" keeps it on.
                // Other text keeps it on unless it is "1". A missing value (null) fails to parse
                // and also keeps it on.
                return bool.TryParse(val, out var parsed) ? parsed : val != "1";
            }
            // Disabling stores false, the value the getter reads as off; enabling stores null,
            // which the getter reads as on.
            set => HostAddIn.SetSolutionParameter("SymLink_ExternalCheckDisabled", value ? (bool?) null : false);
        }

        public Plugin(IHostAddIn hostAddIn)
        {
            // The host is required because settings, the solution and its parameters all come from
            // it.
            if (hostAddIn == null)
                throw new ArgumentNullException("HostAddIn");

            _hostAddIn = hostAddIn;
        }

        bool IPlugin.OnConnection(ConnectMode mode)
        {
            HostAddIn.SolutionOpened += HostAddIn_SolutionOpened;

            return true;
        }

        bool IPlugin.OnDisconnection(DisconnectMode mode)
        {
            HostAddIn.SolutionOpened -= HostAddIn_SolutionOpened;

            if (_dlg != null)
                _dlg.Dispose();

            return true;
        }

        private void HostAddIn_SolutionOpened(object sender, EventArgs e)
        {
            if (!CheckEnabled) return;

            var solution = HostAddIn.Solution;
            // The solution folder is the root for both the project filter and the external-file
            // test.
            var path = Path.GetDirectoryName(solution.SolutionFile);

            var softlinkedFiles = new List<FileMappingItem>();

            foreach (ISolutionProject project in solution.Projects)
            {
                // Solution-item folders and projects with no file path are skipped.
                if (project.KindType != ProjectKind.vsProjectItemKindSolutionItems &&
                    !String.IsNullOrEmpty(project.FilePath))
                {
                    var projectPath = Path.GetDirectoryName(project.FilePath);

                    // Adding the separator to both sides keeps a sibling folder from matching. For
                    // example, project folder "C:\SlnX" gives "C:\SlnX\", which does not start
                    // with "C:\Sln\", while a project directly in "C:\Sln" still matches.
                    if ((projectPath + Path.DirectorySeparatorChar).StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        softlinkedFiles.AddRange(CollectVirtualFiles(path, project.Items));
                    else
                        // TraceEvent, because Mono's TraceInformation drops the message.
                        Trace.TraceEvent(TraceEventType.Information, 0, "Project {0} in the external folder", project.Name);
                }
            }
            // The dialog appears only when at least one external file was found; ShowList relies
            // on this.
            if (softlinkedFiles.Count > 0)
                SelectDialog.ShowList(softlinkedFiles.ToArray());
        }

        private void SelectSymLinkFilesDlg_ItemsSelected(object sender, SelectedItemsEventArgs e)
        {
            // Turning off the scan does not skip this round: the selected items are still
            // processed below.
            if (e.DisabledForSolution) CheckEnabled = false;

            // Saved only when it changed, so the next dialog preselects the last action used.
            if (Settings.DefaultAction != e.ActionType)
            {
                Settings.DefaultAction = e.ActionType;
                HostAddIn.Plugins.Settings(this).SaveAssemblyParameters();
            }

            // The first failed link or copy throws and ends the loop, so later items are left
            // unprocessed. The error is only traced.
            try
            {
                foreach (FileMappingItem item in e.SelectedItems)
                {
                    switch (e.ActionType)
                    {
                        case ActionType.SymLink:
                            // The link path comes first and the existing file second; the
                            // parameterless Win32Exception takes the last Win32 error code.
                            if (!NativeMethods.CreateSymbolicLink(item.DestinationFilePath, item.TargetPath, 0))
                                throw new Win32Exception();
                            break;
                        case ActionType.HardLink:
                            if (!NativeMethods.CreateHardLink(item.DestinationFilePath, item.TargetPath, null))
                                throw new Win32Exception();
                            break;
                        case ActionType.Copy:
                            // File.Copy without overwrite throws IOException if the destination
                            // exists, which the handler below catches.
                            File.Copy(item.TargetPath, item.DestinationFilePath);
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Win32Exception win32ex)
            {
                Trace.TraceData(TraceEventType.Error, 1, win32ex);
            }
            catch (IOException ioex)
            {
                Trace.TraceData(TraceEventType.Error, 1, ioex);
            }
        }

        private static FileMappingItem[] CollectVirtualFiles(string solutionPath, IEnumerable<ISolutionItem> items)
        {
            // Walks items depth-first, so files inside nested model folders come out flattened in
            // visit order.
            var virtualFiles = new List<FileMappingItem>();

            foreach (ISolutionItem item in items)
            {
                switch (item.KindType)
                {
                    case ProjectItemKind.PROJECT_FILE:
                        // A file counts as external when its path is not under the solution folder
                        // plus separator; files inside the solution are left out.
                        if (!item.FilePath.StartsWith(solutionPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            // The parent path must be solutionPath or lie under it. For example,
                            // solution "C:\Sln", parent "C:\Sln\Proj\Lib" and item "a.cs" give
                            // "Proj\Lib\a.cs".
                            string virtualPath = Path.Combine(item.Parent.FilePath, item.Name).Remove(0, solutionPath.Length+1);
                            var file = new FileMappingItem(solutionPath, virtualPath, item.FilePath);
                            virtualFiles.Add(file);
                        }

                        break;
                    // Model folders are descended into; every other item kind is ignored.
                    case ProjectItemKind.MODEL_FOLDER:
                        virtualFiles.AddRange(CollectVirtualFiles(solutionPath, item.Items));

                        break;
                }
            }

            return virtualFiles.ToArray();
        }

        private static TraceSource CreateTraceSource(string name)
        {
            // Level All lets every event through the switch, so filtering is left to the
            // listeners.
            var ts = new TraceSource(name) { Switch = { Level = SourceLevels.All } };

            // Output goes to whatever listeners the static Trace class has when this runs.
            // Listeners added to it later are not picked up.
            ts.Listeners.Remove("Default");
            ts.Listeners.AddRange(System.Diagnostics.Trace.Listeners);

            return ts;
        }
    }

    public class PluginSettings
    {
        /// <summary>
        /// These attributes group and describe the property in a property grid.
        /// </summary>
        [Category("Action")]
        [Description("Default action for external files")]
        public ActionType DefaultAction { get; set; }
    }
}
