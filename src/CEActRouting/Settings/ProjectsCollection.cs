using System;
using System.IO;

namespace CEActRouting.Settings
{
    /// <summary>
    /// The projects of the installation. Each project keeps its files in a folder named by its id under BaseFolder.
    /// </summary>
    public static class ProjectsCollection
    {
        private static string baseFolder;

        /// <summary>Folder that holds the project folders; the current directory unless set.</summary>
        public static string BaseFolder
        {
            get { return string.IsNullOrEmpty(baseFolder) ? Directory.GetCurrentDirectory() : baseFolder; }
            set { baseFolder = value; }
        }

        /// <summary>
        /// Resolves a project-relative path to a full path: against the folder of project <paramref name="projectId"/>,
        /// or against BaseFolder when the id is empty. Absolute paths are returned unchanged; an empty path gives null.
        /// </summary>
        public static string ParseRelativePath(string path, Guid projectId)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            if (Path.IsPathRooted(path))
            {
                return path;
            }
            string folder = projectId == Guid.Empty ? BaseFolder : Path.Combine(BaseFolder, projectId.ToString());
            return Path.GetFullPath(Path.Combine(folder, path));
        }
    }
}
