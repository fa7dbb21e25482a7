/*
 * Turns duplicate groups into file operations that keep each group's canonical copy and get rid of
 * the rest by recycling, deleting or hard-linking. Execute builds one JoinOperation per action and
 * logs it. Unless dryRun is set, it runs each operation through ExecuteOp, which records success
 * or the error message on the operation. The returned list holds every planned operation in order;
 * in a dry run none are executed and all keep Success false.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DupeCat.Core
{
    public class JoinEngine
    {
        /// <summary>
        /// One planned step: OperationTag selects what ExecuteOp does, SourcePath is the file acted
        /// on and DestPath is the move or link target.
        /// </summary>
        public class JoinOperation
        {
            public string SourcePath { get; set; }
            public string DestPath { get; set; }
            public string OperationTag { get; set; }
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
        }

        public static List<JoinOperation> Execute(IEnumerable<DuplicateGroup> groups,
            JoinMode mode, string destination, bool dryRun, Action<string> log)
        {
            var ops = new List<JoinOperation>();

            foreach (DuplicateGroup group in groups)
            {
                FileEntry canonical = group.Canonical;
                if (canonical == null) continue;

                JoinOperation moveOp = null;
                // In MoveAndHardlink with a destination, the canonical file is moved there first;
                // if that move fails, the group's duplicates are left untouched.
                if (mode == JoinMode.MoveAndHardlink && !string.IsNullOrEmpty(destination))
                {
                    moveOp = BuildMoveOp(canonical, destination);
                    ops.Add(moveOp);
                    if (log != null) log("MOVE: " + moveOp.SourcePath + " → " + moveOp.DestPath);
                    if (!dryRun)
                    {
                        ExecuteOp(moveOp);
                        if (!moveOp.Success) continue;
                    }
                }

                foreach (FileEntry dup in group.Duplicates)
                {
                    JoinOperation op = null;
                    switch (mode)
                    {
                        case JoinMode.SafeRecycleBin: op = BuildRecycleOp(dup); break;
                        case JoinMode.Nuclear: op = BuildNuclearOp(dup); break;
                        case JoinMode.MoveAndHardlink:
                            op = BuildHardlinkOp(canonical, dup, destination);
                            // Read after the move has run, so links point at the path actually
                            // used, including a renamed one such as name_1.ext.
                            if (moveOp != null) op.DestPath = moveOp.DestPath;
                            break;
                        case JoinMode.InPlaceHardlink: op = BuildInPlaceHardlinkOp(canonical, dup); break;
                    }
                    if (op != null)
                    {
                        ops.Add(op);
                        if (log != null) log(op.OperationTag + ": " + op.SourcePath);
                        if (!dryRun) ExecuteOp(op);
                    }
                }
            }

            return ops;
        }

        private static JoinOperation BuildRecycleOp(FileEntry f)
        {
            return new JoinOperation { SourcePath = f.FullPath, DestPath = null, OperationTag = "RECYCLE" };
        }

        private static JoinOperation BuildNuclearOp(FileEntry f)
        {
            return new JoinOperation { SourcePath = f.FullPath, DestPath = null, OperationTag = "DELETE" };
        }

        private static JoinOperation BuildHardlinkOp(FileEntry canonical, FileEntry dup, string destination)
        {
            // The link target is the canonical file's name under destination; Execute replaces it
            // with the move's actual path when a move was made. With no destination nothing is
            // moved, so the link points at the canonical file where it is.
            string linkPath = string.IsNullOrEmpty(destination) ? canonical.FullPath
                : Path.Combine(destination, canonical.FileName);
            return new JoinOperation { SourcePath = dup.FullPath, DestPath = linkPath, OperationTag = "HARDLINK" };
        }

        private static JoinOperation BuildInPlaceHardlinkOp(FileEntry canonical, FileEntry dup)
        {
            return new JoinOperation { SourcePath = dup.FullPath, DestPath = canonical.FullPath, OperationTag = "HARDLINK" };
        }

        private static JoinOperation BuildMoveOp(FileEntry canonical, string destination)
        {
            string destFile = Path.Combine(destination, canonical.FileName);
            return new JoinOperation { SourcePath = canonical.FullPath, DestPath = destFile, OperationTag = "MOVE" };
        }

        private static void ExecuteOp(JoinOperation op)
        {
            try
            {
                switch (op.OperationTag)
                {
                    case "RECYCLE":
                        NativeMethods.SendToRecycleBin(op.SourcePath);
                        break;
                    case "DELETE":
                        // Attributes are reset to Normal first so that read-only files can be
                        // deleted.
                        File.SetAttributes(op.SourcePath, FileAttributes.Normal);
                        File.Delete(op.SourcePath);
                        break;
                    case "MOVE":
                        EnsureDirectory(Path.GetDirectoryName(op.DestPath));
                        // An existing file at the target is never overwritten; the name gets a
                        // numeric suffix instead.
                        if (File.Exists(op.DestPath))
                            op.DestPath = UniqueDestPath(op.DestPath);
                        File.Move(op.SourcePath, op.DestPath);
                        break;
                    case "HARDLINK":
                        // The duplicate is deleted before the link is created at its old path,
                        // pointing to DestPath. If linking fails, a .dupecat.link note naming
                        // DestPath is written in its place and the operation is marked failed,
                        // with the duplicate already removed.
                        File.SetAttributes(op.SourcePath, FileAttributes.Normal);
                        File.Delete(op.SourcePath);
                        bool linked = NativeMethods.CreateHardLink(op.SourcePath, op.DestPath, IntPtr.Zero);
                        if (!linked)
                        {
                            File.WriteAllText(op.SourcePath + ".dupecat.link",
                                              "Original moved to: " + op.DestPath);
                            throw new InvalidOperationException("Hard link failed (cross-volume?). Link note written.");
                        }
                        break;
                }
                op.Success = true;
            }
            catch (Exception ex)
            {
                op.Success = false;
                op.ErrorMessage = ex.Message;
            }
        }

        private static void EnsureDirectory(string dir)
        {
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Tries name_1.ext, then name_2.ext and so on until a free name is found, so report.pdf
        /// becomes report_1.pdf when only report.pdf exists.
        /// </summary>
        private static string UniqueDestPath(string path)
        {
            string dir = Path.GetDirectoryName(path);
            string name = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            int counter = 1;
            string candidate;
            do { candidate = Path.Combine(dir, name + "_" + counter + ext); counter++; } while (File.Exists(candidate));
            return candidate;
        }
    }
}
