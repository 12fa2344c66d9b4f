using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using L2Update;

namespace GameLauncher
{
    public class MainForm : Form, IUpdateUi
    {
        static readonly Color Bg = Color.FromArgb(200, 178, 146);
        static readonly Color Panel2 = Color.FromArgb(178, 152, 116);
        static readonly Color Fg = Color.FromArgb(56, 38, 22);
        static readonly Color Dim = Color.FromArgb(96, 70, 44);
        static readonly Color Border = Color.FromArgb(120, 90, 56);
        static readonly Color Gold = Color.FromArgb(214, 176, 92);

        readonly string _root;
        readonly string _self;
        readonly Config _cfg;
        Label _status;
        PictureBox _bg;
        TextBox _news;
        FlatBar _barFile;
        FlatBar _barTotal;
        Button _play;
        Button _check;
        Button _site;
        Button _accBtn;
        ComboBox _acc;
        CheckBox _dmgWin;
        List<L2LoginManager.Account> _accounts;
        bool _loggingIn;
        Manifest _manifest;
        bool _busy;

        public MainForm()
        {
            _self = Application.ExecutablePath;
            _root = System.IO.Path.GetDirectoryName(_self);
            _cfg = GameLauncher.Config.Load(_root);
            Text = _cfg.Title;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(640, 400);
            BackColor = Bg;
            ForeColor = Fg;
            Font = new Font("Segoe UI", 9f);
            try { Icon = Icon.ExtractAssociatedIcon(_self); } catch { }

            _bg = new PictureBox();
            _bg.Location = new Point(0, 0);
            _bg.Size = new Size(640, 294);
            _bg.SizeMode = PictureBoxSizeMode.StretchImage;
            _bg.BackColor = Bg;
            _bg.Paint += delegate(object s, PaintEventArgs e)
            {
                if (_bg.Image == null) return;
                // Fades the bottom FadePx rows of the image into the form colour. The brush
                // rectangle extends one pixel beyond each edge to avoid a seam line at the
                // gradient's ends.
                Rectangle f = new Rectangle(0, _bg.Height - FadePx, _bg.Width, FadePx);
                using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(f.X, f.Y - 1, f.Width, f.Height + 2), Color.FromArgb(0, Bg), Bg, LinearGradientMode.Vertical))
                    e.Graphics.FillRectangle(br, f);
            };
            Controls.Add(_bg);

            _news = new TextBox();
            _news.Multiline = true;
            _news.ReadOnly = true;
            _news.ScrollBars = ScrollBars.Vertical;
            _news.BorderStyle = BorderStyle.None;
            _news.BackColor = Panel2;
            _news.ForeColor = Fg;
            _news.Location = new Point(20, 60);
            _news.Size = new Size(600, 200);
            _news.Text = "Loading news...";
            _news.TabStop = false;
            Controls.Add(_news);
            _news.BringToFront();

            _status = new Label();
            _status.Text = "";
            _status.ForeColor = Fg;
            _status.BackColor = Color.Transparent;
            _status.Font = new Font("Segoe UI Semibold", 9f);
            _status.AutoSize = false;
            _status.AutoEllipsis = true;
            _status.Location = new Point(20, 270);
            _status.Size = new Size(600, 20);
            _bg.Controls.Add(_status);


            _barFile = new FlatBar();
            _barFile.Location = new Point(20, 294);
            _barFile.Size = new Size(600, 10);
            _barFile.Maximum = 1000;
            Controls.Add(_barFile);
            _barTotal = new FlatBar();
            _barTotal.Location = new Point(20, 310);
            _barTotal.Size = new Size(600, 18);
            _barTotal.Maximum = 1000;
            Controls.Add(_barTotal);

            _dmgWin = new CheckBox();
            _dmgWin.Text = "Use separate damage window";
            _dmgWin.ForeColor = Dim;
            _dmgWin.BackColor = Color.Transparent;
            _dmgWin.FlatStyle = FlatStyle.Flat;
            _dmgWin.FlatAppearance.BorderColor = Border;
            _dmgWin.AutoSize = false;
            _dmgWin.Location = new Point(20, 327);
            _dmgWin.Size = new Size(230, 17);
            _dmgWin.Cursor = Cursors.Hand;
            _dmgWin.Checked = LoadDamageWindowSetting();
            _dmgWin.CheckedChanged += delegate { SaveDamageWindowSetting(_dmgWin.Checked); };
            Controls.Add(_dmgWin);
            _dmgWin.SendToBack();

