/*
 * Two modal dialogs feed account data to the rest of the program. EditForm receives an Account and
 * shows its login, password and client path. On Save it validates the fields and writes them, plus
 * fixed timing defaults, back into that same object, then ends with DialogResult.OK. Cancel leaves
 * the object untouched. CalibrateForm registers a global F8 hotkey while its window handle exists.
 * On F8 it turns the pointer position into fractions of the hovered top-level window's client area
 * and exposes them in RelX and RelY.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace L2LoginManager
{
    // ===== add / edit one account =====
    public class EditForm : Form
    {
        /// <summary>
        /// The Account passed to the constructor; Commit writes into this same object, so callers
        /// should read it only after an OK result.
        /// </summary>
        public Account Value;
        private TextBox _login, _pass, _exe;

        public EditForm(Account a)
        {
            Value = a;
            Text = "Account";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(470, 190);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9F);

            // Row moves y down 30 pixels per call, so the three rows sit at y 14, 44 and 74.
            int y = 14;
            _login = Row("Account", a.Login, ref y);
            _pass = Row("Password", a.Password, ref y);
            _pass.UseSystemPasswordChar = true;
            _pass.Width = 220;
            CheckBox show = new CheckBox();
            show.Text = "Show";
            show.AutoSize = true;
            show.Location = new Point(398, _pass.Top + 3);
            // Toggles masking live; the password box was narrowed to 220 pixels to leave room for
            // this checkbox at x 398.
            show.CheckedChanged += delegate { _pass.UseSystemPasswordChar = !show.Checked; };
            this.Controls.Add(show);

            _exe = Row("Client L2.exe", a.ExePath, ref y);
            _exe.Width = 200;

            Button browse = new Button();
            browse.Text = "Browse...";
            browse.Size = new Size(80, 23);
            browse.Location = new Point(_exe.Right + 6, _exe.Top - 1);
            browse.Click += delegate
            {
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Filter = "L2 client (*.exe)|*.exe|All files (*.*)|*.*";
                    if (_exe.Text.Length > 0)
                    {
                        // GetDirectoryName can throw on a malformed hand-typed path; the dialog
                        // then opens at its default folder instead.
                        try { dlg.InitialDirectory = Path.GetDirectoryName(_exe.Text); }
                        catch { }
                    }
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        _exe.Text = dlg.FileName;
                }
            };
            this.Controls.Add(browse);

            Button ok = new Button();
            ok.Text = "Save";
            ok.Size = new Size(100, 28);
            ok.Location = new Point(245, 148);
            // Commit decides whether the dialog closes; a failed check keeps it open with the
            // fields as typed.
            ok.Click += delegate { Commit(); };
            this.Controls.Add(ok);
            AcceptButton = ok;

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Size = new Size(100, 28);
            cancel.Location = new Point(355, 148);
            // Setting DialogResult on the button closes the modal dialog without running Commit,
            // so Value keeps its old contents.
            cancel.DialogResult = DialogResult.Cancel;
            this.Controls.Add(cancel);
            CancelButton = cancel;
        }

        /// <summary>
        /// Places a 150-pixel label at x 14 and a 285-pixel text box at x 170 on row y, shows a
        /// null value as an empty string, and advances y one row for the next call.
        /// </summary>
        private TextBox Row(string label, string value, ref int y)
        {
            Label l = new Label();
            l.Text = label;
            l.Location = new Point(14, y + 4);
            l.Size = new Size(150, 20);
            this.Controls.Add(l);
            TextBox t = new TextBox();
            t.Text = (value == null) ? "" : value;
            t.Location = new Point(170, y);
            t.Size = new Size(285, 23);
            this.Controls.Add(t);
            y = y + 30;
            return t;
        }

        private void Commit()
        {
            if (_login.Text.Trim().Length == 0)
            {
                MessageBox.Show("Account name is required.", "Accounts", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The trimmed path must name an existing file; an empty or missing path keeps the
            // dialog open.
            if (_exe.Text.Trim().Length == 0 || !File.Exists(_exe.Text.Trim()))
            {
                MessageBox.Show("Pick the client executable (usually System\\L2.exe).", "Accounts",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Value.Login = _login.Text.Trim();
            Value.Description = Value.Login;   // shown as the account name
            // The password is stored untrimmed, so leading or trailing spaces are kept.
            Value.Password = _pass.Text;
            Value.ExePath = _exe.Text.Trim();
            // The advanced timing/keys/method settings are set to their defaults
            // here rather than shown on the form.
            Value.StartDelayMs = 6000;
            Value.KeyDelayMs = 45;
            Value.FocusTabs = 0;
            Value.SendMethod = 0;
            // -1 for both coordinates keeps Auto.Run from clicking, since it clicks only when both
            // are at least zero.
            Value.ClickX = -1;
            Value.ClickY = -1;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    // ===== calibrate the account-name field click point =====
    public class CalibrateForm : Form
    {
        /// <summary>
        /// Id passed to RegisterHotKey and compared with the WParam of WM_HOTKEY to recognise this
        /// form's hotkey.
        /// </summary>
        private const int HOTKEY_ID = 0xA1B2;
        private const int WM_HOTKEY = 0x0312;

        private Label _info;
        /// <summary>
        /// Fractions of the client area between 0 and 1; they stay at -1 unless calibration ends
        /// with OK.
        /// </summary>
        public float RelX = -1f, RelY = -1f;

        public CalibrateForm()
        {
            Text = "Calibrate login field";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 130);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Keeps the instructions visible above the client window while the user hovers over
            // it.
            TopMost = true;
            Font = new Font("Segoe UI", 9F);

            _info = new Label();
            _info.Text = "1. Start the client and wait for the login screen.\r\n" +
                         "2. Put the mouse pointer over the account name field.\r\n" +
                         "3. Press F8.\r\n\r\nWaiting for F8...";
            _info.Location = new Point(14, 12);
            _info.Size = new Size(392, 90);
            this.Controls.Add(_info);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Size = new Size(90, 26);
            cancel.Location = new Point(316, 96);
            cancel.DialogResult = DialogResult.Cancel;
            this.Controls.Add(cancel);
            CancelButton = cancel;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The hotkey is bound to this window handle, so it is registered only once the handle
            // exists and released in OnHandleDestroyed before the handle goes away.
            Native.RegisterHotKey(this.Handle, HOTKEY_ID, 0, 0x77);   // VK_F8
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            Native.UnregisterHotKey(this.Handle, HOTKEY_ID);
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY && m.WParam.ToInt32() == HOTKEY_ID)
            {
                Native.POINT pt;
                if (Native.GetCursorPos(out pt))
                {
                    IntPtr hwnd = Native.WindowFromPoint(pt);
                    // WindowFromPoint can return a child control; the root ancestor is the
                    // top-level window whose client area the fractions refer to.
                    if (hwnd != IntPtr.Zero) hwnd = Native.GetAncestor(hwnd, Native.GA_ROOT);
                    if (hwnd == IntPtr.Zero || hwnd == this.Handle)
                    {
                        _info.Text = "That is not a client window. Hover over the client and press F8.";
                    }
                    else
                    {
                        Native.RECT rc;
                        Native.POINT cp;  cp.X = 0;  cp.Y = 0;
                        // cp starts at client (0, 0) and ClientToScreen turns it into the client
                        // origin on screen; the width and height checks avoid dividing by zero
                        // below.
                        if (Native.GetClientRect(hwnd, out rc) && Native.ClientToScreen(hwnd, ref cp) && rc.Right > 0 && rc.Bottom > 0)
                        {
                            // Example: client origin at screen (100, 50), client size 800x600 and
                            // pointer at (500, 350) give RelX 0.5 and RelY 0.5.
                            RelX = (float)(pt.X - cp.X) / rc.Right;
                            RelY = (float)(pt.Y - cp.Y) / rc.Bottom;
                            if (RelX >= 0f && RelX <= 1f && RelY >= 0f && RelY <= 1f)
                            {
                                DialogResult = DialogResult.OK;
                                Close();
                                return;
                            }
                            // Values outside 0 to 1 mean the pointer was over the window but not
                            // inside its client area, for instance on a border or title bar.
                            _info.Text = "The pointer was outside that window's client area. Try again.";
                        }
                    }
                }
            }
            // Every message, including unmatched hotkeys and failed attempts, still reaches the
            // default handler.
            base.WndProc(ref m);
        }
    }
}
