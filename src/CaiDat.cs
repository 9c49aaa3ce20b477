using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

// Trinh cai dat / go cai dat Xuong Ma QR -- KHONG can mang.
// Hai che do, cung 1 file exe:
//   CaiDat.exe      -> cai: giai nen app.html + app.ico vao %LocalAppData%\XuongMaQR,
//                      tao loi tat Desktop + menu Start (chay bang Chrome --app, dung
//                      camera): KHONG co thanh dia chi/tab.
//   CaiDat.exe /go  -> go cai: xoa loi tat + thu muc (duoc copy thanh XuongMaQR-GoCaiDat.exe
//                      trong thu muc cai, de van go duoc du file goc da xoa).
// Bien moi truong XMQR_TEST_ROOT: dung de TEST - chuyen moi dich (%LocalAppData%,
// Desktop, Start Menu) sang thu muc tam thay vi cai that vao may.
static partial class CaiDat
{
    const string TEN = "Xưởng Mã QR";
    // Registry cai dat / go cai dat:Control Panel > Programs and Features >
    // Uninstall a program (vao link "Go cai dat" ben trong -> chay /go).
    const string KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\XuongMaQR";

    /// <summary>
    /// When set, every target folder moves under this root, the registry is left untouched, prompts
    /// go to the console and answer Yes, and nothing is launched.
    /// </summary>
    static readonly string TEST = Environment.GetEnvironmentVariable("XMQR_TEST_ROOT");
    static string Root(Environment.SpecialFolder sf, string sub)
    {
        if (TEST == null) return Environment.GetFolderPath(sf);
        return Path.Combine(TEST, sub);
    }
    static string Dest { get { return Path.Combine(Root(Environment.SpecialFolder.LocalApplicationData, "local"), "XuongMaQR"); } }
    static string Desktop { get { return Path.Combine(Root(Environment.SpecialFolder.DesktopDirectory, "desk"), "Xưởng Mã QR.lnk"); } }
    static string Menu { get { return Path.Combine(Root(Environment.SpecialFolder.Programs, "prog"), TEN); } }

