/*
 * Drives a real App under Mono on X11, end to end. A Running fixture wipes a temp data folder,
 * points XDG_CONFIG_HOME at it and starts the App on one long-lived STA thread. Tests then act on
 * it through xdotool key presses, xsel clipboard writes, tray and row menu PerformClick calls, and
 * reflection into private fields. A Target runs a Tk window under wish that reports its text on
 * stdout, so pastes are checked from outside the App. Tests run one at a time because they share
 * that thread, the X display and the clipboard.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SollaTro.Tests {
  // App を UI のスレッドで動かし、X のキー（xdotool）、クリップボード（xsel）、メニューの PerformClick で操作する
  sealed class Running : IDisposable {
    /// <summary>
    /// Lives under the temp folder. The constructor sets XDG_CONFIG_HOME to its parent, so the
    /// App's clips.txt and nosave files land here, as the tests' file checks rely on.
    /// </summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "sollatro-tests", "SollaTro");
    public static string DataPath { get { return Path.Combine(Dir, "clips.txt"); } }
    public readonly App App;
    public readonly Picker Picker;
    /// <summary>
    /// Created by the first Running and reused by every later one; it runs the queued start actions
    /// one after another.
    /// </summary>
    static Thread ui;
    /// <summary>
    /// Each item starts an App and blocks inside its message loop, so the ui thread takes the next
    /// item only after that loop returns.
    /// </summary>
    static readonly BlockingCollection<Action> starts = new BlockingCollection<Action>();
    /// <summary>
    /// Set by the ui thread when a start action returns. Quit waits on it to know the App's loop
    /// has ended.
    /// </summary>
    static readonly ManualResetEvent ended = new ManualResetEvent(false);
    /// <summary>
    /// True from start until Quit, so Dispose quits only an App that is still running.
    /// </summary>
    bool running;

    // Mono は名前つき Mutex を放さないので、Main（--demo）は一回だけ。ほかは Main と同じつなぎ方で App を動かす
    public Running(bool demo = false, byte[] data = null) {
      // Deleting the whole folder gives each test an empty store. When data is given, those bytes
      // become clips.txt before the App reads it.
      if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
      if (data != null) { Directory.CreateDirectory(Dir); File.WriteAllBytes(DataPath, data); }
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetDirectoryName(Dir));   // 利用者のデータには触れない
      Sh("xdotool", "mousemove 200 150");
      if (ui == null) {   // Mono は WM_QUIT を最初の UI スレッドへ送るので、いつも同じスレッドで
        // GetConsumingEnumerable blocks until a start is added, so the thread idles between tests
        // instead of ending.
        ui = new Thread(() => { foreach (var run in starts.GetConsumingEnumerable()) { run(); ended.Set(); } });
        // WinForms needs STA for the clipboard. IsBackground stops a hung loop from keeping the
        // test process alive.
        ui.SetApartmentState(ApartmentState.STA); ui.IsBackground = true;
        ui.Start();
      }
      // Reset before queueing the start, so a Set left over from the previous App cannot satisfy
      // this one's Quit.
      ended.Reset(); running = true;
      if (demo) {
        // Main is private static and takes string[]. The inner array is wrapped in object[] so
        // Invoke passes it as the single argument.
        starts.Add(() => typeof(App).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--demo" } }));
        Picker shown = null;
        // Main builds its own App, so the fixture finds it through the first visible Picker and
        // then that Picker's private app field.
        Poll(() => (shown = Application.OpenForms.OfType<Picker>().FirstOrDefault(p => p.Visible)) != null);
        Assert.NotNull(Picker = shown);
        App = Get<App>(Picker, "app");
      } else {
        // The start action hands the App back through this source before Application.Run blocks
        // the ui thread.
        var made = new TaskCompletionSource<App>();
        starts.Add(() => { var app = new App(); app.Show(); made.SetResult(app); Application.Run(); });
        // Wait returns false after 10 seconds, which fails the test instead of hanging it.
        Assert.True(made.Task.Wait(10000));
        App = made.Task.Result;
        Picker = Get<Picker>(App, "picker");
      }
      // Mono は自分が受けたキーだけで Ctrl/Shift/Alt の押し下げを覚え、貼り付けでほかの窓が受けた離しを知らない。新しいプロセスと同じく空に
      var keyboard = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("Keyboard", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
      // Runs through Do so the clear happens on the App's thread. It covers all 256 entries of the
      // table.
      Do(() => Array.Clear(Get<byte[]>(keyboard, "key_state_table"), 0, 256));
    }

    /// <summary>
    /// Invoke marshals f to the App's UI thread and blocks until it returns; the boxed result is
    /// cast back to T.
    /// </summary>
    public T Do<T>(Func<T> f) { return (T)App.Invoke(f); }
    public void Do(Action a) { App.Invoke(a); }
    /// <summary>
    /// Re-reads f on the UI thread on every poll. It returns the last value even if ok never held,
    /// so the caller's assert shows what was actually seen.
    /// </summary>
    public T Until<T>(Func<T> f, Func<T, bool> ok) {
      T v = default(T);
      Poll(() => ok(v = Do(f)));
      return v;
    }
    // done になるまで（長くて 6 秒）待つ
    public static void Poll(Func<bool> done) {
      // Checks done before each sleep, with at most 60 sleeps of 100 ms. On timeout it returns
      // quietly and leaves the next assert to fail.
      for (int i = 0; i < 60 && !done(); i++) Thread.Sleep(100);
    }
    /// <summary>
    /// Clicks the first tray menu item whose text starts with start; First throws if no item
    /// matches.
    /// </summary>
    public void Tray(string start) { Do(() => Get<NotifyIcon>(App, "tray").ContextMenuStrip.Items.OfType<ToolStripItem>().First(i => i.Text.StartsWith(start)).PerformClick()); }
    // 右クリックのメニュー（Picker.RowMenu）の項目を押す。定型文の窓は閉じるまで戻らないので BeginInvoke で
    public void Menu(int row, params string[] path) {
      App.BeginInvoke((Action)(() => {
        ToolStripItem item = null;
        // RowMenu is private and builds the menu for the given row. It is invoked directly, so no
        // menu appears on screen.
        var items = ((ContextMenuStrip)typeof(Picker).GetMethod("RowMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Picker, new object[] { row })).Items;
        // Walks one submenu level per name. A plain item leaves items null, so path must end at
        // the item to click.
        foreach (var name in path) { item = items.OfType<ToolStripItem>().First(i => i.Text.StartsWith(name)); items = (item as ToolStripMenuItem)?.DropDownItems; }
        item.PerformClick();
      }));
    }
    // 定型文の窓（Edit.Ask）で名前を打ってボタンを押し、窓が閉じるのを待つ
    public void Dialog(string name, string button) {
      Form f = null;
      // Finds the dialog by its title prefix, since it opens asynchronously after Menu's
      // BeginInvoke.
      Running.Poll(() => (f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text.StartsWith("定型文を"))) != null);
      Do(() => { f.Controls.OfType<TextBox>().First().Text = name; f.Controls.OfType<Button>().First(b => b.Text == button).PerformClick(); });
      Running.Poll(() => f.IsDisposed);   // ShowDialog が戻るまで。その前の終了（WM_QUIT）は Mono ではモーダルのループが受けてしまう
    }
    // 履歴に入れる（並びは引数の順）
    public void Seed(params string[] texts) { Do(() => { foreach (var t in texts.Reverse()) App.Store.Add(t, DateTime.Now); }); }
    public string[] History { get { return Do(() => App.Store.History.Select(i => i.Text).ToArray()); } }
    /// <summary>
    /// The Picker's private list of the rows it currently shows after filtering.
    /// </summary>
    public Item[] Shown { get { return Do(() => Get<System.Collections.Generic.List<Item>>(Picker, "shown").ToArray()); } }
    public bool Open { get { return Do(() => Picker.Visible); } }
    public bool Snippets { get { return Do(() => Get<bool>(Picker, "snippets")); } }

    /// <summary>
    /// Clears running first, so Dispose does not quit again even if the wait fails. The 終了 item
    /// ends Application.Run, and that lets the ui thread set ended.
    /// </summary>
    public void Quit() { running = false; Tray("終了"); Assert.True(ended.WaitOne(10000)); }
    public void Dispose() { if (running) Quit(); }

    public static T Get<T>(object o, string name) {
      // Finds only non-public instance fields of the object's runtime type. A wrong name gives a
      // null FieldInfo, and GetValue then throws.
      return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }
    /// <summary>
    /// The 400 ms sleep gives the App time to handle the keys before the caller checks its state.
    /// </summary>
    public static void Key(string keys) { Sh("xdotool", "key --delay 50 " + keys); Thread.Sleep(400); }
    // ほかの X のアプリ（xsel）からのコピー。xclip はどの形式を聞かれても文字を返し、Mono がそれを読みそこねる
    public static void Copy(string text) {
      // Feeds text to xsel on stdin, so another X client owns the clipboard, and waits at most 5
      // seconds for xsel to exit.
      var p = Process.Start(new ProcessStartInfo("xsel", "-b -i") { UseShellExecute = false, RedirectStandardInput = true });
      p.StandardInput.Write(text); p.StandardInput.Close(); p.WaitForExit(5000);
    }
    static void Sh(string file, string args) {
      // Waits at most 5 seconds and ignores the exit code.
      using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) p.WaitForExit(5000);
    }
  }

  // 貼り付け先：別のアプリ（Tk の text）。中身が変わると 1 行（改行は |）で知らせる
  sealed class Target : IDisposable {
    readonly Process p;
    /// <summary>
    /// Volatile because the output callback writes it on another thread while tests poll it.
    /// </summary>
    volatile string text;
    public Target() {
      // Runs target.tcl from the test output folder and reads its stdout line by line.
      p = Process.Start(new ProcessStartInfo("wish", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "target.tcl")) { UseShellExecute = false, RedirectStandardOutput = true });
      // Keeps only the latest line; null marks the end of the stream.
      p.OutputDataReceived += (s, e) => { if (e.Data != null) text = e.Data; };
      p.BeginOutputReadLine();
      // Waits for the script's ready line, then clears text so Pasted sees only later reports.
      Running.Poll(() => text == "ready");
      text = "";
    }
    public string Pasted() {
      // Returns the first non-empty report, or "" if nothing arrives within the poll time.
      Running.Poll(() => text != "");
      return text;
    }
    public void Dispose() { p.Kill(); p.Dispose(); }
  }

  public class AppTests {
    [Fact]
    public void CopyByAnotherClientGoesOnTopAndIsSavedSoon() {
      using (var r = new Running()) {
        Running.Copy("first");
        // Until polls because the clipboard change reaches the App asynchronously.
        Assert.Equal(new[] { "first" }, r.Until(() => r.History, h => h.Length == 1));
        Running.Copy("second");
        Assert.Equal(new[] { "second", "first" }, r.Until(() => r.History, h => h.Length == 2));
        Assert.True(r.Until(() => File.Exists(Running.DataPath), ok => ok));
        Assert.Equal("second", Store.Load(Running.DataPath).History[0].Text);
      }
      // 読めないデータ（解けない暗号）は空の履歴で上書きしない
      var damaged = File.ReadAllBytes(Running.DataPath);
      // Flipping one bit in the middle makes the file unreadable. Running writes these bytes
      // before the App starts.
      damaged[damaged.Length / 2] ^= 1;
      using (var r = new Running(data: damaged)) {
        Running.Copy("third");
        Assert.Equal(new[] { "third" }, r.Until(() => r.History, h => h.Length == 1));
        // Gives the App time in which it would save, then checks the file is unchanged byte for
        // byte.
        Thread.Sleep(2500);
        Assert.Equal(damaged, File.ReadAllBytes(Running.DataPath));
      }
    }

    [Fact]
    public void PausedCopyIsNotRecorded() {
      using (var r = new Running()) {
        Assert.Equal("ネコクリップ（Alt+V で履歴）", r.Do(() => Running.Get<NotifyIcon>(r.App, "tray").Text));
        r.Tray("記録を一時停止");
        // The tray tooltip text follows the pause state.
        Assert.Equal("ネコクリップ（停止中）", r.Do(() => Running.Get<NotifyIcon>(r.App, "tray").Text));
        // The sleep gives the paused App time to see secret. After resuming, only after reaches
        // history.
        Running.Copy("secret"); Thread.Sleep(1500);
        r.Tray("記録を一時停止");
        Running.Copy("after");
        Assert.Equal(new[] { "after" }, r.Until(() => r.History, h => h.Length > 0));
      }
    }

    [Fact]
    public void AltVOpensHistoryAltShiftVSnippetsAndTabOrButtonsSwitch() {
      using (var r = new Running()) {
        Running.Key("alt+v");
        Assert.True(r.Open); Assert.False(r.Snippets);
        Running.Key("Escape"); Assert.False(r.Open);
        Running.Key("alt+shift+v");
        Assert.True(r.Open); Assert.True(r.Snippets);
        Running.Key("Tab"); Assert.False(r.Snippets);
        // tabS and tabH are the Picker's private buttons; they set the same snippets flag that Tab
        // toggles.
        r.Do(() => Running.Get<Button>(r.Picker, "tabS").PerformClick()); Assert.True(r.Snippets);
        r.Do(() => Running.Get<Button>(r.Picker, "tabH").PerformClick()); Assert.False(r.Snippets);
      }
    }

    [Fact]
    public void EnterPastesIntoTheWindowUnderTheKeys() {
      using (var r = new Running()) {
        r.Seed("top row", "other");
        using (var t = new Target()) {
          // Return pastes the top row into the window that had the keys when alt+v was pressed.
          Running.Key("alt+v"); Running.Key("Return");
          Assert.Equal("top row", t.Pasted());
        }
        Assert.False(r.Open);
      }
    }

    [Fact]
    public void SnippetPastesTodayAndHistoryStaysAsItWas() {
      using (var r = new Running()) {
        // {日付} expands to today as yyyy/MM/dd, which is how the assert builds the expected text.
        r.Do(() => r.App.Store.Snippets.Add(new Item { Title = "今日", Text = "day {日付}" }));
        using (var t = new Target()) {
          Running.Key("alt+shift+v"); Running.Key("Return");
          Assert.Equal("day " + DateTime.Now.ToString("yyyy/MM/dd"), t.Pasted());
        }
        // Gives the App time to record anything from the paste before checking that history is
        // still empty.
        Thread.Sleep(1000);
        Assert.Empty(r.History);
      }
    }

    [Fact]
    public void CtrlEnterPastesThenReopensOnTheNextRow() {
      using (var r = new Running()) {
        r.Seed("one", "two", "three");
        using (var t = new Target()) {
          Running.Key("alt+v"); Running.Key("ctrl+Return");
          Assert.Equal("one", t.Pasted());
        }
        // After ctrl+Return the picker reopens with row index 1 selected. While it is hidden the
        // lambda returns -1, which keeps the poll going.
        Assert.Equal(1, r.Until(() => r.Picker.Visible ? Running.Get<ListBox>(r.Picker, "list").SelectedIndex : -1, i => i == 1));
        Assert.Equal(new[] { "one", "two", "three" }, r.History);
      }
    }

    [Fact]
    public void TypingFiltersAndNoMatchSaysSo() {
      using (var r = new Running()) {
        r.Seed("Apple pie", "apple juice", "banana");
        Running.Key("alt+v");
        // xdotool presses one key per word, so this types "apple j". Case folds, and "Apple pie"
        // fails the word j, leaving only "apple juice".
        Running.Key("a p p l e space j");
        Assert.Equal(new[] { "apple juice" }, r.Shown.Select(i => i.Text));
        // Adding xx makes the last word jxx, which matches no row, so the list shows a placeholder
        // row instead.
        Running.Key("x x");
        Assert.Empty(r.Shown);
        Assert.Equal("（見つかりません）", r.Do(() => Running.Get<ListBox>(r.Picker, "list").Items[0]));
      }
    }

    [Fact]
    public void ShiftEnterAndTheMenuPasteTransformed() {
      using (var r = new Running()) {
        // Spaces around each line test trimming. Target reports newlines as |.
        r.Seed("  line one  \r\n  line two  ");
        using (var t = new Target()) {
          Running.Key("alt+v"); Running.Key("shift+Return");
          Assert.Equal("line one|line two", t.Pasted());
        }
        using (var t = new Target()) {
          Running.Key("alt+v");
          // The 改行をとって1行に item joins the trimmed lines with one space.
          r.Menu(0, "整えて貼る", "改行をとって1行に");
          Assert.Equal("line one line two", t.Pasted());
        }
      }
    }

    [Fact]
    public void CtrlPPinsAndClearingKeepsPinned() {
      using (var r = new Running()) {
        r.Seed("a", "b", "c");
        // Down selects b and ctrl+p pins it. Pinned rows go first, giving b, a, c.
        Running.Key("alt+v"); Running.Key("Down"); Running.Key("ctrl+p");
        Assert.Equal(new[] { "b", "a", "c" }, r.Shown.Select(i => i.Text));
        Assert.True(r.Shown[0].Pinned);
        Running.Key("Escape");
        // Clearing history keeps only the pinned b.
        r.Tray("履歴を全部消す");
        Assert.Equal(new[] { "b" }, r.History);
      }
    }

    [Fact]
    public void DelRemovesTheSelectedRow() {
      using (var r = new Running()) {
        r.Seed("a", "b");
        // Delete removes the row selected when the picker opens, here the top one, a.
        Running.Key("alt+v"); Running.Key("Delete");
        Assert.Equal(new[] { "b" }, r.History);
      }
    }

    [Fact]
    public void HistoryRowBecomesSnippetAndCancelAddsNothing() {
      using (var r = new Running()) {
        r.Seed("よろしくお願いします");
        Running.Key("alt+v");
        // Menu returns at once; Dialog waits for the modal window, types the title and clicks 保存.
        r.Menu(0, "定型文にする"); r.Dialog("あいさつ", "保存");
        // Store.Line shows the title in 【】 ahead of the text.
        Assert.Equal("【あいさつ】よろしくお願いします", r.Until(() => r.App.Store.Snippets.Select(i => Store.Line(i, 80)).FirstOrDefault(), x => x != null));
        Running.Key("alt+v");
        // やめる closes the dialog without adding, so the count stays 1.
        r.Menu(0, "定型文にする"); r.Dialog("べつ", "やめる");
        Assert.Equal(1, r.Do(() => r.App.Store.Snippets.Count));
      }
    }

    [Fact]
    public void TrayMenuNoSaveStartWithWindowsAndQuit() {
      using (var r = new Running()) {
        r.Seed("kept", "dropped");
        // With kept pinned and a snippet added, the nosave save should keep both and leave dropped
        // out.
        r.Do(() => { r.App.Store.History[0].Pinned = true; r.App.Store.Snippets.Add(new Item { Text = "snip" }); });
        // Turning nosave on creates the nosave marker and rewrites clips.txt without the unpinned
        // history.
        r.Tray("履歴をパソコンに保存しない");
        Assert.True(File.Exists(Path.Combine(Running.Dir, "nosave")));
        var saved = Store.Load(Running.DataPath);
        Assert.Equal(new[] { "kept" }, saved.History.Select(i => i.Text));
        Assert.Equal("snip", saved.Snippets.Single().Text);
        r.Tray("履歴をパソコンに保存しない");
        Assert.False(File.Exists(Path.Combine(Running.Dir, "nosave")));

        // The start-up item toggles a value named SollaTro under this Run key, holding the quoted
        // executable path.
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        r.Tray("Windowsの起動時に起動する");
        using (var k = Registry.CurrentUser.OpenSubKey(run)) Assert.Equal("\"" + Application.ExecutablePath + "\"", k.GetValue("SollaTro"));
        r.Tray("Windowsの起動時に起動する");
        using (var k = Registry.CurrentUser.OpenSubKey(run)) Assert.Null(k.GetValue("SollaTro"));

        // Quitting saves, so the row added last is on top in the file afterwards.
        r.Do(() => r.App.Store.Add("last", DateTime.Now));
        r.Quit();
        Assert.Equal("last", Store.Load(Running.DataPath).History[0].Text);
      }
    }

    [Fact]
    public void DemoOpensThePickerOnSampleRows() {
      using (var r = new Running(demo: true)) {
        // --demo fills sample data: six rows with the first pinned, and one snippet titled 署名.
        Assert.Equal(6, r.Shown.Length);
        Assert.True(r.Shown[0].Pinned);
        Assert.Equal("いつもお世話になっております。\r\nネコツールズの山田です。", r.Shown[0].Text);
        Assert.Equal("署名", r.Do(() => r.App.Store.Snippets.Single().Title));
      }
    }
  }
}
