/*
 * Keeps the clipboard history and snippet lists in memory, with static helpers for search,
 * one-line display, date placeholders and text transforms. Add keeps history newest-first and
 * trims unpinned items beyond Max. Save writes all snippets and then all history as escaped
 * tab-separated rows, encrypts them for the current user with DPAPI when Protect is true, and
 * swaps the result in through a .tmp file. Load reverses this and reads plain UTF-8 when
 * decryption fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SollaTro {
  // 履歴と定型文
  public class Item {
    public string Text;
    public bool Pinned;
    public DateTime At;
    public string Title;
  }

  public class Store {
    public List<Item> History = new List<Item>();
    public List<Item> Snippets = new List<Item>();
    /// <summary>
    /// Cap on unpinned history entries; pinned ones neither count toward it nor get trimmed.
    /// </summary>
    public int Max = 100;

    // 入れていいか。同じ内容はいちばん上へ出し直す。
    public bool Add(string text, DateTime now) {
      // Rejects null, empty and whitespace-only text, as well as anything longer than 200000
      // characters.
      if (string.IsNullOrEmpty(text) || text.Trim().Length == 0 || text.Length > 200000) return false;
      var same = History.FirstOrDefault(i => i.Text == text);
      // An exact duplicate moves to the top with a new timestamp and keeps its Pinned flag,
      // instead of being added twice.
      if (same != null) { History.Remove(same); same.At = now; History.Insert(0, same); return true; }
      History.Insert(0, new Item { Text = text, At = now });
      // Only unpinned items are counted. With Max 100 and 101 unpinned entries, kept[100], the
      // oldest unpinned one, is removed, while pinned items stay where they are.
      var kept = History.Where(i => !i.Pinned).ToList();
      for (int i = Max; i < kept.Count; i++) History.Remove(kept[i]);
      return true;
    }

    // 検索：スペースで区切った語を全部含むもの。ピン留めを先に。
    public static List<Item> Filter(IEnumerable<Item> list, string q) {
      // The query and the item text both go through Norm. An empty query yields no words, so All
      // is true and every item is kept.
      var words = Norm(q ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      return list.Where(i => words.All(w => Norm((i.Title ?? "") + " " + i.Text).Contains(w)))
                 .OrderBy(i => i.Pinned ? 0 : 1).ToList();
    }

    public static string Norm(string s) {
      // FormKC folds full-width characters to their ordinary forms (Ａ becomes A) before
      // lowercasing, so a full-width query matches plain text.
      return s.Normalize(NormalizationForm.FormKC).ToLowerInvariant().Replace('\u3000', ' ');
    }

    // 一覧に並べる一行（改行は ⏎ に、長いものは … で切る）
    public static string Line(Item i, int max) {
      // Line breaks become " ⏎ " and tabs become spaces, then every run of whitespace collapses to
      // one space.
      string s = Regex.Replace(i.Text, "\\r?\\n", " ⏎ ").Replace("\t", " ");
      s = Regex.Replace(s, "\\s{2,}", " ").Trim();
      if (!string.IsNullOrEmpty(i.Title)) s = "【" + i.Title + "】" + s;
      // The cut counts the ellipsis and any title prefix: with max 10, a 12-character line becomes
      // its first 9 characters plus "…".
      return s.Length <= max ? s : s.Substring(0, max - 1) + "…";
    }

    // 定型文の日付コマ（貼る瞬間の日付・時刻に置きかえる）
    public static string Expand(string text, DateTime now) {
      // Only {曜日} uses the Japanese culture, giving the short weekday name. {年}, {月} and {日} have
      // no zero padding, so March 5 gives 3 and 5.
      var ja = new CultureInfo("ja-JP");
      return (text ?? "").Replace("{日付}", now.ToString("yyyy/MM/dd"))
        .Replace("{時刻}", now.ToString("HH:mm"))
        .Replace("{曜日}", now.ToString("ddd", ja))
        .Replace("{年}", now.Year.ToString())
        .Replace("{月}", now.Month.ToString())
        .Replace("{日}", now.Day.ToString());
    }

    // 中身を整える
    public static string Transform(string text, string how) {
      switch (how) {
        // Strips each line and the whole text, and joins with \n, so CRLF input comes back with LF
        // line ends.
        case "trim": return string.Join("\n", text.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim())).Trim();
        // Replaces each line break, together with the whitespace around it, with one space.
        case "oneline": return Regex.Replace(text.Replace("\r\n", "\n"), "\\s*\\n\\s*", " ").Trim();
        // Shifts each full-width character from ！ to ～ down by 0xFEE0 to its ASCII counterpart (Ａ
        // becomes A), and turns the ideographic space into a normal space.
        case "half": return Regex.Replace(text, "[！-～]", m => ((char)(m.Value[0] - 0xFEE0)).ToString()).Replace('\u3000', ' ');
        // Every line, including empty ones, gets the "> " prefix.
        case "quote": return string.Join("\n", text.Replace("\r\n", "\n").Split('\n').Select(l => "> " + l));
      }
      // Any other mode returns the text unchanged.
      return text;
    }

    // ---------------------------------------------------------------------
    // 保存（ユーザーごとに暗号化して置く）
    //   タブで区切った行：種類 ⇥ 記録した時刻 ⇥ Pin (1/0) ⇥ 名前 ⇥ 文。記号は \ と \t と \n。
    public void Save(string path) {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      var lines = new List<string>();
      // Snippets are written before history, and Load sorts rows by kind, so the order within each
      // list is preserved.
      foreach (var i in Snippets) lines.Add(Row("S", i));
      foreach (var i in History) lines.Add(Row("H", i));
      // The new content is fully written to .tmp first and only then replaces or becomes the real
      // file.
      string tmp = path + ".tmp";
      var bytes = new UTF8Encoding(false).GetBytes(string.Join("\n", lines));
      // Salt is passed as DPAPI optional entropy, so Load must supply the same bytes to decrypt.
      File.WriteAllBytes(tmp, Protect ? ProtectedData.Protect(bytes, Salt, DataProtectionScope.CurrentUser) : bytes);
      if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }
    // false なら暗号化しない
    public static bool Protect = true;
    static readonly byte[] Salt = Encoding.ASCII.GetBytes("SollaTro.v1");

    static string Row(string kind, Item i) {
      return kind + "\t" + i.At.ToString("o") + "\t" + (i.Pinned ? "1" : "0") + "\t" + Esc(i.Title ?? "") + "\t" + Esc(i.Text);
    }
    /// <summary>
    /// Backslash is escaped first so that the later escapes are not doubled. \r is dropped, so line
    /// ends are stored as \n and Unesc restores them as \r\n.
    /// </summary>
    static string Esc(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "").Replace("\n", "\\n"); }
    static string Unesc(string s) {
      var b = new StringBuilder();
      for (int i = 0; i < s.Length; i++)
        if (s[i] == '\\' && i + 1 < s.Length) { char c = s[++i]; b.Append(c == 't' ? '\t' : (c == 'n' ? '\n' : c)); }
        else b.Append(s[i]);
      return b.ToString().Replace("\n", "\r\n");
    }

    public static Store Load(string path) {
      var store = new Store();
      if (!File.Exists(path)) return store;
      var raw = File.ReadAllBytes(path);
      string data;
      try { data = Encoding.UTF8.GetString(ProtectedData.Unprotect(raw, Salt, DataProtectionScope.CurrentUser)); }
      catch (CryptographicException) { data = new UTF8Encoding(false, true).GetString(raw); }   // 暗号なしのファイルはそのまま読む（解けない暗号は例外）
      // Line endings are normalized before splitting, so both LF and CRLF files produce the same
      // rows.
      foreach (var line in data.Replace("\r\n", "\n").Split('\n')) {
        var f = line.Split('\t');
        // Lines with fewer than five tab-separated fields are skipped, including the single empty
        // line an empty file yields.
        if (f.Length < 5) continue;
        // If parsing fails, At is left as DateTime.MinValue; RoundtripKind keeps the kind and
        // offset written by the "o" format.
        DateTime at; DateTime.TryParse(f[1], null, DateTimeStyles.RoundtripKind, out at);
        var i = new Item { At = at, Pinned = f[2] == "1", Title = Unesc(f[3]), Text = Unesc(string.Join("\t", f.Skip(4))) };
        // Rows of any kind other than S or H are ignored.
        if (f[0] == "S") store.Snippets.Add(i);
        else if (f[0] == "H") store.History.Add(i);
      }
      return store;
    }
  }
}
