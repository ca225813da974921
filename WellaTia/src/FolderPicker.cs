/*
 * Shows the Windows shell folder dialog through COM interop and returns the chosen file-system
 * path, or null when the user cancels. Pick creates the dialog object and restricts it to existing
 * file-system folders. It optionally opens the dialog at a starting folder, then reads the result
 * as a shell item and asks it for its path. The dialog object is released in a finally block
 * whatever the outcome.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WellaTia
{
    internal static class FolderPicker
    {
        private const uint PickFolders = 0x20;
        private const uint ForceFileSystem = 0x40;
        private const uint PathMustExist = 0x800;
        private const uint FileSystemPath = 0x80058000;
        /// <summary>
        /// Creating an instance of this class creates the shell's file dialog object, which Pick
        /// casts to IFileOpenDialog.
        /// </summary>
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialog { }
        /// <summary>
        /// Calls go through the COM vtable by position, so these methods must stay in this order
        /// starting with Show; reordering or removing one makes every later call land in the wrong
        /// slot.
        /// </summary>
        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            [PreserveSig] int Show(IntPtr parent);
            void SetFileTypes(uint count, IntPtr specs);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem item);
            void SetFolder(IShellItem item);
            void GetFolder(out IShellItem item);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
        }
        /// <summary>
        /// Declared in vtable order as well, so GetDisplayName has to keep its third position.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid iid, out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint form, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        }
        /// <summary>
        /// PreserveSig false turns a failing HRESULT into a thrown exception instead of a return
        /// value.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(string path, IntPtr bindContext, [MarshalAs(UnmanagedType.LPStruct)] Guid iid, out IShellItem item);
        public static string Pick(IntPtr owner, string title, string initial)
        {
            IFileOpenDialog dialog = (IFileOpenDialog)new FileOpenDialog();
            try
            {
                // SetOptions replaces the dialog's whole option set with these three flags rather
                // than adding them to the defaults.
                dialog.SetOptions(PickFolders | ForceFileSystem | PathMustExist);
                dialog.SetTitle(title);
                // An initial path that cannot be parsed throws, and the exception is swallowed so
                // the dialog simply opens at its default folder.
                if (!string.IsNullOrEmpty(initial)) try { IShellItem folder; SHCreateItemFromParsingName(initial, IntPtr.Zero, typeof(IShellItem).GUID, out folder); dialog.SetFolder(folder); } catch (Exception) { }
                // Show returns a non-zero HRESULT when the user cancels or the dialog fails, and
                // both cases are reported to the caller as null.
                if (dialog.Show(owner) != 0) return null;
                IShellItem item; dialog.GetResult(out item); string path; item.GetDisplayName(FileSystemPath, out path);
                return path;
            }
            finally { Marshal.ReleaseComObject(dialog); }
        }
    }
}
