/*
 * Tests the plug-in end to end without an IDE. Each test builds its own tree of solution, project
 * and external target files, connects a Plugin to a SolutionHost and opens the solution so the
 * dialog appears. It then drives the dialog's controls and checks the files made, the rows shown
 * and the text traced. Trace output is captured per test, so failures that the plug-in only traces
 * can still be asserted. Controls are found by name, and one private field by reflection, so
 * renaming them in the dialog breaks these tests.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SAL.EnvDTE;
using SAL.Flatbed;
using Xunit;


namespace PluginDTE.SymLink.Tests
{
    /// <summary>
    /// Each test writes a solution in a temp folder, opens it through the host stand-in and works the
    /// real plug-in's dialog as a user would.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder, removed in
        /// Dispose.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "symlink-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter _trace = new StringWriter();
        /// <summary>
        /// Trace.Listeners is process-wide, so this listener must be removed in Dispose or later
        /// tests would write into this test's writer.
        /// </summary>
        private readonly TextWriterTraceListener _listener;

        private string SolutionFolder
        {
            get { return Path.Combine(_root, "Sln"); }
        }

        public PluginTests()
        {
            Directory.CreateDirectory(_root);
            _listener = new TextWriterTraceListener(_trace);
            Trace.Listeners.Add(_listener);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(_listener);
            // The plug-in's dialogs stay open after a test. ToArray is taken first because
            // disposing a form changes OpenForms while it is enumerated.
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
                form.Dispose();
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Sln/Sln.sln with project Sln/Proj/Proj.csproj, which holds Inner.cs and links each of SlnShared/<name>
        /// (written here) at Lib\<name>. SlnShared is outside the solution folder, though its name starts alike.
        /// </summary>
        private string WriteSolution(params string[] names)
        {
            var projectFolder = Path.Combine(SolutionFolder, "Proj");
            // Lib must exist because the plug-in creates each destination file there.
            Directory.CreateDirectory(Path.Combine(projectFolder, "Lib"));
            Directory.CreateDirectory(Path.Combine(_root, "SlnShared"));
            foreach (var name in names)
                File.WriteAllText(Target(name), name);
            // Inner.cs lies inside the project folder, so it never becomes a row.
            File.WriteAllText(Path.Combine(projectFolder, "Inner.cs"), "");

            // From _root/Sln/Proj, ..\..\SlnShared\a.cs resolves to _root/SlnShared/a.cs, and Link
            // puts it in the tree at Proj\Lib\a.cs.
            File.WriteAllText(Path.Combine(projectFolder, "Proj.csproj"), "<Project><ItemGroup><Compile Include=\"Inner.cs\" />"
                + String.Concat(names.Select(n => $"<Compile Include=\"..\\..\\SlnShared\\{n}\" Link=\"Lib\\{n}\" />"))
                + "</ItemGroup></Project>");
            var sln = Path.Combine(SolutionFolder, "Sln.sln");
            // One project line, with its path relative to the solution folder.
            File.WriteAllText(sln, "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Proj\", \"Proj\\Proj.csproj\", \"{11111111-1111-1111-1111-111111111111}\"\r\nEndProject\r\n");
            return sln;
        }

        // a.cs can be linked, b.cs's destination exists already, c.cs's target is missing.
        private string WriteMixedSolution()
        {
            var sln = WriteSolution("a.cs", "b.cs", "c.cs");
            File.WriteAllText(Destination("b.cs"), "");
            File.Delete(Target("c.cs"));
            return sln;
        }

        private string Target(string name)
        {
            return Path.Combine(_root, "SlnShared", name);
        }

        private string Destination(string name)
        {
            return Path.Combine(SolutionFolder, "Proj", "Lib", name);
        }

        private (SolutionHost host, Plugin plugin) Load()
        {
            // The settings folder is shared by every Load in a test, so a second Load reads what
            // the first saved.
            var host = new SolutionHost(Path.Combine(_root, "settings"));
            var plugin = new Plugin(host);
            Assert.True(((IPlugin) plugin).OnConnection(ConnectMode.Startup));
            return (host, plugin);
        }

        private static bool DialogShown()
        {
            // Only visible dialogs count, because a cancelled dialog stays open but hidden.
            return Application.OpenForms.OfType<SelectSymLinkFilesDlg>().Any(f => f.Visible);
        }

        private static ListView Rows(Form dlg)
        {
            // Control.Controls[string] looks up a direct child by its Name.
            return (ListView) dlg.Controls["lvFiles"];
        }

        private static ComboBox Actions(Form dlg)
        {
            return (ComboBox) dlg.Controls["ddlLinkType"];
        }

        private static bool IsSymLink(string path)
        {
            // Only a symbolic link carries the reparse-point attribute. Hard links and copies are
            // plain files.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        private static void Ok(SelectSymLinkFilesDlg dlg, ActionType action)
        {
            // Sets the action as a user would before pressing OK.
            Actions(dlg).SelectedItem = action;
            dlg.AcceptButton.PerformClick();
        }

        [Fact]
        public void ConnectAndDisconnect()
        {
            Assert.Throws<ArgumentNullException>(() => new Plugin(null));
            var (host, plugin) = Load();
            var sln = WriteSolution("a.cs");
            host.OpenSolution(sln);
            var dlg = plugin.SelectDialog;
            Assert.True(dlg.Visible);
            dlg.CancelButton.PerformClick();

            // After disconnecting, the dialog is disposed and reopening shows nothing, so the
            // plug-in no longer reacts to SolutionOpened.
            Assert.True(((IPlugin) plugin).OnDisconnection(DisconnectMode.HostShutdown));
            Assert.True(dlg.IsDisposed);
            host.OpenSolution(sln);
            Assert.False(DialogShown());
        }

        [Fact]
        public void ListsExternalFilesAtTheirTreePath()
        {
            var (host, plugin) = Load();
            // A project with no external files gives no dialog at all.
            host.OpenSolution(WriteSolution());
            Assert.False(DialogShown());

            // Rewrites the same project file, now with two external files.
            var sln = WriteSolution("a.cs", "b.cs");
            // b.cs shows at the project's root.
            var project = Path.Combine(SolutionFolder, "Proj", "Proj.csproj");
            File.WriteAllText(project, File.ReadAllText(project).Replace("Link=\"Lib\\b.cs\"", "Link=\"b.cs\""));
            host.OpenSolution(sln);
            var rows = Rows(plugin.SelectDialog).Items.Cast<ListViewItem>();
            // Row text is the tree path relative to the solution folder. Path.Combine keeps the
            // separator right for the platform.
            Assert.Equal(new[] { Path.Combine("Proj", "Lib", "a.cs"), Path.Combine("Proj", "b.cs") }, rows.Select(r => r.Text));
            // The third column holds the full path of the external target.
            Assert.Equal(new[] { Target("a.cs"), Target("b.cs") }, rows.Select(r => r.SubItems[2].Text));
        }

        [Fact]
        public void SkipsSolutionFoldersAndProjectsOutsideTheSolutionFolder()
        {
            var (host, _) = Load();
            var sln = WriteSolution();
            var outside = Path.Combine(_root, "SlnOutside");
            Directory.CreateDirectory(outside);
            File.WriteAllText(Path.Combine(outside, "Outside.csproj"),
                "<Project><ItemGroup><Compile Include=\"..\\Shared\\x.cs\" Link=\"Lib\\x.cs\" /></ItemGroup></Project>");
            // The first line uses the kind the host treats as a solution folder. The second adds a
            // project in SlnOutside, whose name starts like Sln but lies outside it.
            File.AppendAllText(sln, "Project(\"{2150E333-8FDC-42A3-9474-1A3956D46DE8}\") = \"Items\", \"Items\", \"{22222222-2222-2222-2222-222222222222}\"\r\nEndProject\r\n"
                + "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"Outside\", \"..\\SlnOutside\\Outside.csproj\", \"{33333333-3333-3333-3333-333333333333}\"\r\nEndProject\r\n");

            host.OpenSolution(sln);
            Assert.False(DialogShown());
            // The outside project is skipped without a dialog, and only the traced message shows
            // it.
            Assert.Contains("Project Outside in the external folder", _trace.ToString());
        }

        [Fact]
        public void DialogShowsRowsModeless()
        {
            var (host, plugin) = Load();
            host.OpenSolution(WriteMixedSolution());

            var dlg = plugin.SelectDialog;
            Assert.True(dlg.Visible);
            Assert.False(dlg.Modal);
            Assert.Equal("External Files - " + SolutionFolder, dlg.Text);
            var rows = Rows(dlg).Items.Cast<ListViewItem>().ToArray();
            // Only a.cs, which can be linked, starts checked. The b.cs and c.cs rows start
            // unchecked and gray.
            Assert.Equal(new[] { true, false, false }, rows.Select(r => r.Checked));
            Assert.Equal(new[] { false, true, true }, rows.Select(r => r.ForeColor == System.Drawing.Color.Gray));
            // The second column shows the source's last write time in the current culture's
            // DateTime format.
            Assert.Equal(File.GetLastWriteTime(Target("b.cs")).ToString(), rows[1].SubItems[1].Text);
            // The missing source has no time, and ?? also accepts a null text.
            Assert.Equal("", rows[2].SubItems[1].Text ?? "");
            // Actions are listed in enum order, and SymLink is preselected when no choice is
            // saved.
            Assert.Equal(new object[] { ActionType.SymLink, ActionType.HardLink, ActionType.Copy }, Actions(dlg).Items.Cast<object>());
            Assert.Equal(ActionType.SymLink, Actions(dlg).SelectedItem);
        }

        [Fact]
        public void CheckingRowsShowsErrorsAndOkFollowsTheChecks()
        {
            var (host, plugin) = Load();
            var sln = WriteMixedSolution();
            host.OpenSolution(sln);
            var dlg = plugin.SelectDialog;
            var rows = Rows(dlg).Items.Cast<ListViewItem>().ToArray();
            // The dialog's ErrorProvider is private, so it is read by reflection. It sets its
            // message on the OK button.
            var error = (ErrorProvider) typeof(SelectSymLinkFilesDlg).GetField("error", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg);
            var ok = (Button) dlg.AcceptButton;

            rows[1].Checked = true;
            Assert.Equal($"Destination file {Destination("b.cs")} already exists", error.GetError(ok));
            rows[2].Checked = true;
            // With both b.cs and c.cs checked, the message is c.cs's.
            Assert.Equal($"Source file {Target("c.cs")} not found", error.GetError(ok));
            rows[2].Checked = false;
            // Unchecking c.cs empties the message although b.cs stays checked.
            Assert.Equal("", error.GetError(ok));

            rows[0].Checked = rows[1].Checked = false;
            // OK is disabled with no rows checked until disabling for the solution is chosen.
            Assert.False(ok.Enabled);
            var disable = (CheckBox) dlg.Controls["cbDisableForSolution"];
            disable.Checked = true;
            Assert.True(ok.Enabled);

            // A list whose rows all start unchecked leaves OK disabled, whatever the last list left.
            disable.Checked = false;
            rows[0].Checked = true;
            dlg.CancelButton.PerformClick();
            // a.cs now has a destination too, so none of the three rows starts checked on
            // reopening.
            File.WriteAllText(Destination("a.cs"), "");
            host.OpenSolution(sln);
            Assert.False(ok.Enabled);
        }

        [Fact]
        public void OkMakesSymLinks()
        {
            var (host, plugin) = Load();
            host.OpenSolution(WriteSolution("a.cs", "b.cs"));
            Ok(plugin.SelectDialog, ActionType.SymLink);

            foreach (var name in new[] { "a.cs", "b.cs" })
            {
                // Reading through the link gives the target's text, proving where the link points.
                Assert.True(IsSymLink(Destination(name)));
                Assert.Equal(name, File.ReadAllText(Destination(name)));
            }
        }

        [Fact]
        public void OkMakesHardLinks()
        {
            var (host, plugin) = Load();
            host.OpenSolution(WriteSolution("a.cs"));
            Ok(plugin.SelectDialog, ActionType.HardLink);

            Assert.False(IsSymLink(Destination("a.cs")));
            // A hard link shares the target's data, so appending to the target shows through the
            // destination.
            File.AppendAllText(Target("a.cs"), "!");
            Assert.Equal("a.cs!", File.ReadAllText(Destination("a.cs")));
        }

        [Fact]
        public void CopyAndExistingDestinationIsTraced()
        {
            var (host, plugin) = Load();
            var sln = WriteSolution("a.cs", "b.cs");
            File.WriteAllText(Destination("b.cs"), "old");
            host.OpenSolution(sln);
            Ok(plugin.SelectDialog, ActionType.Copy);

            File.AppendAllText(Target("a.cs"), "!");
            // The copy is independent, so it keeps the target's old text.
            Assert.Equal("a.cs", File.ReadAllText(Destination("a.cs")));
            Assert.False(IsSymLink(Destination("a.cs")));

            host.OpenSolution(sln);
            // On reopening, a.cs's destination exists, so only b.cs, checked by hand, is
            // processed.
            Rows(plugin.SelectDialog).Items[1].Checked = true;
            Ok(plugin.SelectDialog, ActionType.Copy);
            // TraceSource lines read source, event type, id, then the message. Here a copy onto an
            // existing file fails with IOException.
            Assert.Contains("PluginDTE.SymLink Error: 1 : System.IO.IOException", _trace.ToString());
            // The failed copy leaves the existing destination untouched.
            Assert.Equal("old", File.ReadAllText(Destination("b.cs")));
        }

        [Fact]
        public void FailedLinkIsTracedAndLaterRowsLeftAlone()
        {
            var (host, plugin) = Load();
            var sln = WriteSolution("a.cs", "b.cs");
            File.WriteAllText(Destination("a.cs"), "");
            host.OpenSolution(sln);
            // a.cs's destination exists, so linking it fails with a Win32Exception.
            Rows(plugin.SelectDialog).Items[0].Checked = true;
            Ok(plugin.SelectDialog, ActionType.SymLink);

            Assert.Contains("PluginDTE.SymLink Error: 1 : System.ComponentModel.Win32Exception", _trace.ToString());
            // b.cs starts checked but is never made, so processing stops at the first failure.
            Assert.False(File.Exists(Destination("b.cs")));
        }

        [Fact]
        public void ChosenActionIsRememberedForTheNextLoad()
        {
            var (host, plugin) = Load();
            var sln = WriteSolution("a.cs");
            host.OpenSolution(sln);
            Ok(plugin.SelectDialog, ActionType.HardLink);
            File.Delete(Destination("a.cs"));

            // A fresh host and plug-in read the action saved in the shared settings folder.
            var (nextHost, nextPlugin) = Load();
            nextHost.OpenSolution(sln);
            Assert.Equal(ActionType.HardLink, Actions(nextPlugin.SelectDialog).SelectedItem);
            // The settings property carries Category and Description attributes, read here through
            // TypeDescriptor.
            var setting = TypeDescriptor.GetProperties(((IPluginSettings) nextPlugin).Settings)["DefaultAction"];
            Assert.Equal("Action", setting.Category);
            Assert.Equal("Default action for external files", setting.Description);
        }

        [Fact]
        public void DisableForSolution()
        {
            var (host, plugin) = Load();
            var sln = WriteSolution("a.cs");
            host.OpenSolution(sln);
            var dlg = plugin.SelectDialog;
            Rows(dlg).Items[0].Checked = false;
            ((CheckBox) dlg.Controls["cbDisableForSolution"]).Checked = true;
            Ok(dlg, ActionType.SymLink);

            // OK with no rows checked creates nothing.
            Assert.False(File.Exists(Destination("a.cs")));
            host.OpenSolution(sln);
            Assert.False(DialogShown());
            var (nextHost, _) = Load();
            nextHost.OpenSolution(sln);
            Assert.False(DialogShown());
        }

        [Fact]
        public void CancelChangesNothingAndTheDialogIsReused()
        {
            var (host, plugin) = Load();
            host.OpenSolution(WriteSolution("a.cs"));
            var dlg = plugin.SelectDialog;
            dlg.CancelButton.PerformClick();

            Assert.False(dlg.Visible);
            // Cancel hides the dialog and clears its rows.
            Assert.Empty(Rows(dlg).Items);
            Assert.False(File.Exists(Destination("a.cs")));

            // The project now lists only b.cs, although a.cs's target file still exists.
            host.OpenSolution(WriteSolution("b.cs"));
            // The same dialog instance is shown again, holding only the new solution's rows.
            Assert.Same(dlg, plugin.SelectDialog);
            Assert.True(dlg.Visible);
            Assert.Equal(Path.Combine("Proj", "Lib", "b.cs"), Assert.Single(Rows(dlg).Items.Cast<ListViewItem>()).Text);
        }
    }
}
