/*
 * Holds the install manifest model and the launcher's error type. Resolve turns a full manifest
 * into the concrete file list for a chosen set of optional packs, picking each file's full or base
 * size and chunk list and summing TotalBytes. ToJson serialises that resolved form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace WellaTia
{
    internal class LauncherException : Exception
    {
        public string Code { get; private set; }
        public object Detail { get; private set; }
        /// <summary>
        /// The code doubles as the exception message, and Detail carries optional extra data for
        /// the caller.
        /// </summary>
        public LauncherException(string code, object detail = null)
            : base(code) { Code = code; Detail = detail; }
    }

    /// <summary>
    /// A null Pack marks a file that is always installed; BaseSize and BaseChunks describe the form
    /// used when its pack is not selected.
    /// </summary>
    internal class FileEntry { public string Path; public long Size; public string[] Chunks; public string Pack; public long BaseSize; public string[] BaseChunks; }
    internal class Manifest
    {
        public string Version;
        public int ChunkSize;
        public long TotalBytes;
        public string Executable;
        public string[] Args;
        public List<FileEntry> Files;
        public List<string> PackIds
        {
            get
            {
                // Each pack id appears once, ordered ordinally, so the list is the same whatever
                // order the files are in.
                return Files.Where(f => f.Pack != null).Select(f => f.Pack)
                    .Distinct().OrderBy(p => p, StringComparer.Ordinal).ToList();
            }
        }

        public Manifest Resolve(ICollection<string> packs)
        {
            Manifest result = new Manifest { Version = Version, ChunkSize = ChunkSize, Executable = Executable, Args = Args, Files = new List<FileEntry>() };
            foreach (FileEntry file in Files)
            {
                // A null pack set means every pack is installed. Example: a file in pack hd with
                // Size 100 and BaseSize 10, resolved with packs {audio}, becomes an entry of size
                // 10 with BaseChunks and adds 10 to TotalBytes.
                bool installed = file.Pack == null || packs == null || packs.Contains(file.Pack);
                // Resolved entries carry no Pack, so PackIds of a resolved manifest is always
                // empty.
                result.Files.Add(installed
                    ? new FileEntry { Path = file.Path, Size = file.Size, Chunks = file.Chunks }
                    : new FileEntry { Path = file.Path, Size = file.BaseSize, Chunks = file.BaseChunks });
                result.TotalBytes += installed ? file.Size : file.BaseSize;
            }
            return result;
        }
        /// <summary>
        /// Writes format 1 with executable and args nested under launch; TotalBytes and pack fields
        /// are not written.
        /// </summary>
        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "format", 1 },
                { "version", Version },
                { "chunkSize", ChunkSize },
                { "launch", new Dictionary<string, object> { { "executable", Executable }, { "args", Args } } },
                { "files", Files.Select(f => new Dictionary<string, object> { { "path", f.Path }, { "size", f.Size }, { "chunks", f.Chunks } }).ToArray() }
            };
        }
    }

    internal class LatestInfo { public string Version; public string Manifest; public string LauncherVersion; public string LauncherPath; public bool UpdateRequired; public long TotalBytes; }
    internal class Progress { public string Phase; public string File; public long Done; public long Total; public long Downloaded; public double Elapsed; }
}
