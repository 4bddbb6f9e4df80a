/*
 * Opens the shell's folder-selection dialog through COM and returns the chosen file-system path,
 * or null when the user cancels. Select creates a FileOpenDialog, switches it to folder mode and
 * seeds its starting folder from initialPath when that resolves to an existing directory. Every
 * COM object it obtains is released in finally blocks.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

static partial class WindowsFolderPicker {
	const uint FOS_PICKFOLDERS = 0x20;
	const uint FOS_FORCEFILESYSTEM = 0x40;
	const uint FOS_PATHMUSTEXIST = 0x800;
	const uint SIGDN_FILESYSPATH = 0x80058000;
	const int ERROR_CANCELLED = unchecked((int)0x800704C7);

	/// <summary>
	/// COM binds these methods by position, so their declaration order must not change. IShellItem
	/// lists only its leading methods, which is enough because the calls stop at GetDisplayName.
	/// </summary>
	[ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"),
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IFileDialog {
		/// <summary>
		/// PreserveSig returns the HRESULT instead of throwing, so Select can tell a cancel from a
		/// failure.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig)]
		int Show(IntPtr owner);
		void SetFileTypes(uint count, IntPtr filters);
		void SetFileTypeIndex(uint index);
		uint GetFileTypeIndex();
		void Advise(IntPtr handler, out uint cookie);
		void Unadvise(uint cookie);
		void SetOptions(uint options);
		uint GetOptions();
		void SetDefaultFolder(IShellItem item);
		void SetFolder(IShellItem item);
		IShellItem GetFolder();
		IShellItem GetCurrentSelection();
		void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
		[return: MarshalAs(UnmanagedType.LPWStr)]
		string GetFileName();
		void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
		void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
		void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
		IShellItem GetResult();
	}

	[ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
		InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellItem {
		void BindToHandler(IntPtr context, ref Guid handler,
			ref Guid iid, out IntPtr result);
		IShellItem GetParent();
		[return: MarshalAs(UnmanagedType.LPWStr)]
		string GetDisplayName(uint format);
	}

	[DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
	static extern int SHCreateItemFromParsingName(
		[MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr context,
		ref Guid iid, out IShellItem item);

	internal static string Select(IntPtr owner, string initialPath, string title) {
		IFileDialog dialog = (IFileDialog)new FileOpenDialog();
		try {
			dialog.SetOptions(dialog.GetOptions() | FOS_PICKFOLDERS |
				FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
			dialog.SetTitle(title);
			string start = null;
			try {
				// An existing directory is used as is. Otherwise its parent is used, so
				// C:\Games\x\setup.log starts in C:\Games\x. Invalid path characters leave start
				// null and the folder unset.
				start = Directory.Exists(initialPath) ? initialPath : Path.GetDirectoryName(initialPath);
			} catch (ArgumentException) {}
			if (Directory.Exists(start)) {
				Guid iid = typeof(IShellItem).GUID;
				IShellItem item;
				if (SHCreateItemFromParsingName(start, IntPtr.Zero, ref iid, out item) == 0)
					try { dialog.SetFolder(item); } finally { Marshal.ReleaseComObject(item); }
			}
			int result = dialog.Show(owner);
			if (result == ERROR_CANCELLED) return null;
			// Any other failing HRESULT becomes an exception.
			Marshal.ThrowExceptionForHR(result);
			IShellItem selected = dialog.GetResult();
			try { return selected.GetDisplayName(SIGDN_FILESYSPATH); }
			finally { Marshal.ReleaseComObject(selected); }
		} finally {
			Marshal.ReleaseComObject(dialog);
		}
	}
}
