/*
 * Stores accounts and automates logging a client in with them. Store writes the account list and
 * three global settings as line-based text. It encrypts that text with DPAPI for the current
 * Windows user and reads it back, falling back to an AppData folder when the program folder is not
 * writable. Auto.Run starts a client executable, waits for its window and forces it to the
 * foreground. It optionally clicks a calibrated point, then types login, Tab, password and Enter
 * using the input method chosen for the account. ManageForm edits a working copy of the account
 * list through EditForm and exposes the result in its Accounts field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace L2LoginManager
{
    // ===== account store (encrypted with Windows DPAPI, per-user) =====
    public static class Store
    {
        private static readonly byte[] Entropy = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// First line of the decrypted text; Load ignores the whole file when it does not match,
        /// and Save writes it before anything else.
        /// </summary>
        private const string Header = "L2LM1";

        // Where accounts.dat lives: normally next to the executable.
        // If that folder is not writable (e.g. under Program Files), it is
        // stored in %AppData%\L2LoginManager instead.
        public static string FilePath
        {
            get
            {
                string dir = Path.GetDirectoryName(Application.ExecutablePath);
                string beside = Path.Combine(dir, "accounts.dat");
                try
                {
                    // Use it if it already exists, or if the folder is writable.
                    if (!File.Exists(beside))
                    {
                        // Creating and deleting an empty file tests write access only when no file
                        // exists yet; an existing file is returned without a test.
                        using (FileStream fs = File.Open(beside, FileMode.Create, FileAccess.Write)) { }
                        File.Delete(beside);
                    }
                    return beside;
                }
                catch
                {
                    // Any exception from the probe or the path calls ends up here; the folder is
                    // created on demand so Save can write into it.
                    string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                   "L2LoginManager");
                    if (!Directory.Exists(fallback)) Directory.CreateDirectory(fallback);
                    return Path.Combine(fallback, "accounts.dat");
                }
            }
        }

        private static string Esc(string s)
        {
            if (s == null) return "";
            // Backslashes are doubled first so the escapes added next are not doubled again; a bar
            // becomes \p so fields never contain the separator, carriage returns are dropped and
            // newlines become \n. For example a|b\c becomes a\pb\\c.
            return s.Replace("\\", "\\\\").Replace("|", "\\p").Replace("\r", "").Replace("\n", "\\n");
        }

        private static string Unesc(string s)
        {
            StringBuilder sb = new StringBuilder();
            // Reverses Esc by reading each backslash together with the next character: \\ gives a
            // backslash, \p a bar, \n a newline, and any other escaped character is kept; a
            // backslash at the very end is copied as is.
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    i++;
                    if (s[i] == '\\') sb.Append('\\');
                    else if (s[i] == 'p') sb.Append('|');
                    else if (s[i] == 'n') sb.Append('\n');
                    else sb.Append(s[i]);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        public static List<Account> Load()
        {
            // Returns an empty list when the file is absent, cannot be decrypted or lacks the
            // header, and sets the static settings from the S line as a side effect.
            List<Account> result = new List<Account>();
            string path = FilePath;
            if (!File.Exists(path)) return result;

            string text;
            try
            {
                byte[] enc = File.ReadAllBytes(path);
                // Decryption fails for a file protected under another Windows user or with
                // different entropy, and the catch turns that into a warning and an empty list.
                byte[] plain = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
                text = Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not read accounts.dat.\r\n\r\n" + ex.Message +
                                "\r\n\r\nThe file is tied to this Windows user account on this PC.",
                                "Accounts", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return result;
            }

            // Splitting on \n and trimming each line also strips any \r, which Esc never leaves
            // inside a field.
            string[] lines = text.Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != Header) return result;

            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0) continue;
                string[] p = line.Split('|');
                if (p[0] == "S")
                {
                    // Each setting is read only when its field is present; a failed index parse
                    // leaves LastAccount at 0, because TryParse writes 0 on failure.
                    if (p.Length > 1) CloseAfterLogin = p[1] == "1";
                    if (p.Length > 2) MaskAccounts = p[2] == "1";
                    if (p.Length > 3) int.TryParse(p[3], out LastAccount);
                    continue;
                }
                // An account line needs all twelve fields; shorter or unknown lines are skipped
                // without any message.
                if (p[0] != "A" || p.Length < 12) continue;
                Account a = new Account();
                a.Description = Unesc(p[1]);
                a.Login = Unesc(p[2]);
                a.Password = Unesc(p[3]);
                a.ExePath = Unesc(p[4]);
                a.Args = Unesc(p[5]);
                // A field that fails to parse leaves 0 in the account, since TryParse writes 0 on
                // failure.
                int.TryParse(p[6], out a.StartDelayMs);
                int.TryParse(p[7], out a.KeyDelayMs);
                int.TryParse(p[8], out a.FocusTabs);
                int.TryParse(p[9], out a.SendMethod);
                // Invariant culture matches the formatting in Save, so the decimal point is read
                // the same under any regional setting.
                float.TryParse(p[10], System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out a.ClickX);
                float.TryParse(p[11], System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out a.ClickY);
                result.Add(a);
            }
            return result;
        }

        public static void Save(List<Account> list)
        {
            // Writes the header, one S line with the current static settings, then one A line per
            // account in the twelve-field order Load reads, so the two methods must change
            // together. Errors appear in a message box and are not thrown, so callers cannot tell
            // whether the save succeeded.
            StringBuilder sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            sb.Append("S|").Append(CloseAfterLogin ? "1" : "0").Append('|')
              .Append(MaskAccounts ? "1" : "0").Append('|')
              .Append(LastAccount).Append('\n');
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            foreach (Account a in list)
            {
                sb.Append("A|")
                  .Append(Esc(a.Description)).Append('|')
                  .Append(Esc(a.Login)).Append('|')
                  .Append(Esc(a.Password)).Append('|')
                  .Append(Esc(a.ExePath)).Append('|')
                  .Append(Esc(a.Args)).Append('|')
                  .Append(a.StartDelayMs).Append('|')
                  .Append(a.KeyDelayMs).Append('|')
                  .Append(a.FocusTabs).Append('|')
                  .Append(a.SendMethod).Append('|')
                  .Append(a.ClickX.ToString(inv)).Append('|')
                  .Append(a.ClickY.ToString(inv)).Append('\n');
            }
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(sb.ToString());
                byte[] enc = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                // FilePath is evaluated again here, which repeats the write probe.
                File.WriteAllBytes(FilePath, enc);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save accounts.\r\n\r\n" + ex.Message,
                                "Accounts", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Global settings kept in the S line; Load changes them only from fields present in the
        /// file.
        /// </summary>
        public static bool CloseAfterLogin = false;
        public static bool MaskAccounts = false;
        public static int LastAccount = -1;
    }

    // ===== launch client + type credentials =====
    public static class Auto
    {
        /// <summary>
        /// Serialises Run so two logins never send input at the same time.
        /// </summary>
        private static readonly object Gate = new object();

        private static void Key(ushort vk, ushort scan, uint flags)
        {
            Native.INPUT[] inputs = new Native.INPUT[] { MakeKey(vk, scan, flags) };
            INPUTHelperSend(inputs);
        }

        private static Native.INPUT MakeKey(ushort vk, ushort scan, uint flags)
        {
            // Type 1 marks a keyboard INPUT; with KEYEVENTF_SCANCODE or KEYEVENTF_UNICODE Windows
            // takes the key from wScan, not wVk.
            Native.INPUT i = new Native.INPUT();
            i.type = 1;
            i.u.ki.wVk = vk;
            i.u.ki.wScan = scan;
            i.u.ki.dwFlags = flags;
            i.u.ki.time = 0;
            i.u.ki.dwExtraInfo = IntPtr.Zero;
            return i;
        }

        private static void INPUTHelperSend(Native.INPUT[] inputs)
        {
            // The size argument must be the marshalled size of INPUT, or SendInput rejects the
            // call.
            Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Native.INPUT)));
        }

        private static void PressScan(ushort vk, bool shift)
        {
            // Sends the hardware scan code for the virtual key as press, 12 ms hold and release,
            // wrapped in Shift down and Shift up when shift is set.
            ushort scan = (ushort)Native.MapVirtualKey(vk, Native.MAPVK_VK_TO_VSC);
            if (shift) INPUTHelperSend(new Native.INPUT[] { MakeKey(Native.VK_SHIFT, (ushort)Native.MapVirtualKey(Native.VK_SHIFT, Native.MAPVK_VK_TO_VSC), Native.KEYEVENTF_SCANCODE) });
            INPUTHelperSend(new Native.INPUT[] { MakeKey(0, scan, Native.KEYEVENTF_SCANCODE) });
            Thread.Sleep(12);
            INPUTHelperSend(new Native.INPUT[] { MakeKey(0, scan, Native.KEYEVENTF_SCANCODE | Native.KEYEVENTF_KEYUP) });
            if (shift) INPUTHelperSend(new Native.INPUT[] { MakeKey(Native.VK_SHIFT, (ushort)Native.MapVirtualKey(Native.VK_SHIFT, Native.MAPVK_VK_TO_VSC), Native.KEYEVENTF_SCANCODE | Native.KEYEVENTF_KEYUP) });
        }

        private static void PressUnicode(char c)
        {
            // The character itself goes in wScan, so Windows delivers it without consulting the
            // keyboard layout.
            INPUTHelperSend(new Native.INPUT[] { MakeKey(0, c, Native.KEYEVENTF_UNICODE) });
            Thread.Sleep(12);
            INPUTHelperSend(new Native.INPUT[] { MakeKey(0, c, Native.KEYEVENTF_UNICODE | Native.KEYEVENTF_KEYUP) });
        }

        private static void TypeChar(char c, int method, IntPtr hwnd)
        {
            // method 2: PostMessage WM_CHAR (no OS focus needed, least visible)
            if (method == 2)
            {
                Native.PostMessage(hwnd, Native.WM_CHAR, (IntPtr)c, IntPtr.Zero);
                return;
            }
            // method 1: Unicode (always works if the window has keyboard focus)
            if (method == 1)
            {
                PressUnicode(c);
                return;
            }
            // VkKeyScan returns the layout's key in the low byte and the needed modifiers in the
            // high byte, or -1 when no key produces the character; for example 0x0141 yields vk
            // 0x41 with shift set.
            short r = Native.VkKeyScan(c);
            if (r == -1) { PressUnicode(c); return; }
            ushort vk = (ushort)(r & 0xFF);
            bool shift = (r & 0x100) != 0;
            bool needsOther = (r & 0x600) != 0;  // ctrl/alt -> fall back to unicode
            if (needsOther) { PressUnicode(c); return; }
            PressScan(vk, shift);
        }

        private static void TypeString(string s, int method, int keyDelay, IntPtr hwnd)
        {
            foreach (char c in s)
            {
                TypeChar(c, method, hwnd);
                // Pauses after every character, so a 10-character login at the default 45 ms adds
                // about 450 ms, plus hold time for methods other than 2.
                Thread.Sleep(keyDelay);
            }
        }

        // Tab/Enter as real keypresses. method 2 = messages, else scancode.
        private static void SpecialKey(ushort vk, int method, IntPtr hwnd)
        {
            if (method == 2)
            {
                // Posted messages go straight to the window's queue and need no focus; the 20 ms
                // gap separates key down from key up.
                Native.PostMessage(hwnd, Native.WM_KEYDOWN, (IntPtr)vk, IntPtr.Zero);
                Thread.Sleep(20);
                Native.PostMessage(hwnd, Native.WM_KEYUP, (IntPtr)vk, IntPtr.Zero);
                return;
            }
            PressScan(vk, false);
        }

        // Windows refuses SetForegroundWindow from a background process with no
        // recent input. The workaround: temporarily attach our input queue to the
        // thread that owns the target window.
        public static void ForceForeground(IntPtr hwnd)
        {
            if (Native.IsIconic(hwnd))
                Native.ShowWindow(hwnd, Native.SW_RESTORE);

            uint fgThread;
            // The return value is the id of the thread that created the window, which is what
            // AttachThreadInput needs.
            uint targetThread = Native.GetWindowThreadProcessId(hwnd, out fgThread);
            uint ourThread = Native.GetCurrentThreadId();

            Native.AttachThreadInput(ourThread, targetThread, true);
            Native.BringWindowToTop(hwnd);
            Native.ShowWindow(hwnd, Native.SW_SHOW);
            Native.SetForegroundWindow(hwnd);
            // Detaching is required afterwards, otherwise the two threads keep sharing focus and
            // key state.
            Native.AttachThreadInput(ourThread, targetThread, false);
        }

        // Client-area point given as fractions of the window size.
        private static void ClickRelative(IntPtr hwnd, float px, float py)
        {
            Native.RECT rc;
            // No click happens when the client rectangle cannot be read.
            if (!Native.GetClientRect(hwnd, out rc)) return;

            Native.POINT p;  p.X = 0; p.Y = 0;
            Native.ClientToScreen(hwnd, ref p);

            // Inverse of the calibration: origin (100, 50), client 800x600 and fractions 0.5 and
            // 0.5 put the cursor at (500, 350).
            int sx = p.X + (int)(rc.Right * px);
            int sy = p.Y + (int)(rc.Bottom * py);

            Native.SetCursorPos(sx, sy);
            Thread.Sleep(80);

            // Type 0 marks a mouse INPUT; with no move flags the click lands where SetCursorPos
            // put the cursor, after the 80 ms pause.
            Native.INPUT down = new Native.INPUT(); down.type = 0; down.u.mi.dwFlags = Native.MOUSEEVENTF_LEFTDOWN;
            Native.INPUT  up  = new Native.INPUT(); up.type  = 0; up.u.mi.dwFlags  = Native.MOUSEEVENTF_LEFTUP;
            INPUTHelperSend(new Native.INPUT[] { down });
            Thread.Sleep(40);
            INPUTHelperSend(new Native.INPUT[] { up });
        }

        // Find the Win32 window owned by the launched process: enumerate every
        // top-level window and take the first visible one of at least 300x200
        // that belongs to the given pid.
        public static IntPtr FindClientWindow(int pid)
        {
            IntPtr found = IntPtr.Zero;
            Native.EnumWindows(delegate (IntPtr h, IntPtr l)
            {
                uint oPid;
                Native.GetWindowThreadProcessId(h, out oPid);
                // Returning true makes EnumWindows continue with the next window.
                if ((int)oPid != pid) return true;
                if (!Native.IsWindowVisible(h)) return true;
                Native.RECT r;
                if (!Native.GetWindowRect(h, out r)) return true;
                if (r.Right - r.Left < 300 || r.Bottom - r.Top < 200) return true;
                found = h;
                return false;               // stop: we have what we need
            }, IntPtr.Zero);
            return found;
        }

        public static void Run(Account a, Action<string> status)
        {
            // Runs synchronously on the caller's thread, calls status on that same thread, and
            // blocks for at least StartDelayMs plus fixed pauses. It throws when the executable is
            // missing or no window appears within 90 seconds, leaving the started client running
            // in the second case.
            lock (Gate)
            {
                if (!File.Exists(a.ExePath))
                    throw new Exception("Client not found:\r\n" + a.ExePath);

                status("Starting client...");
                string procName = Path.GetFileNameWithoutExtension(a.ExePath);
                // Clients of the same name that run already are left out of the name search below.
                List<int> before = new List<int>();
                // Only the ids are kept, so each Process object is disposed at once.
                foreach (Process p in Process.GetProcessesByName(procName)) { before.Add(p.Id); p.Dispose(); }

                Process launched = Process.Start(new ProcessStartInfo
                {
                    FileName = a.ExePath,
                    Arguments = a.Args ?? "",
                    WorkingDirectory = Path.GetDirectoryName(a.ExePath),
                    UseShellExecute = true
                });

                // Wait for a window owned by the launched pid. Some clients re-exec,
                // so fall back to a process with the same name started since.
                status("Waiting for the client window...");
                IntPtr hwnd = IntPtr.Zero;
                DateTime deadline = DateTime.UtcNow.AddSeconds(90);
                // Process.Start can return null when UseShellExecute starts no new process;
                // focusPid 0 then skips the direct pid search.
                int focusPid = (launched != null) ? launched.Id : 0;
                if (launched != null) launched.Dispose();

                // Polls every 400 ms until the deadline; each pass first tries the launched pid,
                // then any same-named process whose id is not in before.
                while (DateTime.UtcNow < deadline)
                {
                    if (focusPid != 0) hwnd = FindClientWindow(focusPid);

                    // If this pid re-execed into a child, find ITS window too.
                    if (hwnd == IntPtr.Zero)
                    {
                        Process[] ps = Process.GetProcessesByName(procName);
                        foreach (Process p in ps)
                        {
                            if (before.Contains(p.Id)) continue;
                            IntPtr h = FindClientWindow(p.Id);
                            if (h != IntPtr.Zero) { hwnd = h; break; }
                        }
                        foreach (Process p in ps) p.Dispose();
                    }

                    if (hwnd != IntPtr.Zero) break;
                    Thread.Sleep(400);
                }
                if (hwnd == IntPtr.Zero)
                    throw new Exception("The client window never appeared within 90 seconds.");

                status("Waiting for the login screen...");
                // Fixed wait for the login screen, 6000 ms by default from EditForm.
                Thread.Sleep(a.StartDelayMs);

                status("Focusing the client...");
                ForceForeground(hwnd);
                Thread.Sleep(400);

                // optional: click the account field
                if (a.ClickX >= 0f && a.ClickY >= 0f)
                {
                    status("Clicking the login field...");
                    ClickRelative(hwnd, a.ClickX, a.ClickY);
                    Thread.Sleep(250);
                }

                // With FocusTabs 0, the EditForm default, this loop sends nothing.
                for (int i = 0; i < a.FocusTabs; i++)
                {
                    // move keyboard focus to the account field with real TAB presses
                    SpecialKey(Native.VK_TAB, a.SendMethod, hwnd);
                    Thread.Sleep(a.KeyDelayMs);
                }

                status("Typing credentials...");
                // Expects the account field to have focus: login, then Tab to the password field,
                // then Enter to submit.
                TypeString(a.Login, a.SendMethod, a.KeyDelayMs, hwnd);
                Thread.Sleep(120);
                SpecialKey(Native.VK_TAB, a.SendMethod, hwnd);
                Thread.Sleep(120);
                TypeString(a.Password, a.SendMethod, a.KeyDelayMs, hwnd);
                Thread.Sleep(150);
                SpecialKey(Native.VK_RETURN, a.SendMethod, hwnd);

                status("Logged in: " + a.Login);
            }
        }
    }

    // ===== Manage accounts dialog =====
    public class ManageForm : Form
    {
        public List<Account> Accounts;
        private ListView _list;

        public ManageForm(List<Account> accounts)
        {
            // Works on a copy of the list, so the caller's list is unchanged; the caller reads the
            // edited list back from Accounts.
            Accounts = new List<Account>(accounts);
            Text = "Manage accounts";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 330);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9F);

            _list = new ListView();
            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.MultiSelect = false;
            _list.HideSelection = false;
            _list.Location = new Point(10, 10);
            _list.Size = new Size(430, 310);
            _list.Columns.Add("Description", 160);
            _list.Columns.Add("Account", 110);
            _list.Columns.Add("Client", 150);
            _list.DoubleClick += delegate { Edit(); };
            this.Controls.Add(_list);

            AddButton("Add", 0, delegate { Add(); });
            AddButton("Edit", 1, delegate { Edit(); });
            AddButton("Delete", 2, delegate { Remove(); });

            Button close = new Button();
            close.Text = "Close";
            close.Size = new Size(100, 28);
            close.Location = new Point(450, 292);
            close.Click += delegate { Close(); };
            this.Controls.Add(close);
            // Close doubles as the Cancel button so Escape closes the dialog; there is no separate
            // OK, and every change is already in Accounts.
            CancelButton = close;

            Refill();
        }

        private void AddButton(string text, int index, EventHandler click)
        {
            Button b = new Button();
            b.Text = text;
            b.Size = new Size(100, 28);
            // Index 0, 1 and 2 place the buttons at y 10, 44 and 78.
            b.Location = new Point(450, 10 + index * 34);
            b.Click += click;
            this.Controls.Add(b);
        }

        private void Refill()
        {
            // Rebuilds every row from Accounts in list order, so a row index equals a list index,
            // which Edit and Remove rely on. The old selection index is restored when still valid,
            // otherwise row 0 is selected, for example after deleting the last row.
            int sel = (_list.SelectedIndices.Count > 0) ? _list.SelectedIndices[0] : -1;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (Account a in Accounts)
            {
                ListViewItem item = new ListViewItem(a.Description);
                item.SubItems.Add(a.Login);
                item.SubItems.Add(ShortClient(a.ExePath));
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            if (sel >= 0 && sel < _list.Items.Count)
            {
                _list.Items[sel].Selected = true;
                return;
            }
            if (_list.Items.Count > 0) _list.Items[0].Selected = true;
        }

        // "folder\file.exe" of the client path, for the list column
        private static string ShortClient(string exePath)
        {
            // For C:\Games\L2\System\L2.exe this gives System\L2.exe; if a Path call throws on a
            // malformed path, the full path is shown.
            if (string.IsNullOrEmpty(exePath)) return "";
            try
            {
                string dir = Path.GetDirectoryName(exePath);
                string folder = Path.GetFileName(dir);
                return folder + "\\" + Path.GetFileName(exePath);
            }
            catch
            {
                return exePath;
            }
        }

        private int SelIndex
        {
            get { return (_list.SelectedIndices.Count > 0) ? _list.SelectedIndices[0] : -1; }
        }

        private void Add()
        {
            Account a = new Account();
            // seed new accounts from the last one so you don't retype the client
            // path and timing for every account
            if (Accounts.Count > 0)
            {
                // Copies from the last account in list order, not from the selected one.
                Account p = Accounts[Accounts.Count - 1];
                a.ExePath = p.ExePath;
                a.Args = p.Args;
                a.StartDelayMs = p.StartDelayMs;
                a.KeyDelayMs = p.KeyDelayMs;
                a.FocusTabs = p.FocusTabs;
                a.SendMethod = p.SendMethod;
                a.ClickX = p.ClickX;
                a.ClickY = p.ClickY;
            }
            else
            {
                // no existing accounts: default to System\L2.exe next to this program
                string lp = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "System\\L2.exe");
                // ExePath stays null when that file is absent, and EditForm shows an empty client
                // path.
                if (File.Exists(lp)) a.ExePath = lp;
            }
            using (EditForm f = new EditForm(a))
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // f.Value is the same object a, filled in by Commit.
                    Accounts.Add(f.Value);
                    Refill();
                }
        }

        private void Edit()
        {
            int i = SelIndex;
            if (i < 0) return;
            // The form gets the result of Clone() rather than the stored entry, and the list slot
            // is replaced only on OK.
            using (EditForm f = new EditForm(Accounts[i].Clone()))
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    Accounts[i] = f.Value;
                    Refill();
                }
        }

        private void Remove()
        {
            int i = SelIndex;
            if (i < 0) return;
            // Any answer other than Yes cancels the delete.
            if (MessageBox.Show("Delete \"" + Accounts[i].Description + "\"?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Accounts.RemoveAt(i);
            Refill();
        }
    }
}
