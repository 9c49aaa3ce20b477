using System.Runtime.InteropServices;

static partial class CaiDat
{
    // Doi tuong loi tat cua Windows shell (CLSID_ShellLink): TaoLoiTat ep no sang IShellLinkW va IPersistFile.
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }
}