            _site = MakeButton("Website", new Point(20, 346), new Size(110, 36));
            _site.Click += delegate { OpenWebsite(); };
            _check = MakeButton("Check files", new Point(140, 346), new Size(110, 36));
            _check.Click += delegate { StartUpdate(true); };

            Label accLbl = new Label();
            accLbl.Text = "Account";
            accLbl.ForeColor = Dim;
            accLbl.BackColor = Color.Transparent;
            accLbl.AutoSize = true;
            accLbl.Location = new Point(258, 332);
            Controls.Add(accLbl);
            _acc = new ThemedCombo(Panel2, Fg, Border, Color.FromArgb(150, 120, 80));
            _acc.DropDownStyle = ComboBoxStyle.DropDownList;
            _acc.Location = new Point(260, 352);
            _acc.Size = new Size(150, 24);
            Controls.Add(_acc);
            _accBtn = MakeButton("Edit", new Point(414, 351), new Size(48, 26));
            _accBtn.Click += delegate { ManageAccounts(); };
            _accounts = L2LoginManager.Store.Load();
            RefillAccounts();
            _acc.SelectedIndexChanged += delegate
            {
                // Combo index 0 is "(manual login)", so the stored index is the combo index minus
                // 1, and -1 means manual. Saving is skipped when nothing changed, which also
                // covers the selection set by RefillAccounts.
                int now = _acc.SelectedIndex - 1;
                if (now == L2LoginManager.Store.LastAccount) return;
                L2LoginManager.Store.LastAccount = now;
                L2LoginManager.Store.Save(_accounts);
            };