    static DialogResult Hoi(string m, MessageBoxButtons b, MessageBoxIcon i)
    {
        if (TEST != null) { Console.WriteLine(m); return DialogResult.Yes; }
        return MessageBox.Show(m, TEN, b, i);
    }

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            // Any first argument other than /go, in any case, means install.
            if (args.Length > 0 && args[0].Equals("/go", StringComparison.OrdinalIgnoreCase)) GoCaiDat();
            else CaiVao();
        }
        catch (Exception ex) { Hoi("Có lỗi xảy ra:\n" + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    static void CaiVao()
    {
        // The HTML file decides whether this is an update; rewriting it keeps the browser's stored
        // history because the file URL stays the same.
        bool daCai = File.Exists(Path.Combine(Dest, "Xuong Ma QR.html"));
        string chao = daCai ? "Máy này đã có Xưởng Mã QR.\nCập nhật lên bản mới? (Lịch sử mã cũ vẫn giữ nguyên)" : "Cài Xưởng Mã QR vào máy này?\n\nApp tạo mã QR đẹp, dùng mãi không hết hạn, chạy không cần mạng.";
        if (Hoi(chao, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        Directory.CreateDirectory(Dest);
        string htmlDest = Path.Combine(Dest, "Xuong Ma QR.html");
        string icoDest = Path.Combine(Dest, "app.ico");
        GhiTaiNguyen("app.html", htmlDest);
        GhiTaiNguyen("app.ico", icoDest);

        // File go cai dat: copy chinh file exe nay thanh XuongMaQR-GoCaiDat.exe trong thu muc cai.
        string unExe = Path.Combine(Dest, "XuongMaQR-GoCaiDat.exe");
        // Copies the running exe into the install folder so uninstall still works after the
        // original download is deleted.
        string nowExe = Assembly.GetExecutingAssembly().Location;
        // When run as the installed uninstaller copy itself, copying onto its own path would fail
        // on the locked file, so the copy is skipped.
        if (!string.Equals(Path.GetFullPath(nowExe), Path.GetFullPath(unExe), StringComparison.OrdinalIgnoreCase))
            File.Copy(nowExe, unExe, true);

        string browser = TimTrinhDuyet();
        // The file URL is what the browser keys its stored data on, so the install path must stay
        // fixed across updates.
        string url = new Uri(htmlDest).AbsoluteUri;
        // Mo bang Chrome o che do --app: cua so rieng, khong thanh dia chi.
        string target = browser ?? htmlDest;
        // With no Chrome or Edge the shortcut points at the HTML file itself with no arguments,
        // opening it in the default handler.
        string args = browser != null ? "--app=\"" + url + "\" --window-size=1340,920" : "";

        // Both shortcut folders must exist before IPersistFile.Save writes into them.
        Directory.CreateDirectory(Menu);
        Directory.CreateDirectory(Path.GetDirectoryName(Desktop));
        TaoLoiTat(Desktop, target, args, icoDest, Dest, "Tạo mã QR đẹp, dùng mãi không hết hạn");
        TaoLoiTat(Path.Combine(Menu, "Xưởng Mã QR.lnk"), target, args, icoDest, Dest, "Tạo mã QR đẹp, dùng mãi không hết hạn");
        TaoLoiTat(Path.Combine(Menu, "Gỡ cài đặt Xưởng Mã QR.lnk"), unExe, "/go", unExe, Dest, "Gỡ Xưởng Mã QR khỏi máy");

        // Dang ky muc goc trong Programs and Features.
        if (TEST == null)
        {
            // Written under the current user only, so no admin rights are needed; the uninstall
            // entry runs the copied exe with /go.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KEY))
            {
                k.SetValue("DisplayName", TEN);
                k.SetValue("DisplayVersion", "1.0");
                k.SetValue("Publisher", "TalleDex");
                k.SetValue("DisplayIcon", icoDest);
                k.SetValue("InstallLocation", Dest);
                k.SetValue("UninstallString", "\"" + unExe + "\" /go");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        string them = browser == null ? "\n\n(Máy chưa có Chrome hoặc Edge nên app sẽ mở bằng trình duyệt mặc định.)" : "";
        Hoi("Cài đặt xong!\n\nBiểu tượng \"Xưởng Mã QR\" đã có trên màn hình và trong menu Start." + them,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        if (TEST != null) return;
        // Mo luon
        if (browser != null) Process.Start(browser, args);
        else Process.Start(htmlDest);
    }

    static void GoCaiDat()
    {
        if (Hoi("Gỡ Xưởng Mã QR khỏi máy này?\n(Các ảnh mã QR anh đã tải về vẫn còn nguyên.)", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // Each removal swallows its own error so a missing or locked item does not stop the rest
        // of uninstall.
        try { File.Delete(Desktop); } catch { }
        try { if (Directory.Exists(Menu)) Directory.Delete(Menu, true); } catch { }
        if (TEST == null)
        {
            try { Registry.CurrentUser.DeleteSubKeyTree(KEY); } catch { }
        }
        // The folder holds the running uninstaller copy, so it cannot be deleted in-process; a
        // detached cmd waits 2 seconds for this process to exit, then removes it. It is started
        // only once the message below is closed, so the wait counts from then, however long that takes.
        ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + Dest + "\"");
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        psi.CreateNoWindow = true;
        Hoi("Đã gỡ xong Xưởng Mã QR.", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Process.Start(psi);
    }

    static void GhiTaiNguyen(string ten, string dich)
    {
        // The resource names must match the embedded names exactly; a wrong name yields a null
        // stream and CopyTo then throws, which Main reports.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ten))
        using (FileStream f = File.Create(dich))
            s.CopyTo(f);
    }

    // Tim Chrome roi Edge - khong co trinh duyet thi null (se mo bang trinh mac dinh).
    static string TimTrinhDuyet()
    {
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // On 32-bit Windows this variable is absent, so both Program Files paths become the same
        // folder.
        string pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? pf;
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Checked in order: Chrome machine-wide, Chrome 32-bit, Chrome per-user, then Edge; the
        // first existing path wins.
        string[] ung = new[] {
            Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(local, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
        };
        foreach (string u in ung) if (File.Exists(u)) return u;
        return null;
    }

    // Tao Shortcut .lnk qua COM IShellLinkW (ho tro Arguments + Unicode).
    static void TaoLoiTat(string lnk, string target, string args, string icon, string wd, string mota)
    {
        IShellLinkW link = (IShellLinkW)new ShellLink();
        link.SetPath(target);
        link.SetArguments(args);
        link.SetIconLocation(icon, 0);
        link.SetWorkingDirectory(wd);
        link.SetDescription(mota);
        ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
    }

    /// <summary>
    /// Method order must match the IShellLinkW vtable exactly; COM calls go by slot, so the unused
    /// getters stay declared to keep SetPath and the others at the right positions.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder f, int cch, IntPtr pfd, int fl);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder n, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string n);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder d, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string d);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder a, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string a);
        void GetHotkey(out short h);
        void SetHotkey(short h);
        void GetShowCmd(out int c);
        void SetShowCmd(int c);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder p, int cch, out int i);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string p, int i);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string p, int r);
        void Resolve(IntPtr hwnd, int fl);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string f);
    }
}
