/*
 * The Windows calls behind JoinEngine's hard-link and recycle operations: kernel32's
 * CreateHardLink, and shell32's SHFileOperation asked to delete one path with undo, which sends
 * it to the recycle bin. Off Windows these load the stand-ins built from stubs/win32.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DupeCat.Core
{
    internal static class NativeMethods
    {
        private const uint FO_DELETE = 0x3;
        private const ushort FOF_SILENT = 0x4;
        private const ushort FOF_NOCONFIRMATION = 0x10;
        private const ushort FOF_ALLOWUNDO = 0x40;
        private const ushort FOF_NOERRORUI = 0x400;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        [DllImport("shell32", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        /// <summary>
        /// pFrom is a list ended by two NULs. A non-zero result or an aborted operation throws an
        /// IOException naming the path.
        /// </summary>
        public static void SendToRecycleBin(string path)
        {
            var op = new SHFILEOPSTRUCT
            {
                wFunc = FO_DELETE,
                pFrom = path + "\0\0",
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI
            };
            int result = SHFileOperation(ref op);
            if (result != 0 || op.fAnyOperationsAborted)
                throw new IOException("Could not send " + path + " to the recycle bin (code " + result + ").");
        }
    }
}
