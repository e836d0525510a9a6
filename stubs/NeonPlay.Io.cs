// Stand-in for the NeonPlay framework's file helpers (paths, files, folders and the file manager), on System.IO.
using System;

namespace NeonPlay.Io.Path
{
    /// <summary>A full path on this system.</summary>
    public sealed class SystemPath
    {
        private readonly string fullPath;

        /// <summary>Creates the path.</summary>
        public SystemPath(string fullPath)
        {
            this.fullPath = fullPath;
        }

        /// <summary>The engine's persistent data folder.</summary>
        public static SystemPath PersistentDataPath
        {
            get { return new SystemPath(UnityEngine.Application.persistentDataPath); }
        }

        /// <summary>This path with the relative path after it.</summary>
        public SystemPath Append(RelativePath relativePath)
        {
            return new SystemPath(System.IO.Path.Combine(fullPath, relativePath.ToString()));
        }

        /// <summary>The folder that holds this path.</summary>
        public SystemPath GetDirectory()
        {
            return new SystemPath(System.IO.Path.GetDirectoryName(fullPath));
        }

        /// <summary>The path's parts, from the root.</summary>
        public string[] Split()
        {
            return fullPath.Split(System.IO.Path.DirectorySeparatorChar);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return fullPath;
        }
    }

    /// <summary>A path made of parts, relative to a folder.</summary>
    public sealed class RelativePath
    {
        private readonly string[] parts;

        /// <summary>Creates the path from its parts.</summary>
        public RelativePath(params string[] parts)
        {
            this.parts = parts;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return System.IO.Path.Combine(parts);
        }
    }
}

namespace NeonPlay.Io
{
    using NeonPlay.Io.Path;

    /// <summary>File helpers.</summary>
    public static class File
    {
        /// <summary>True if the file exists.</summary>
        public static bool Exists(SystemPath path)
        {
            return System.IO.File.Exists(path.ToString());
        }
    }

    /// <summary>Folder helpers.</summary>
    public static class Directory
    {
        /// <summary>Creates the folder and those above it.</summary>
        public static void CreateDirectory(SystemPath path)
        {
            System.IO.Directory.CreateDirectory(path.ToString());
        }
    }

    /// <summary>Writes files.</summary>
    public sealed class FileManager : Manager
    {
        /// <summary>Writes the data to the file, over any file there, and completes the operation.</summary>
        public void WriteFile(SystemPath path, byte[] data, DefaultAsynchronousOperation operation, bool overwrite)
        {
            try
            {
                System.IO.File.WriteAllBytes(path.ToString(), data);
            }
            catch (Exception exception)
            {
                operation.Throw(exception);
                return;
            }

            operation.Complete();
        }
    }
}
