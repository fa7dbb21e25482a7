/*
 * Test helpers: a temporary folder that is removed after the test and can serve as the working
 * directory meanwhile, and the collection that keeps working-directory tests from running
 * alongside each other.
 */
using System;
using System.IO;

namespace DupeCat.Tests
{
    [CollectionDefinition("WorkingDirectory", DisableParallelization = true)]
    public class WorkingDirectoryCollection { }

    public sealed class TempDir : IDisposable
    {
        private readonly string _previousDirectory;

        public string Path { get; } = Directory.CreateTempSubdirectory("dupecat-").FullName;

        public TempDir(bool asWorkingDirectory = false)
        {
            if (!asWorkingDirectory) return;
            _previousDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path;
        }

        /// <summary>
        /// Writes content to a file below the folder, creating its parents, and returns its path.
        /// </summary>
        public string Write(string relativePath, string content)
        {
            string path = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            if (_previousDirectory != null) Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(Path, true);
        }
    }
}
