/*
 * Installs a desktop app from a zip embedded in this executable into a per-user folder, either
 * silently from the command line or through a small WinForms dialog. Main reads the switches and
 * picks a path, and both paths end in CoreInstaller.Run. Run closes running copies, deletes the
 * old program subfolders, extracts the payload, checks that the Electron runtime arrived, writes
 * per-user uninstall and autostart registry entries, creates shortcuts and can launch the app.
 * Progress leaves Run through an optional callback, which SetupForm marshals back to the UI
 * thread. The steps depend on their order: extraction needs the files unlocked, and registration
 * reads the extracted files.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AliceSetup
{
    /// <summary>
    /// Entry point that returns a process exit code, so silent runs can be checked by a calling
    /// script.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The same version string appears in window titles, status messages, the DisplayVersion
        /// registry value and shortcut descriptions.
        /// </summary>
        public const string AppVersion = "4.6.1";

        /// <summary>
        /// Marks the process DPI-aware so Windows does not bitmap-stretch the fixed pixel layout of
        /// SetupForm on high-DPI screens.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static int Main(string[] args)
        {
            // This must run before any window is created, and the catch lets startup continue
            // where the entry point is unavailable.
            try { SetProcessDPIAware(); } catch { /* 部分系统可能不支持 */ }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool silent = false, noLaunch = false;
            // Switches are trimmed and compared case-insensitively, null arguments count as empty,
            // and unknown ones are ignored. For example, " /S " sets silent, and "/s /nolaunch"
            // installs without a window or a launch.
            foreach (string raw in args)
            {
                string a = (raw ?? "").Trim().ToLowerInvariant();
                if (a == "/s" || a == "-s" || a == "--silent") silent = true;
                if (a == "/nolaunch" || a == "--nolaunch") noLaunch = true;
            }

            // Silent mode shows no UI at all, returning 0 on success and 1 on any exception, with
            // the message on standard error.
            if (silent)
            {
                try
                {
                    CoreInstaller.Run(null, noLaunch);
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }
            // The interactive path returns 0 whether the install succeeded, failed or was
            // cancelled.
            Application.Run(new SetupForm(noLaunch));
            return 0;
        }
    }

    /// <summary>核心安装逻辑：解压内置 payload → 覆盖旧版 → 运行时释放 → 注册快捷方式/卸载项。</summary>
    internal static class CoreInstaller
    {
        /// <summary>
        /// The folder sits under the current user's local app data, which matches the HKCU registry
        /// keys written later.
        /// </summary>
        public static string InstallDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AliceDesk");
            }
        }

        /// <summary>执行安装，增量上报进度（0-100）与状态文本。</summary>
        public static void Run(Action<int, string> report, bool noLaunch)
        {
            // Silent mode passes a null reporter, so each step reports through this null-tolerant
            // wrapper.
            Action<int, string> prog = (pct, msg) => { if (report != null) report(pct, msg); };
            string dir = InstallDir;

            // 1) 关闭旧版进程（覆盖原文件前必须释放占用）。
            prog(8, "正在关闭运行中的旧版 Alice 进程…");
            KillExistingAlice(dir);
            // Process.Kill does not wait for the exit, so this pause gives killed processes time
            // to release file handles before overwriting starts.
            Thread.Sleep(700);

            // 2) 确保安装目录存在（不触碰 data、历史等持久化用户数据）。
            prog(16, "正在准备安装目录（个人配置与历史记录完整保留）…");
            Directory.CreateDirectory(dir);

            // 3) 清理旧程序目录（仅程序本体，不含个人数据）。
            string[] appDirs = new string[] { "src", "assets", "scripts", "test" };
            // Only these four program folders are removed, so files dropped by a new version do
            // not linger, while anything else in the install folder survives. A failed delete is
            // ignored, and extraction then overwrites the files it contains.
            foreach (string sub in appDirs)
            {
                string p = Path.Combine(dir, sub);
                if (Directory.Exists(p)) { try { Directory.Delete(p, true); } catch { /* 单文件覆盖兜底 */ } }
            }

            // 4) 解压内置安装包 → 覆写旧版文件（Node/Electron 运行时也随包按需释放）。
            prog(22, "正在解压 Alice Desk v" + Program.AppVersion + " 与运行环境…");
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                // The resource name must match the embedded name exactly, because a null stream
                // aborts the install with an exception that the dialog shows.
                using (Stream s = asm.GetManifestResourceStream("AlicePayload.zip"))
                {
                    if (s == null) throw new Exception("安装包数据缺失（AlicePayload.zip）。");
                    using (ZipArchive za = new ZipArchive(s, ZipArchiveMode.Read))
                    {
                        // The total is clamped to 1 so an empty archive cannot cause a division by
                        // zero in the progress maths.
                        int idx = 0, total = Math.Max(1, za.Entries.Count);
                        foreach (ZipArchiveEntry entry in za.Entries)
                        {
                            idx++;
                            // Zip entries use forward slashes, and converting them lets the
                            // directory-entry check and the path combining use the Windows
                            // separator.
                            string name = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                            if (string.IsNullOrEmpty(name)) continue;
                            // The combined path is normalised so that ".." segments resolve before
                            // the prefix check, which silently skips any entry landing outside the
                            // install folder.
                            string target = Path.GetFullPath(Path.Combine(dir, name));
                            if (!target.StartsWith(Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase)) continue; // 防 ../ 越界
                            if (name.EndsWith(Path.DirectorySeparatorChar.ToString())) { Directory.CreateDirectory(target); continue; }
                            string parent = Path.GetDirectoryName(target);
                            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                            // FileMode.Create truncates an existing file so it is overwritten. A
                            // file still locked by another process throws here and aborts the
                            // whole install.
                            using (Stream es = entry.Open())
                            using (FileStream fs = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                es.CopyTo(fs);
                            }
                            // Progress is reported every 12th entry and on the last one, mapping
                            // onto 22–84%. For example, with 300 entries, entry 150 gives 22 +
                            // (int)(62*150/300) = 53, and the last entry gives 84, just below the
                            // next step's 88.
                            if (idx % 12 == 0 || idx == total)
                            {
                                int pct = 22 + (int)(62.0 * idx / total);
                                prog(pct, string.Format("正在写入程序文件 ({0}/{1})…", idx, total));
                            }
                        }
                    }
                }
            }

            string electronExe = Path.Combine(dir, "node_modules", "electron", "dist", "electron.exe");
            // Extraction alone does not prove that the runtime was in the payload, and the
            // registry and launch steps below both point at this exe.
            if (!File.Exists(electronExe)) throw new Exception("运行时释放失败：找不到 electron.exe");

            // 5) 注册 Windows 应用信息、快捷方式。
            prog(88, "正在注册 Windows 应用程序与快捷方式…");
            // Registration runs after extraction because the size estimate and the icon check read
            // the extracted files.
            RegisterWindowsApp(dir, electronExe);
            CreateShortcuts(dir);

            // 6) 按需启动并完成。
            if (!noLaunch)
            {
                prog(96, "正在启动 Alice Desk v" + Program.AppVersion + "…");
                // Starts Electron directly with the install folder as its quoted app path, so a
                // path with spaces stays one argument. The installer does not wait for the
                // process.
                var si = new ProcessStartInfo
                {
                    FileName = electronExe,
                    Arguments = "\"" + dir + "\"",
                    WorkingDirectory = dir,
                    UseShellExecute = false
                };
                Process.Start(si);
            }
            prog(100, "安装完成！Alice Desk v" + Program.AppVersion + " 已就绪。");
        }

        /// <summary>关闭可能占用旧版文件的进行中的 Alice/Electron 进程（覆盖安装前置步骤）。</summary>
        private static void KillExistingAlice(string installDir)
        {
            try
            {
                // Only processes named "electron" are considered. Any error while listing them is
                // swallowed, so a process left running shows up later as a locked-file error
                // during extraction.
                foreach (Process p in Process.GetProcessesByName("electron"))
                {
                    try
                    {
                        string exe = "";
                        // Reading MainModule can throw for processes this one cannot inspect. The
                        // path then stays empty, and the check below treats an empty path as a
                        // match.
                        try { exe = p.MainModule != null ? p.MainModule.FileName : ""; } catch { /* 部分进程无权限读取 */ }
                        if (string.IsNullOrEmpty(exe)
                            || exe.IndexOf("AliceDesk", StringComparison.OrdinalIgnoreCase) >= 0
                            || exe.IndexOf("astra-desk", StringComparison.OrdinalIgnoreCase) >= 0
                            || exe.StartsWith(installDir, StringComparison.OrdinalIgnoreCase))
                        {
                            p.Kill();
                        }
                    }
                    catch { /* 进程可能已退出 */ }
                }
            }
            catch { /* 枚举失败则放弃 */ }
        }

        /// <summary>注册 Windows 应用信息（"应用和功能"）、开机自启项（沿用旧 Run 键）。</summary>
        private static void RegisterWindowsApp(string installDir, string electronExe)
        {
            string icoPath = Path.Combine(installDir, "assets", "alice.ico");
            string batPath = Path.Combine(installDir, "uninstall.bat");
            string psPath = Path.Combine(installDir, "scripts", "uninstall.ps1");
            long totalBytes = 0;
            // The size is the sum of every file under the install folder, including kept user
            // data, and unreadable files are skipped.
            try { foreach (string fp in Directory.GetFiles(installDir, "*", SearchOption.AllDirectories)) { try { totalBytes += new FileInfo(fp).Length; } catch { } } } catch { }
            // EstimatedSize is stored in kilobytes with a floor of 1024. For example, 250,000,000
            // bytes gives 244,140.
            int estSizeKb = (int)Math.Max(1024L, totalBytes / 1024L);

            // An HKCU Uninstall key registers the app per user in Apps & Features, and
            // CreateSubKey opens the key if it already exists, so reinstalling overwrites the
            // values.
            using (RegistryKey uk = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AliceDesk"))
            {
                if (uk != null)
                {
                    uk.SetValue("DisplayName", "Alice Desk", RegistryValueKind.String);
                    uk.SetValue("DisplayVersion", Program.AppVersion, RegistryValueKind.String);
                    uk.SetValue("Publisher", "Alice Desk", RegistryValueKind.String);
                    uk.SetValue("InstallLocation", installDir, RegistryValueKind.String);
                    if (File.Exists(icoPath)) uk.SetValue("DisplayIcon", icoPath, RegistryValueKind.String);
                    // cmd /c strips the outermost quote pair, so doubling the quotes leaves the
                    // batch path quoted for paths with spaces.
                    uk.SetValue("UninstallString", "cmd.exe /c \"\"" + batPath + "\"\"", RegistryValueKind.String);
                    uk.SetValue("QuietUninstallString",
                        "powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"" + psPath + "\" -Silent",
                        RegistryValueKind.String);
                    uk.SetValue("EstimatedSize", estSizeKb, RegistryValueKind.DWord);
                    uk.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
                    // These two flags hide the Modify and Repair options, leaving only Uninstall.
                    uk.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    uk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
            // 开机自启（如存在旧键则更新为当前安装路径）
            try
            {
                // The Run key is opened writable, and the autostart value is only rewritten when
                // it already exists, so a first install never turns on autostart. Errors are
                // ignored.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (rk != null && rk.GetValue("com.normeto.astra") != null)
                        rk.SetValue("com.normeto.astra", "\"" + electronExe + "\" \"" + installDir + "\" --autostart", RegistryValueKind.String);
                }
            }
            catch { }
        }

        /// <summary>在开始菜单与桌面创建快捷方式（VBScript 脚本静默启动，无窗口闪烁）。</summary>
        private static void CreateShortcuts(string installDir)
        {
            string icoPath = Path.Combine(installDir, "assets", "alice.ico");
            string vbsPath = Path.Combine(installDir, "launch.vbs");
            string uninstBat = Path.Combine(installDir, "uninstall.bat");

            Type shellType = null;
            // Mono has no COM activation and throws here, where .NET Framework returns null.
            try { shellType = Type.GetTypeFromProgID("WScript.Shell"); } catch (NotImplementedException) { /* 无 COM 环境 */ }
            if (shellType == null) return;
            object shell = Activator.CreateInstance(shellType);

            // Each shortcut is built in its own try, so one failure neither stops the others nor
            // fails the install.
            Action<string, string, string, string> make = (lnkPath, target, args, desc) =>
            {
                try
                {
                    object shortcut = shellType.InvokeMember("CreateShortcut",
                        BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                    Type t = shortcut.GetType();
                    t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { target });
                    if (!string.IsNullOrEmpty(args))
                        t.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcut, new object[] { args });
                    t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { installDir });
                    if (File.Exists(icoPath))
                        t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { icoPath + ",0" });
                    t.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { desc });
                    t.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                }
                catch { }
            };

            // 开始菜单文件夹
            string menuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Alice Desk");
            Directory.CreateDirectory(menuDir);
            // The app shortcuts run launch.vbs through wscript.exe, while the uninstall shortcut
            // below targets the batch file directly.
            make(Path.Combine(menuDir, "Alice Desk.lnk"), "wscript.exe", "\"" + vbsPath + "\"", "Alice Desk v" + Program.AppVersion);
            make(Path.Combine(menuDir, "Uninstall Alice Desk.lnk"), uninstBat, "", "Uninstall Alice Desk");

            // 桌面
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The desktop shortcut is only made when the desktop folder resolves and exists.
            if (!string.IsNullOrEmpty(desk) && Directory.Exists(desk))
                make(Path.Combine(desk, "Alice.lnk"), "wscript.exe", "\"" + vbsPath + "\"", "Alice Desk v" + Program.AppVersion);
        }
    }

    /// <summary>
    /// Dialog that runs CoreInstaller.Run off the UI thread and shows its progress. _running blocks
    /// re-entry and closing, while _done turns the Install button into a finish button.
    /// </summary>
    internal class SetupForm : Form
    {
        private readonly bool _noLaunch;
        private readonly Label _lblStatus;
        private readonly Panel _barTrack;
        private readonly Panel _barFill;
        private readonly Button _btnInstall;
        private readonly Button _btnClose;
        private bool _running;
        private bool _done;

        public SetupForm(bool noLaunch)
        {
            _noLaunch = noLaunch;
            Text = "Alice Desk v" + Program.AppVersion + " 安装程序";
            ClientSize = new Size(460, 260);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(7, 16, 20);
            ForeColor = Color.FromArgb(231, 236, 235);
            Font = new Font("Microsoft YaHei UI", 9.5f);
            // Reuses the installer exe's own icon, and the window keeps the default icon if that
            // fails.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // 标题
            var title = new Label
            {
                Text = "ALICE DESK  v" + Program.AppVersion,
                Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(231, 236, 235),
                Location = new Point(28, 26),
                AutoSize = true
            };
            Controls.Add(title);

            var accent = new Panel
            {
                BackColor = Color.FromArgb(122, 212, 223),
                Location = new Point(28, 60),
                Size = new Size(404, 2)
            };
            Controls.Add(accent);

            var sub = new Label
            {
                Text = "独立离线安装 · 自动覆写旧版（保留个人设置、密钥、Skills 与历史记录）\n安装位置：" + CoreInstaller.InstallDir,
                ForeColor = Color.FromArgb(167, 182, 184),
                Location = new Point(28, 76),
                Size = new Size(404, 44)
            };
            Controls.Add(sub);

            _lblStatus = new Label
            {
                Text = "准备就绪，点击下方按钮开始安装。",
                ForeColor = Color.FromArgb(231, 236, 235),
                Location = new Point(28, 136),
                Size = new Size(404, 22)
            };
            Controls.Add(_lblStatus);

            // The progress bar is two panels: a dark track and a fill child, whose width
            // DoInstallCore sets as a share of the track.
            _barTrack = new Panel
            {
                BackColor = Color.FromArgb(19, 36, 44),
                Location = new Point(28, 166),
                Size = new Size(404, 8)
            };
            _barFill = new Panel
            {
                BackColor = Color.FromArgb(122, 212, 223),
                Location = new Point(0, 0),
                Size = new Size(0, 8)
            };
            _barTrack.Controls.Add(_barFill);
            Controls.Add(_barTrack);

            _btnInstall = new Button
            {
                Text = "立即安装",
                Location = new Point(236, 200),
                Size = new Size(106, 34),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(28, 62, 72),
                ForeColor = Color.FromArgb(231, 236, 235),
                Cursor = Cursors.Hand
            };
            _btnInstall.FlatAppearance.BorderColor = Color.FromArgb(122, 212, 223);
            _btnInstall.Click += OnInstallClick;
            Controls.Add(_btnInstall);

            _btnClose = new Button
            {
                Text = "取消",
                Location = new Point(350, 200),
                Size = new Size(82, 34),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(14, 26, 32),
                ForeColor = Color.FromArgb(167, 182, 184),
                Cursor = Cursors.Hand
            };
            _btnClose.FlatAppearance.BorderColor = Color.FromArgb(46, 68, 76);
            // The close button is disabled while an install runs, and the FormClosing handler
            // below also blocks the title-bar close.
            _btnClose.Click += (s, e) => Close();
            Controls.Add(_btnClose);
            // The title-bar close is held off too while the install runs, like the Close button.
            FormClosing += (s, e) => { if (_running) e.Cancel = true; };
        }

        /// <summary>
        /// An async void event handler, whose code after the await resumes on the UI thread, so it
        /// can update controls directly.
        /// </summary>
        private async void OnInstallClick(object sender, EventArgs e)
        {
            if (_running) return;
            // After a successful install, the relabelled button closes the dialog.
            if (_done) { Close(); return; }

            _running = true;
            _btnInstall.Enabled = false;
            _btnClose.Enabled = false;

            try
            {
                await Task.Run(DoInstallCore);
                _done = true;
                _btnInstall.Text = "完成";
                _btnInstall.Enabled = true;
                _btnClose.Visible = false;
                // With Cancel hidden, the finish button moves right to take its place.
                _btnInstall.Location = new Point(326, 200);
            }
            catch (Exception ex)
            {
                // On failure, both buttons come back, so the user can close or retry. A retry
                // reruns every step from the start.
                _lblStatus.Text = "安装失败：" + ex.Message;
                _lblStatus.ForeColor = Color.FromArgb(240, 138, 126);
                _btnInstall.Enabled = true;
                _btnClose.Enabled = true;
                MessageBox.Show(this, ex.Message, "Alice Desk 安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Cleared in finally so that closing works again after either success or failure.
                _running = false;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Each report is posted with BeginInvoke, and the IsDisposed
        /// check drops reports once the form is gone.
        /// </summary>
        private void DoInstallCore()
        {
            CoreInstaller.Run((pct, msg) =>
            {
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    _lblStatus.Text = msg;
                    // The percent is clamped to 0–100 before scaling. For example, 53% of the
                    // 404-pixel track is (int)(404*53/100.0) = 214 pixels.
                    _barFill.Width = (int)(_barTrack.Width * Math.Max(0, Math.Min(100, pct)) / 100.0);
                }));
            }, _noLaunch);
        }
    }
}
