/*
 * A borderless, always-on-top picker that opens at the cursor and lists clipboard history or
 * snippets from app.Store, narrowed by the search box. Fill rebuilds the list and the shown field
 * from Store.Filter. Every action (paste, pin, delete, edit) takes an index into shown, so rows
 * and shown must stay in step. Each store change is followed by app.Changed() and a refill. Edit
 * is the modal dialog that creates or updates snippets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SollaTro
{
    // カーソルの近くに出る小さな窓。履歴と定型文をしぼって、ぽいっと貼る。
    internal class Picker : Form
    {
        private readonly TextBox q = new TextBox();
        private readonly ListBox list = new ListBox();
        private readonly Button tabH = new Button(), tabS = new Button(), add = new Button();
        private readonly Label hint = new Label();
        private readonly App app;
        /// <summary>
        /// True on the snippet tab. It decides which store list is used and whether Paste expands
        /// date placeholders.
        /// </summary>
        private bool snippets;
        /// <summary>
        /// Items listed, in row order. When it is empty, one placeholder string is listed instead,
        /// and the checks against shown.Count keep that row from being acted on.
        /// </summary>
        private List<Item> shown = new List<Item>();

        static readonly Color Amber = Color.FromArgb(245, 158, 11);
        static readonly Color Ink = Color.FromArgb(18, 18, 18);
        internal static readonly Color Paper = Color.FromArgb(255, 251, 240);

        public Picker(App a)
        {
            app = a;
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
            StartPosition = FormStartPosition.Manual; KeyPreview = true;
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            // The 2-pixel padding over the amber background leaves a thin amber frame around the
            // inner panel.
            BackColor = Amber; Padding = new Padding(2); ClientSize = new Size(380, 440);
            Font = new Font("Yu Gothic UI", 10);

            var body = new Panel { Dock = DockStyle.Fill, BackColor = Paper };
            Controls.Add(body);

            var title = new Label
            {
                Text = "＝・ω・＝ ネコクリップ", Font = new Font("Yu Gothic UI", 10, FontStyle.Bold),
                BackColor = Amber, Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
            };

            q.Dock = DockStyle.Top; q.Font = new Font("Yu Gothic UI", 11);
            // This is done in HandleCreated because the text box needs a native handle before it
            // can receive the hint text.
            q.HandleCreated += delegate { Native.SendMessage(q.Handle, 0x1501, (IntPtr)1, "🔍 文字を打つと、しぼりこみ（Tabで定型文）"); };

            var tabs = new Panel { Dock = DockStyle.Top, Height = 32 };
            foreach (var b in new[] { tabH, tabS, add })
            {
                b.FlatStyle = FlatStyle.Flat; b.Height = 28; b.Top = 2;
                b.FlatAppearance.BorderColor = Color.FromArgb(200, 190, 170);
                b.TabStop = false;
                tabs.Controls.Add(b);
            }
            tabH.Text = "履歴"; tabH.SetBounds(4, 2, 80, 28);
            tabS.Text = "定型文"; tabS.SetBounds(88, 2, 80, 28);
            add.Text = "＋ 定型文を作る"; add.SetBounds(240, 2, 132, 28); add.BackColor = Color.White;
            tabH.Click += delegate { Switch(false); };
            tabS.Click += delegate { Switch(true); };
            add.Click += delegate
            {
                var it = Edit.Ask(this, null, "");
                // A new snippet goes to the top, and the view switches to the snippet tab so it is
                // visible.
                if (it != null) { app.Store.Snippets.Insert(0, it); app.Changed(); Switch(true); }
            };

            list.Dock = DockStyle.Fill; list.BorderStyle = BorderStyle.None;
            list.DrawMode = DrawMode.OwnerDrawFixed; list.ItemHeight = 30; list.IntegralHeight = false;
            list.DrawItem += DrawRow;
            list.DoubleClick += delegate { Paste(list.SelectedIndex, ""); };
            list.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    int i = list.IndexFromPoint(e.Location);
                    // The row under the pointer is selected first. The placeholder row lies past
                    // shown and gets no menu.
                    if (i >= 0 && i < shown.Count) { list.SelectedIndex = i; RowMenu(i).Show(list, e.Location); }
                }
            };

            hint.Dock = DockStyle.Bottom; hint.Height = 22;
            hint.ForeColor = Color.FromArgb(110, 100, 90);
            hint.Font = new Font("Yu Gothic UI", 8.5f);
            hint.Padding = new Padding(6, 3, 0, 0);
            hint.Text = "数字/Enterで貼る・Ctrl+Enterで続けて・Ctrl+Pでピン・右クリックで整える";

            // Docking starts from the last-added control. So title, q and tabs stack from the top,
            // hint sits at the bottom, and list, added first, fills the rest.
            body.Controls.Add(list); body.Controls.Add(hint); body.Controls.Add(tabs);
            body.Controls.Add(q); body.Controls.Add(title);

            q.TextChanged += delegate { Fill(); };
            KeyDown += OnKey;
            // The picker is hidden, not closed, so Open reuses the same instance.
            Deactivate += delegate { Hide(); };
        }

        public void Open(bool snip)
        {
            var p = Cursor.Position;
            var area = Screen.FromPoint(p).WorkingArea;
            // Keeps the window inside the right and bottom edges of the work area. With Right
            // 1920, Width 380 and the cursor at X 1800, X becomes 1540. The left and top edges are
            // not adjusted.
            Location = new Point(Math.Min(p.X, area.Right - Width), Math.Min(p.Y, area.Bottom - Height));
            q.Text = "";
            Switch(snip);
            Show(); Activate(); q.Focus();
        }

        private void Switch(bool snip)
        {
            snippets = snip;
            tabH.BackColor = snip ? Color.White : Ink; tabH.ForeColor = snip ? Ink : Color.White;
            tabS.BackColor = snip ? Ink : Color.White; tabS.ForeColor = snip ? Color.White : Ink;
            add.Visible = snip;
            Fill(); q.Focus();
        }

        private void Fill()
        {
            shown = Store.Filter(snippets ? app.Store.Snippets : app.Store.History, q.Text);
            list.BeginUpdate(); list.Items.Clear();
            foreach (var it in shown) list.Items.Add(it);
            if (shown.Count == 0)
                list.Items.Add(snippets ? "（定型文はまだありません。「＋ 定型文を作る」か、履歴を右クリック →「定型文にする」）"
                                        : q.Text.Length > 0 ? "（見つかりません）" : "（まだありません。何かコピーすると、ここにたまります）");
            list.EndUpdate();
            // Preselecting the first match lets Enter paste at once. With no matches, nothing is
            // selected.
            if (shown.Count > 0) list.SelectedIndex = 0;
        }

        private void DrawRow(object s, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (var bg = new SolidBrush(sel ? Color.FromArgb(253, 231, 184) : (e.Index % 2 == 0 ? Color.White : Paper)))
                e.Graphics.FillRectangle(bg, e.Bounds);
            var it = list.Items[e.Index] as Item;
            // Placeholder strings are drawn gray and word-wrapped, without a number.
            if (it == null)
            {
                TextRenderer.DrawText(e.Graphics, list.Items[e.Index].ToString(), new Font("Yu Gothic UI", 9), e.Bounds, Color.Gray, TextFormatFlags.WordBreak);
                return;
            }
            // Only the first nine rows are numbered, matching the 1–9 keys in OnKey.
            string num = e.Index < 9 ? (e.Index + 1).ToString() : "";
            TextRenderer.DrawText(e.Graphics, num, new Font("Consolas", 10, FontStyle.Bold), new Rectangle(e.Bounds.X + 4, e.Bounds.Y, 18, e.Bounds.Height), Color.FromArgb(163, 95, 0), TextFormatFlags.VerticalCenter);
            string line = (it.Pinned ? "📌 " : "") + Store.Line(it, 80);
            TextRenderer.DrawText(e.Graphics, line, list.Font, new Rectangle(e.Bounds.X + 24, e.Bounds.Y, e.Bounds.Width - 28, e.Bounds.Height), Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }

        private void OnKey(object s, KeyEventArgs e)
        {
            // KeyPreview brings keys here before the search box sees them. Shift+Enter pastes
            // trimmed text, and Ctrl+Enter pastes and then reopens the picker. Delete and the
            // digit keys act only while the query is empty, so otherwise they edit the text. D3
            // gives index 2, the third row.
            if (e.KeyCode == Keys.Escape) { Hide(); e.Handled = true; }
            else if (e.KeyCode == Keys.Return) { Paste(list.SelectedIndex, e.Shift ? "trim" : "", e.Control); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Down) { if (list.SelectedIndex < list.Items.Count - 1) list.SelectedIndex++; e.Handled = true; }
            else if (e.KeyCode == Keys.Up) { if (list.SelectedIndex > 0) list.SelectedIndex--; e.Handled = true; }
            else if (e.KeyCode == Keys.Tab) { Switch(!snippets); e.Handled = e.SuppressKeyPress = true; }
            else if (e.Control && e.KeyCode == Keys.P) { Pin(list.SelectedIndex); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Delete && q.Text.Length == 0) { Remove(list.SelectedIndex); e.Handled = true; }
            else if (q.Text.Length == 0 && !e.Control && e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9)
                { Paste(e.KeyCode - Keys.D1, ""); e.Handled = e.SuppressKeyPress = true; }
        }

        // Tab はフォームが先に取るので OnKey へ渡す
        protected override bool ProcessTabKey(bool forward) { OnKey(this, new KeyEventArgs(Keys.Tab)); return true; }

        /// <summary>
        /// A fresh menu is built on each right-click. Its handlers capture i and read shown[i] when
        /// they are clicked.
        /// </summary>
        private ContextMenuStrip RowMenu(int i)
        {
            var m = new ContextMenuStrip();
            m.Items.Add("貼る", null, delegate { Paste(i, ""); });
            var t = new ToolStripMenuItem("整えて貼る");
            t.DropDownItems.Add("前後の空白をとる", null, delegate { Paste(i, "trim"); });
            t.DropDownItems.Add("改行をとって1行に", null, delegate { Paste(i, "oneline"); });
            t.DropDownItems.Add("英数字を半角に", null, delegate { Paste(i, "half"); });
            t.DropDownItems.Add("行の頭に > を付ける（引用）", null, delegate { Paste(i, "quote"); });
            m.Items.Add(t);
            m.Items.Add(shown[i].Pinned ? "ピン留めをやめる" : "📌 ピン留め（消えないように）", null, delegate { Pin(i); });
            // On the snippet tab, the item itself is passed, and Ask updates it in place. Fill
            // runs even if the dialog is cancelled.
            if (!snippets)
                m.Items.Add("定型文にする", null, delegate
                {
                    // The history entry stays in place, and the view stays on the history tab.
                    var n = Edit.Ask(this, null, shown[i].Text);
                    if (n != null) { app.Store.Snippets.Insert(0, n); app.Changed(); }
                });
            else
                m.Items.Add("定型文を直す", null, delegate
                { var n = Edit.Ask(this, shown[i], null); if (n != null) app.Changed(); Fill(); });
            m.Items.Add("消す（Del）", null, delegate { Remove(i); });
            return m;
        }

        /// <summary>
        /// Both ignore an out-of-range index. They change the current tab's data, notify the app
        /// and refill, which can reorder rows.
        /// </summary>
        private void Pin(int i) { if (i < 0 || i >= shown.Count) return; shown[i].Pinned = !shown[i].Pinned; app.Changed(); Fill(); }
        private void Remove(int i) { if (i < 0 || i >= shown.Count) return; (snippets ? app.Store.Snippets : app.Store.History).Remove(shown[i]); app.Changed(); Fill(); }

        private void Paste(int i, string how, bool again = false)
        {
            if (i < 0 || i >= shown.Count) return;
            // Snippet placeholders are expanded with the current time before the transform is
            // applied. History text is only transformed.
            string t = Store.Transform(snippets ? Store.Expand(shown[i].Text, DateTime.Now) : shown[i].Text, how);
            Hide();
            // The callback reopens the same tab one row past the pasted one. Pasting index 1
            // reopens with index 2 selected, if that row exists. pick is read before Open refills
            // the list.
            app.PasteTo(t, again ? () => { int pick = list.SelectedIndex; Open(snippets); if (pick + 1 < list.Items.Count) list.SelectedIndex = pick + 1; } : (Action)null);
        }
    }

    /// <summary>
    /// The modal dialog behind both the create button and the row menu's snippet entries.
    /// </summary>
    internal static class Edit
    {
        // 定型文の名前と中身を打つ小さな窓。やめたら、何もしない。
        public static Item Ask(IWin32Window owner, Item edit, string text)
        {
            using (var f = new Form
            {
                Text = edit == null ? "定型文を作る" : "定型文を直す", FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(420, 300), Font = new Font("Yu Gothic UI", 10), TopMost = true,
                BackColor = Picker.Paper,
            })
            {
                var n = new TextBox { Text = edit != null ? edit.Title : "" }; n.SetBounds(70, 12, 336, 26);
                // text only prefills the body when no item is being edited.
                var t = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Text = edit != null ? edit.Text : text };
                t.SetBounds(12, 48, 394, 180);
                var hint = new Label { Text = "{日付} {時刻} {曜日} と書くと、貼るときの日時に変わります", AutoSize = true, ForeColor = Color.Gray, Location = new Point(12, 234) };
                var ok = new Button { Text = "保存", DialogResult = DialogResult.OK }; ok.SetBounds(236, 260, 84, 30);
                var no = new Button { Text = "やめる", DialogResult = DialogResult.Cancel }; no.SetBounds(324, 260, 84, 30);
                f.Controls.AddRange(new Control[] { new Label { Text = "名前", AutoSize = true, Location = new Point(12, 15) }, n, t, hint, ok, no });
                // With no accept button, Enter in the body adds a line break instead of saving.
                // Esc cancels.
                f.AcceptButton = null; f.CancelButton = no;
                // Cancelling, or leaving the body blank or whitespace-only, returns null and
                // changes nothing.
                if (f.ShowDialog(owner) != DialogResult.OK || t.Text.Trim().Length == 0) return null;
                // Editing reuses the passed item, while a new item gets the current time. The
                // title is trimmed and may be empty. The body is kept exactly as typed.
                var it = edit ?? new Item { At = DateTime.Now };
                it.Title = n.Text.Trim(); it.Text = t.Text;
                return it;
            }
        }
    }
}
