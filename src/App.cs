/*
 * Runs a hidden resident window that records copied text and file lists into a Store and pastes
 * chosen entries back into the window that was active. Clipboard-change messages and two hotkeys
 * arrive through WndProc. OnClipboard filters each copy and hands the text to Store.Add, and
 * Changed restarts a 1.5-second timer so that a burst of copies leads to one SaveNow. ShowPicker
 * records the foreground window before opening the picker. PasteTo later writes the chosen text,
 * sets selfCopy so that write is not recorded, refocuses that window and sends Ctrl+V on timers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SollaTro {
  // ネコクリップ（Windowsの版）。常駐して、クリップボードの履歴をためる。
  // Alt+V で履歴（選んだ文を貼り付け）、Alt+Shift+V で定型文。
  // いつもの画面に出ない小さなウィンドウを持ち、そこが窓口になります。
  public class App : Form {
    public Store Store;
    readonly NotifyIcon tray = new NotifyIcon();
    /// <summary>
    /// Debounce timer: Changed restarts it, and its Tick stops it before calling SaveNow, so it
    /// fires once, 1500 ms after the last change.
    /// </summary>
    readonly System.Windows.Forms.Timer saveSoon = new System.Windows.Forms.Timer { Interval = 1500 };
    readonly uint fmtExclude;   // クリップボード履歴《に含めるな》という印
    /// <summary>
    /// These ids come from RegisterClipboardFormat and are only tested for presence in OnClipboard,
    /// where either one being on the clipboard makes the copy be skipped.
    /// </summary>
    readonly uint fmtViewerIgnore;
    readonly uint fmtHistory;   // 印（0 なら入れてはいけない）
    Picker picker;
    IntPtr target;              // Alt+V を押した時点のアクティブな窓
    bool paused = false;
    bool noSave = false;
    bool selfCopy = false;      // 貼り付けのため自分で書いたとき
    Exception unread;           // 読めなかったデータファイル（空で上書きしない）

    public App() {
      ShowInTaskbar = false;
      WindowState = FormWindowState.Minimized;
      FormBorderStyle = FormBorderStyle.FixedToolWindow;
      Opacity = 0;
      fmtExclude = Native.RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
      fmtViewerIgnore = Native.RegisterClipboardFormat("Clipboard Viewer Ignore");
      fmtHistory = Native.RegisterClipboardFormat("CanIncludeInClipboardHistory");
      // If loading throws, the app starts with an empty store and keeps the exception, so that
      // SaveNow rethrows it rather than replacing the unreadable file.
      try { Store = Store.Load(DataPath); } catch (Exception e) { Store = new Store(); unread = e; }
      // The no-save setting persists only as the existence of a file named nosave in the data
      // folder; its content is never read.
      noSave = File.Exists(Path.Combine(Dir, "nosave"));
      saveSoon.Tick += (s, e) => { saveSoon.Stop(); SaveNow(); };
      try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { tray.Icon = SystemIcons.Application; }
      tray.Text = "ネコクリップ（Alt+V で履歴）";
      tray.Visible = true;
      tray.ContextMenuStrip = TrayMenu();
      tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowPicker(false); };
      picker = new Picker(this);
    }

    /// <summary>
    /// Refuses every request to show the form but still forces a window handle, because clipboard
    /// notifications and hotkeys are delivered to that handle.
    /// </summary>
    protected override void SetVisibleCore(bool v) { base.SetVisibleCore(false); if (!IsHandleCreated) CreateHandle(); }

    protected override void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      Native.AddClipboardFormatListener(Handle);
      // Hotkey id 1 is Alt+V (history) and id 2 is Alt+Shift+V (snippets); WndProc tells them
      // apart by the id in WParam. Only a failure to register id 1 is reported.
      if (!Native.RegisterHotKey(Handle, 1, Native.MOD_ALT | Native.MOD_NOREPEAT, (uint)Keys.V))
        tray.ShowBalloonTip(5000, "ネコクリップ", "Alt+V はほかのアプリが使っています。トレイのネコをクリックしても開けます。", ToolTipIcon.Warning);
      Native.RegisterHotKey(Handle, 2, Native.MOD_ALT | Native.MOD_SHIFT | Native.MOD_NOREPEAT, (uint)Keys.V);
      // This runs before anything has been saved, so the welcome tip appears only while no data
      // file exists yet.
      if (!File.Exists(DataPath))
        tray.ShowBalloonTip(6000, "ネコクリップが動きはじめました", "コピーした文字がたまります。Alt+V で履歴、Alt+Shift+V で定型文。", ToolTipIcon.Info);
    }

    ContextMenuStrip TrayMenu() {
      var m = new ContextMenuStrip();
      m.Items.Add("履歴を開く（Alt+V）", null, (s, e) => ShowPicker(false));
      m.Items.Add("定型文を開く（Alt+Shift+V）", null, (s, e) => ShowPicker(true));
      m.Items.Add(new ToolStripSeparator());
      var pause = new ToolStripMenuItem("記録を一時停止（いまからのコピーをためない）") { CheckOnClick = true };
      pause.CheckedChanged += (s, e) => { paused = pause.Checked; tray.Text = paused ? "ネコクリップ（停止中）" : "ネコクリップ（Alt+V で履歴）"; };
      m.Items.Add(pause);
      var keep = new ToolStripMenuItem("履歴をパソコンに保存しない（閉じたら消える）") { CheckOnClick = true, Checked = noSave };
      keep.CheckedChanged += (s, e) => {
        // Toggling writes or deletes the flag file, then saves at once, so the file on disk
        // matches the new mode right away.
        noSave = keep.Checked; Directory.CreateDirectory(Dir);
        var flag = Path.Combine(Dir, "nosave");
        if (noSave) File.WriteAllText(flag, ""); else if (File.Exists(flag)) File.Delete(flag);
        SaveNow();
      };
      m.Items.Add(keep);
      var run = new ToolStripMenuItem("Windowsの起動時に起動する") { CheckOnClick = true };
      // The checkbox shows whether the per-user Run key holds a value under this name. Unchecking
      // deletes the value only if it is present, because DeleteValue throws on a missing value.
      using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) run.Checked = k != null && k.GetValue("SollaTro") != null;
      run.CheckedChanged += (s, e) => {
        using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) {
          if (run.Checked) k.SetValue("SollaTro", "\"" + Application.ExecutablePath + "\"");
          else if (k.GetValue("SollaTro") != null) k.DeleteValue("SollaTro");
        }
      };
      m.Items.Add(run);
      // Removes only unpinned history, and the debounced save then persists the change.
      m.Items.Add("履歴を全部消す（ピン留めと定型文は残す）", null, (s, e) => { Store.History.RemoveAll(i => !i.Pinned); Changed(); });
      m.Items.Add(new ToolStripSeparator());
      m.Items.Add("♥ ネコツールズを応援する（ページを開く）", null, (s, e) => {
        try { System.Diagnostics.Process.Start("https://makersite.example/apps/clipboard/#support"); } catch (Exception) { }
      });
      // Saves synchronously before exiting so that a pending debounce save is not lost.
      m.Items.Add("終了", null, (s, e) => { SaveNow(); tray.Visible = false; Application.Exit(); });
      return m;
    }

    // クリップボードが変わったら来る。Alt+V で開く。
    protected override void WndProc(ref Message m) {
      if (m.Msg == Native.WM_CLIPBOARDUPDATE) OnClipboard();
      else if (m.Msg == Native.WM_HOTKEY) ShowPicker(m.WParam.ToInt32() == 2);
      base.WndProc(ref m);
    }

    void OnClipboard() {
      if (paused) return;
      // PasteTo sets selfCopy just before writing, so the single update caused by that write is
      // dropped and the flag is reset.
      if (selfCopy) { selfCopy = false; return; }
      try {
        // Skips content whose source marked it as excluded from clipboard monitoring or from
        // clipboard viewers.
        if (Native.IsClipboardFormatAvailable(fmtExclude) || Native.IsClipboardFormatAvailable(fmtViewerIgnore)) return;
        // The format holds a 32-bit value, and 0 means the source opted out of history. For
        // example, bytes 00 00 00 00 read as 0, so that copy is ignored.
        if (Native.IsClipboardFormatAvailable(fmtHistory) && Clipboard.GetData("CanIncludeInClipboardHistory") is MemoryStream v
            && v.Length >= 4 && BitConverter.ToInt32(v.ToArray(), 0) == 0) return;
        string owner = Native.OwnerProcess();
        // Substring match of the text returned by OwnerProcess against each name in Secret; the
        // comparison is case-sensitive.
        if (Secret.Any(n => owner.Contains(n))) return;
        string text = null;
        if (Clipboard.ContainsText()) text = Clipboard.GetText();
        else if (Clipboard.ContainsFileDropList()) text = string.Join("\r\n", Clipboard.GetFileDropList().Cast<string>());
        // Store.Add returns false for empty, whitespace-only or oversized text, so only stored
        // changes schedule a save.
        if (text != null && Store.Add(text, DateTime.Now)) Changed();
      } catch (ExternalException) { }
    }

    /// <summary>
    /// Stop followed by Start restarts the 1500 ms countdown, so ten copies in quick succession
    /// cause one save.
    /// </summary>
    public void Changed() { saveSoon.Stop(); saveSoon.Start(); }

    void SaveNow() {
      try {
        // Rethrowing the load error sends it to the balloon below and leaves the unreadable file
        // untouched.
        if (unread != null) throw unread;
        if (noSave) {
          // No-save mode still writes a file, holding the snippets and only the pinned history;
          // the in-memory history stays unchanged.
          var copy = new Store();
          copy.Snippets = Store.Snippets;
          copy.History = Store.History.Where(i => i.Pinned).ToList();
          copy.Save(DataPath);
        } else Store.Save(DataPath);
      } catch (Exception e) {
        tray.ShowBalloonTip(5000, "ネコクリップ", "ERR 保存できませんでした：" + e.Message, ToolTipIcon.Error);
      }
    }

    void ShowPicker(bool snip) {
      target = Native.GetForegroundWindow();   // 自分の窓の上からでも、いまの窓
      picker.Open(snip);
    }

    // 選んだ文をクリップボードへ入れて、もとの窓で Ctrl+V して戻す
    public void PasteTo(string text, Action after = null) {
      // selfCopy is set before the write so that the update message the write produces finds the
      // flag already set.
      try { selfCopy = true; Clipboard.SetText(text); }
      catch (ExternalException) { tray.ShowBalloonTip(3000, "ネコクリップ", "ERR クリップボードが使えませんでした。もう一度お試しください", ToolTipIcon.Error); return; }
      // If no window was captured, Ctrl+V goes to whichever window is in front.
      if (target != IntPtr.Zero) Native.SetForegroundWindow(target);
      // Waits 80 ms for the focus switch before sending Ctrl+V, then another 250 ms before the
      // optional after callback. Each one-shot timer stops and disposes itself in its Tick.
      var t = new System.Windows.Forms.Timer { Interval = 80 };
      t.Tick += (s, e) => { t.Stop(); t.Dispose(); Native.CtrlV(); if (after != null) { var t2 = new System.Windows.Forms.Timer { Interval = 250 }; t2.Tick += (s2, e2) => { t2.Stop(); t2.Dispose(); after(); }; t2.Start(); } };
      t.Start();
    }

    /// <summary>
    /// Per-user startup list; the value written is the executable path in quotes.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    // パスワード管理アプリ（ここからのコピーは記録しない）
    static readonly string[] Secret = { "keepass", "1password", "bitwarden", "keeper",
                                        "dashlane", "enpass", "lastpass", "roboform",
                                        "nordpass", "proton pass", "kpcli" };
    /// <summary>
    /// Folder under the per-user roaming application data, holding clips.txt and the nosave flag.
    /// </summary>
    static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SollaTro"); } }
    static string DataPath { get { return Path.Combine(Dir, "clips.txt"); } }

    [STAThread]
    static void Main(string[] args) {
      bool first;
      // The using block keeps the named mutex owned until Application.Run returns. A second launch
      // gets first == false and exits after a message.
      using (var mutex = new Mutex(true, "SollaTro.SingleInstance", out first)) {
        if (!first) { MessageBox.Show("ネコクリップはもう動いています。Alt+V で履歴を開けます。", "ネコクリップ"); return; }
        try { Native.SetProcessDPIAware(); } catch (Exception) { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var app = new App();
        // The samples are added in reverse because Add inserts at the top, so the first sample
        // ends up at index 0. Index 1 is then pinned, and the picker opens after 500 ms.
        if (args.Length > 0 && args[0] == "--demo") {   // 動作確認用（画面に見せるだけ）
          foreach (var text in new[] { "https://makersite.example/", "いつもお世話になっております。\r\nネコツールズの山田です。",
              "請求書を添付いたします。ご確認ください。", "〒100-0001 東京都千代田区千代田1-1", "SELECT * FROM orders WHERE id = 42;", "ありがとうございました！" }.Reverse())
            app.Store.Add(text, DateTime.Now);
          app.Store.History[1].Pinned = true;
          app.Store.Snippets.Add(new Item { Title = "署名", Text = "--\r\nネコツールズ\r\nhttps://makersite.example/", At = DateTime.Now });
          var t = new System.Windows.Forms.Timer { Interval = 500 };
          t.Tick += (s, e) => { t.Stop(); app.picker.Open(false); };
          t.Start();
        }
        app.Show(); Application.Run();   // Mono は見えない主フォームではタイマーが動かない
      }
    }
  }
}
