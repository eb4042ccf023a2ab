using System;
using System.IO;

namespace CEActRouting.Settings
{
    /// <summary>
    /// The projects of the installation. Each project keeps its files in a folder named by its id under the current directory.
    /// </summary>
    public static class ProjectsCollection
    {
        /// <summary>
        /// Resolves a project-relative path to a full path: against the folder of project <paramref name="projectId"/>,
        /// or against the current directory when the id is empty. Absolute paths are returned unchanged; an empty path gives null.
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
            string folder = projectId == Guid.Empty ? Directory.GetCurrentDirectory() : Path.Combine(Directory.GetCurrentDirectory(), projectId.ToString());
            return Path.GetFullPath(Path.Combine(folder, path));
        }
    }
}
