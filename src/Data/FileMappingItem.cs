/*
 * Holds one external file found in a solution: the solution folder, the file's path relative to
 * that folder, and the file's real location. The derived properties build the destination from the
 * first two and query the disk on every read. Existence checks and the modified time therefore
 * reflect the disk when they are read, not when the item was built.
 */
using System;
using System.IO;


namespace PluginDTE.SymLink.Data
{
    internal class FileMappingItem
    {
        private readonly string _solutionPath;
        private readonly string _virtualPath;
        private readonly string _targetPath;

        public string SolutionPath
        {
            get { return _solutionPath; }
        }

        public string VirtualPath
        {
            get { return _virtualPath;}
        }

        public string TargetPath
        {
            get { return _targetPath; }
        }

        public string DestinationFilePath
        {
            get { return Path.Combine(SolutionPath, VirtualPath); }
        }

        public bool DestinationFileExists
        {
            get { return File.Exists(DestinationFilePath); }
        }

        public bool TargetExists
        {
            get { return File.Exists(TargetPath); }
        }

        public DateTime TargetModifiedDate
        {
            // File.GetLastWriteTime does not throw for a missing file and returns a fixed
            // placeholder time instead, so callers read this only after TargetExists is true.
            get { return File.GetLastWriteTime(TargetPath); }
        }

        public FileMappingItem(string solutionPath, string virtualPath, string targetPath)
        {
            _solutionPath = solutionPath;
            _virtualPath = virtualPath;
            _targetPath = targetPath;
        }
    }
}
