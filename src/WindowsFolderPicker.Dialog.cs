/*
 * The other part of WindowsFolderPicker: the shell's COM file-open dialog class, which Select
 * creates and casts to IFileDialog.
 */
using System.Runtime.InteropServices;

static partial class WindowsFolderPicker {
	[ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
	class FileOpenDialog {}
}