            _play = MakeButton("PLAY", new Point(470, 342), new Size(150, 44));
            _play.Font = new Font("Segoe UI Semibold", 13f);
            _play.BackColor = Color.FromArgb(52, 96, 56);
            _play.ForeColor = Color.FromArgb(245, 232, 200);
            _play.FlatAppearance.BorderColor = Color.FromArgb(34, 70, 38);
            _play.FlatAppearance.MouseOverBackColor = Color.FromArgb(66, 118, 70);
            _play.Enabled = false;
            _play.Click += delegate { Play(); };
            AcceptButton = _play;
            Shown += delegate { CleanupOldSelf(); LoadNewsAsync(); LoadBackgroundAsync(); StartUpdate(false); };
        }

        Button MakeButton(string text, Point loc, Size size)
        {
            Button b = new Button();
            b.Text = text;
            b.Location = loc;
            b.Size = size;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Border;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(190, 165, 128);
            b.BackColor = Panel2;
            b.ForeColor = Fg;
            b.Cursor = Cursors.Hand;
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Posts work to the UI thread without waiting. After the form closes, BeginInvoke throws
        /// InvalidOperationException, which is dropped so worker threads can finish quietly.
        /// </summary>
        void Ui(MethodInvoker d)
        {
            if (IsDisposed) return;
            try { BeginInvoke(d); } catch (InvalidOperationException) { }
        }

        public void Status(string text)
        {
            Ui(delegate { _status.Text = text; });
        }

        const int FadePx = 40;
        long _lastFileUi;
        long _lastTotalUi;

        static bool Throttle(ref long last, long done, long total)
        {
            long now = Environment.TickCount;
            // Redraws at most every 50 ms, but a final update (done >= total) always goes through.
            // The now >= last test lets a wrapped TickCount pass instead of blocking updates.
            if (done < total && now - last < 50 && now >= last) return false;
            last = now;
            return true;
        }

        static int Permille(long done, long total)
        {
            if (total <= 0) return 0;
            // Scales to 0..1000 to match the bars' Maximum. For example, 512 of 2048 bytes gives
            // 250. The result is clamped in case done exceeds total or is negative.
            long v = done * 1000 / total;
            return (int)Math.Max(0, Math.Min(1000, v));
        }

        public void FileProgress(long done, long total)
        {
            if (!Throttle(ref _lastFileUi, done, total)) return;
            int v = Permille(done, total);
            Ui(delegate { _barFile.Value = v; });
        }

        public void TotalProgress(long done, long total)
        {
            if (!Throttle(ref _lastTotalUi, done, total)) return;
            int v = Permille(done, total);
            Ui(delegate { _barTotal.Value = v; });
        }

        void SetBusy(bool busy)
        {
            _busy = busy;
            _check.Enabled = !busy;
            if (busy) _play.Enabled = false;
        }

        void RefillAccounts()
        {
            _acc.BeginUpdate();
            _acc.Items.Clear();
            _acc.Items.Add("(manual login)");
            foreach (L2LoginManager.Account a in _accounts)
                _acc.Items.Add(a.Description.Length > 0 ? a.Description : (L2LoginManager.Store.MaskAccounts ? "+++" : a.Login));
            _acc.EndUpdate();
            // Maps the stored account index back to combo positions. An out-of-range value falls
            // back to manual login.
            int want = L2LoginManager.Store.LastAccount + 1;
            _acc.SelectedIndex = want >= 0 && want < _acc.Items.Count ? want : 0;
        }

        void ManageAccounts()
        {
            using (L2LoginManager.ManageForm m = new L2LoginManager.ManageForm(_accounts))
            {
                m.ShowDialog(this);
                _accounts = m.Accounts;
                // Keeps LastAccount in range after accounts are removed. With an empty list it
                // becomes -1, which is manual login.
                if (L2LoginManager.Store.LastAccount >= _accounts.Count) L2LoginManager.Store.LastAccount = _accounts.Count - 1;
                L2LoginManager.Store.Save(_accounts);
                RefillAccounts();
            }
        }

        L2LoginManager.Account SelectedAccount()
        {
            int i = _acc.SelectedIndex - 1;
            return i >= 0 && i < _accounts.Count ? _accounts[i] : null;
        }

        void SetLoggingIn(bool on)
        {
            _loggingIn = on;
            _play.Enabled = !on;
            _check.Enabled = !on;
            _acc.Enabled = !on;
            _accBtn.Enabled = !on;
        }

        void StartUpdate(bool full)
        {
            // Update and auto-login both drive the same buttons and game files, so they never run
            // at once.
            if (_busy || _loggingIn) return;
            // Puts back any SystemMsg file that ApplyDamageWindowChoice swapped out, so the
            // updater compares the real file.
            RestoreModdedSystemMsg();
            SetBusy(true);
            _barFile.Value = 0;
            _barTotal.Value = 0;
            // Runs the update off the UI thread. Any exception becomes an UpdateResult with Error
            // set, so UpdateDone always runs and clears the busy state.
            Thread t = new Thread(delegate()
            {
                UpdateResult r;
                try
                {
                    Updater u = new Updater(this, _root, _cfg.UpdateUrl, _self);
                    r = u.Run(full);
                }
                catch (Exception e)
                {
                    r = new UpdateResult();
                    r.Error = e.Message;
                }
                Ui(delegate { UpdateDone(r); });
            });
            t.IsBackground = true;
            t.Start();
        }

        void UpdateDone(UpdateResult r)
        {
            SetBusy(false);
            if (r.Manifest != null) _manifest = r.Manifest;
            // The new launcher binary is already in place. The current process starts it and
            // exits. The leftover ".old" file is removed by CleanupOldSelf on the next start.
            if (r.SelfUpdated)
            {
                _status.Text = "Launcher updated - restarting...";
                try { Process.Start(_self); } catch { }
                Close();
                return;
            }
            bool gameReady = File.Exists(GameExePath());
            if (r.Error == null)
            {
                _status.Text = r.Updated > 0 ? "Updated " + r.Updated + " file(s). Ready to play." : "Client is up to date. Ready to play.";
                _play.Enabled = gameReady;
                if (!gameReady) _status.Text = "Game exe not found: " + GameExePath();
            }
            else if (!r.Online)
            {
                _status.Text = r.Error;
                _play.Enabled = _cfg.AllowOffline && gameReady;
            }
            else
            {
                _status.Text = "Update failed. Press Check files to retry.";
                _play.Enabled = false;
                MessageBox.Show(this, r.Error, _cfg.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            if (_play.Enabled) _play.Focus();
        }

        string GameExePath()
        {
            // A non-empty exe path from the manifest wins over the config. If PathUtil.Combine
            // rejects it, the config path is used instead.
            string rel = _manifest != null && _manifest.Exe.Length > 0 ? _manifest.Exe : _cfg.GameExe;
            try { return PathUtil.Combine(_root, rel); }
            catch { return System.IO.Path.Combine(_root, _cfg.GameExe); }
        }

        void Play()
        {
            string exe = GameExePath();
            if (!File.Exists(exe))
            {
                MessageBox.Show(this, "Game not found:\r\n" + exe, _cfg.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The damage-window file swap must happen before either launch path starts the game.
            ApplyDamageWindowChoice();
            L2LoginManager.Account acc = SelectedAccount();
            if (acc != null)
            {
                PlayWithAccount(acc, exe);
                return;
            }
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe;
                psi.Arguments = _manifest != null ? _manifest.Args : "";
                psi.WorkingDirectory = System.IO.Path.GetDirectoryName(exe);
                psi.UseShellExecute = true;
                Process.Start(psi);
                if (_cfg.CloseOnPlay) Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Could not start the game:\r\n" + e.Message, _cfg.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void PlayWithAccount(L2LoginManager.Account acc, string exe)
        {
            // Works on a copy so the stored account never picks up this run's exe path or
            // arguments.
            L2LoginManager.Account job = acc.Clone();
            job.ExePath = exe;
            string args = _manifest != null ? _manifest.Args : "";
            if (args.Length > 0) job.Args = args;
            SetLoggingIn(true);
            Thread t = new Thread(delegate()
            {
                string err = null;
                try { L2LoginManager.Auto.Run(job, s => Status(s)); }
                catch (Exception e) { err = e.Message; }
                Ui(delegate
                {
                    SetLoggingIn(false);
                    if (err != null)
                    {
                        _status.Text = "Auto-login failed.";
                        MessageBox.Show(this, err, _cfg.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    if (_cfg.CloseOnPlay) Close();
                });
            });
            t.IsBackground = true;
            // The auto-login worker runs in a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        const string RegKey = @"Software\GaldaRel\Launcher";
        const string RegDmg = "SeparateDamageWindow";

        static bool LoadDamageWindowSetting()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    object v = k == null ? null : k.GetValue(RegDmg);
                    if (v is int) return (int)v != 0;
                }
            }
            catch { }
            // With no stored value, or an unreadable one, the separate damage window defaults to
            // on.
            return true;
        }

        static void SaveDamageWindowSetting(bool on)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegKey))
                    k.SetValue(RegDmg, on ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch { }
        }

        string MsgPath(string suffix)
        {
            return System.IO.Path.Combine(System.IO.Path.Combine(_root, "System"), "SystemMsg-e.txt" + suffix);
        }

        /// <summary>
        /// Undoes a swap. The ".mod" copy holds the file as it was before ApplyDamageWindowChoice
        /// replaced it with ".og". The read-only flag is cleared so the overwrite can succeed.
        /// </summary>
        void RestoreModdedSystemMsg()
        {
            string msg = MsgPath("");
            string mod = MsgPath(".mod");
            if (!File.Exists(mod)) return;
            try
            {
                if (File.Exists(msg)) File.SetAttributes(msg, FileAttributes.Normal);
                File.Copy(mod, msg, true);
                File.Delete(mod);
            }
            catch { }
        }

        /// <summary>
        /// When the box is unchecked, the ".og" message file replaces the active one. The active
        /// file is first saved as ".mod", and only if no backup exists yet, so an earlier backup is
        /// never overwritten. Nothing changes if either the ".og" file or the active file is
        /// missing.
        /// </summary>
        void ApplyDamageWindowChoice()
        {
            RestoreModdedSystemMsg();
            if (_dmgWin.Checked) return;
            string msg = MsgPath("");
            string og = MsgPath(".og");
            string mod = MsgPath(".mod");
            if (!File.Exists(og) || !File.Exists(msg)) return;
            try
            {
                if (!File.Exists(mod)) File.Copy(msg, mod, false);
                File.SetAttributes(msg, FileAttributes.Normal);
                File.Copy(og, msg, true);
            }
            catch { }
        }

        void OpenWebsite()
        {
            // Only http or https addresses are handed to the shell.
            if (!_cfg.Website.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !_cfg.Website.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            try { Process.Start(_cfg.Website); } catch { }
        }

        void LoadBackgroundAsync()
        {
            Thread t = new Thread(delegate()
            {
                Image img = null;
                try
                {
                    Updater u = new Updater(this, _root, _cfg.UpdateUrl, null);
                    // The tick value in the query string makes each request a distinct URL, so a
                    // cached copy is not returned. Passing a null self path here means this
                    // Updater instance only downloads.
                    byte[] data = u.DownloadBytes(u.BaseUrl + "background.jpg?t=" + DateTime.UtcNow.Ticks);
                    img = Image.FromStream(new MemoryStream(data));
                }
                catch { }
                if (img == null) return;
                Ui(delegate { _bg.Image = img; });
            });
            t.IsBackground = true;
            t.Start();
        }

        void LoadNewsAsync()
        {
            Thread t = new Thread(delegate()
            {
                string txt;
                try
                {
                    Updater u = new Updater(this, _root, _cfg.UpdateUrl, null);
                    string url = u.BaseUrl + "news.txt?t=" + DateTime.UtcNow.Ticks;
                    // Line endings are normalised to CRLF, which a multiline TextBox needs to
                    // break lines. On failure the text is empty and the news box is hidden.
                    txt = u.DownloadString(url).Replace("\r\n", "\n").Replace("\n", "\r\n");
                }
                catch
                {
                    txt = "";
                }
                Ui(delegate { _news.Text = txt; _news.Visible = txt.Length > 0; });
            });
            t.IsBackground = true;
            t.Start();
        }

        void CleanupOldSelf()
        {
            string old = _self + ".old";
            if (!File.Exists(old)) return;
            Thread t = new Thread(delegate()
            {
                // The old launcher may still be exiting. Deletion is retried up to 20 times, 250
                // ms apart, which gives about 5 s in total.
                for (int i = 0; i < 20; i++)
                {
                    try { File.Delete(old); break; }
                    catch { Thread.Sleep(250); }
                }
            });
            t.IsBackground = true;
            t.Start();
        }
    }

    public class ThemedCombo : ComboBox
    {
        readonly Color _back;
        readonly Color _fore;
        readonly Color _border;
        readonly Color _sel;
        public ThemedCombo(Color back, Color fore, Color border, Color sel)
        {
            _back = back;
            _fore = fore;
            _border = border;
            _sel = sel;
            DropDownStyle = ComboBoxStyle.DropDownList;
            FlatStyle = FlatStyle.Flat;
            DrawMode = DrawMode.OwnerDrawFixed;
            BackColor = back;
            ForeColor = fore;
            ItemHeight = 18;
        }
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Index -1 is drawn when the list is empty. There is nothing to render in that case.
            if (e.Index < 0) return;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush b = new SolidBrush(sel ? _sel : _back))
                e.Graphics.FillRectangle(b, e.Bounds);
            TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, e.Bounds, _fore,
                TextFormatFlags.VerticalCenter);
        }
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // After the normal WM_PAINT, the drop-down button area is painted over with the themed
            // arrow and border.
            if (m.Msg != 0x000F) return;
            using (Graphics g = Graphics.FromHwnd(Handle))
            {
                int w = 18;
                Rectangle r = new Rectangle(Width - w, 0, w, Height);
                using (SolidBrush b = new SolidBrush(_back))
                    g.FillRectangle(b, r);
                int x = r.Left + w / 2, y = Height / 2;
                Point[] arrow = { new Point(x - 4, y - 2), new Point(x + 4, y - 2), new Point(x, y + 3) };
                using (SolidBrush b = new SolidBrush(_fore))
                    g.FillPolygon(b, arrow);
                using (Pen p = new Pen(_border))
                    g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            }
        }
    }

    public class FlatBar : Control
    {
        private int _value;
        public Color Track = Color.FromArgb(222, 204, 176);
        public Color Fill = Color.FromArgb(120, 150, 70);
        public Color Edge = Color.FromArgb(120, 90, 56);
        private int _max = 100;
        public FlatBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }
        /// <summary>
        /// The floor of 1 keeps OnPaint from dividing by zero.
        /// </summary>
        public int Maximum { get { return _max; } set { _max = Math.Max(1, value); Invalidate(); } }
        /// <summary>
        /// Clamps to 0.._max and repaints only on a real change, so frequent identical updates cost
        /// nothing.
        /// </summary>
        public int Value { get { return _value; } set { int v = Math.Max(0, Math.Min(_max, value)); if (v != _value) { _value = v; Invalidate(); } } }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush b = new SolidBrush(Track)) g.FillRectangle(b, ClientRectangle);
            // Fill width inside a 2-px inset. The long cast keeps (Width-4)*_value from
            // overflowing int. For example, Width 600 at value 500 of 1000 gives 298 px.
            int w = (int)((long)(Width - 4) * _value / _max);
            if (w > 0) using (SolidBrush b = new SolidBrush(Fill)) g.FillRectangle(b, 2, 2, w, Height - 4);
            using (Pen p = new Pen(Edge)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
