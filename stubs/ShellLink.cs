// Stand-in for the Windows shell's link object (ShellLink, a COM class), which Mono cannot create:
// it keeps what the setters are given, and Save writes it to the .lnk file as text, one Name=value a line.
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices.ComTypes;

static partial class CaiDat
{
    class ShellLink : IShellLinkW, IPersistFile
    {
        string path, arguments, iconLocation, workingDirectory, description;

        /// <summary>
        /// Getters here leave buffers unfilled, where the shell's link object returns the stored
        /// path, description, directory, arguments and icon.
        /// </summary>
        public void GetPath(StringBuilder f, int cch, IntPtr pfd, int fl) { }
        public void GetIDList(out IntPtr ppidl) { ppidl = IntPtr.Zero; }
        public void SetIDList(IntPtr pidl) { }
        public void GetDescription(StringBuilder n, int cch) { }
        public void SetDescription(string n) { description = n; }
        public void GetWorkingDirectory(StringBuilder d, int cch) { }
        public void SetWorkingDirectory(string d) { workingDirectory = d; }
        public void GetArguments(StringBuilder a, int cch) { }
        public void SetArguments(string a) { arguments = a; }
        public void GetHotkey(out short h) { h = 0; }
        /// <summary>
        /// The hotkey and show command are dropped here; the shell's link object keeps them.
        /// </summary>
        public void SetHotkey(short h) { }
        public void GetShowCmd(out int c) { c = 0; }
        public void SetShowCmd(int c) { }
        public void GetIconLocation(StringBuilder p, int cch, out int i) { i = 0; }
        public void SetIconLocation(string p, int i) { iconLocation = p + "," + i; }
        public void SetRelativePath(string p, int r) { }
        public void Resolve(IntPtr hwnd, int fl) { }
        public void SetPath(string f) { path = f; }

        public void GetClassID(out Guid id) { id = Guid.Empty; }
        public int IsDirty() { return 0; }
        public void Load(string file, int mode) { }
        public void Save(string file, bool remember)
        {
            File.WriteAllText(file, "Path=" + path + "\nArguments=" + arguments + "\nIconLocation=" + iconLocation
                + "\nWorkingDirectory=" + workingDirectory + "\nDescription=" + description + "\n");
        }
        public void SaveCompleted(string file) { }
        public void GetCurFile(out string file) { file = null; }
    }
}
