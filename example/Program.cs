using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SAL.EnvDTE;
using SAL.Flatbed;


namespace PluginDTE.SymLink.Example
{
    /// <summary>
    /// Does the IDE host's part: loads the plug-in, opens the solution named on the command line and
    /// stands in for the IDE's main window.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var host = new SolutionHost(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PluginDTE.SymLink"));
            // Sends Trace output to the console, where the plug-in writes the errors it catches.
            Trace.Listeners.Add(new ConsoleTraceListener());
            IPlugin plugin = new Plugin(host);
            plugin.OnConnection(ConnectMode.Startup);

            var mainForm = new Form { Text = "No solution", ClientSize = new Size(420, 60) };
            var bnOpen = new Button { Text = "Open solution...", AutoSize = true, Location = new Point(12, 12) };
            mainForm.Controls.Add(bnOpen);

            Action<string> openSolution = file =>
            {
                host.OpenSolution(file);
                mainForm.Text = host.Solution.SolutionFile;
            };
            bnOpen.Click += (sender, e) =>
            {
                using (var dlg = new OpenFileDialog { Filter = "Solutions (*.sln)|*.sln" })
                    if (dlg.ShowDialog(mainForm) == DialogResult.OK)
                        openSolution(dlg.FileName);
            };
            // Waits for Shown so the solution opens only once the main form is on screen.
            if (args.Length > 0)
                mainForm.Shown += (sender, e) => openSolution(args[0]);

            Application.Run(mainForm);
            // Reached only when the main form has closed and Application.Run has returned.
            plugin.OnDisconnection(DisconnectMode.HostShutdown);
        }
    }
}
