/*
 * Checks Store's logic with no UI: adding with limits and pins, word filtering, one-line display,
 * date placeholders, text transforms, and a save and load round trip with and without encryption.
 * T0 is a fixed time, so expansions and timestamps are repeatable.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SollaTro.Tests {
  public class StoreTests {
    static readonly DateTime T0 = new DateTime(2026, 12, 11, 9, 5, 0);

    [Fact]
    public void AddRefusesBlankAndHugeMovesTheSameUpAndKeepsMaxUnpinned() {
      var s = new Store { Max = 2 };
      Assert.False(s.Add("", T0));
      Assert.False(s.Add(" \r\n\t", T0));
      // Blank or whitespace-only text is refused, and so is text of 200001 characters.
      Assert.False(s.Add(new string('x', 200001), T0));
      s.Add("a", T0); s.Add("b", T0);
      s.History[1].Pinned = true;
      // With Max 2 and a pinned, adding d leaves three unpinned rows (d, c, b), so the oldest
      // unpinned one, b, is dropped: d, c, a.
      s.Add("c", T0); s.Add("d", T0);
      Assert.Equal(new[] { "d", "c", "a" }, s.History.Select(i => i.Text));
      // Re-adding c returns true, moves it to the top and updates its time.
      Assert.True(s.Add("c", T0.AddHours(1)));
      Assert.Equal(new[] { "c", "d", "a" }, s.History.Select(i => i.Text));
      Assert.Equal(T0.AddHours(1), s.History[0].At);
    }

    [Fact]
    public void FilterNeedsEveryWordFoldsWidthAndCaseAndPutsPinnedFirst() {
      var list = new[] { new Item { Text = "Hello World" }, new Item { Text = "ＡＢＣ　hello", Pinned = true }, new Item { Text = "other", Title = "Greeting" } };
      // Full-width letters and case fold before matching, and the pinned row sorts first.
      Assert.Equal(new[] { "ＡＢＣ　hello", "Hello World" }, Store.Filter(list, "HELLO").Select(i => i.Text));
      Assert.Equal(new[] { "ＡＢＣ　hello" }, Store.Filter(list, "abc ｈｅｌｌｏ").Select(i => i.Text));
      // Titles are searched too, and every word must match.
      Assert.Equal(new[] { "other" }, Store.Filter(list, "greeting").Select(i => i.Text));
      Assert.Empty(Store.Filter(list, "hello zzz"));
    }

    [Fact]
    public void LineShowsNewlinesTitleAndCutsLongText() {
      Assert.Equal("【署名】a ⏎ b c", Store.Line(new Item { Title = "署名", Text = "a\r\nb\t c" }, 80));
      // Width 5 keeps four characters plus the … mark.
      Assert.Equal("abcd…", Store.Line(new Item { Text = "abcdefgh" }, 5));
    }

    [Fact]
    public void ExpandFillsTheDateParts() {
      // Each placeholder takes its part of T0, with two-digit month, day, hour and minute.
      Assert.Equal("2026/12/11 09:05 金 2026-12-11", Store.Expand("{日付} {時刻} {曜日} {年}-{月}-{日}", T0));
    }

    [Fact]
    public void TransformTrimsJoinsHalvesAndQuotes() {
      Assert.Equal("a\nb", Store.Transform("  a  \r\n  b ", "trim"));
      Assert.Equal("a b c", Store.Transform("a\r\n  b\n c", "oneline"));
      Assert.Equal("ABC123! x", Store.Transform("ＡＢＣ１２３！　x", "half"));
      Assert.Equal("> a\n> b", Store.Transform("a\r\nb", "quote"));
    }

    [Fact]
    public void SaveThenLoadKeepsEverythingEncryptedOrPlain() {
      var path = Path.Combine(Path.GetTempPath(), "sollatro-store-" + Guid.NewGuid(), "clips.txt");
      var s = new Store();
      s.Snippets.Add(new Item { Title = "t\tab\\", Text = "line1\r\nline2\\n\tend", At = T0 });
      s.History.Add(new Item { Text = "pinned", Pinned = true, At = T0 });
      s.History.Add(new Item { Text = "plain", At = T0.AddDays(-1) });
      foreach (var protect in new[] { true, false }) {
        Store.Protect = protect;
        // Protect is static, so finally restores true for later tests even if Save throws.
        try { s.Save(path); } finally { Store.Protect = true; }
        // Only a plain save leaves line1 readable in the file.
        Assert.Equal(!protect, Encoding.UTF8.GetString(File.ReadAllBytes(path)).Contains("line1"));
        var l = Store.Load(path);
        Assert.Equal("t\tab\\", l.Snippets.Single().Title);
        Assert.Equal("line1\r\nline2\\n\tend", l.Snippets[0].Text);
        Assert.Equal(new[] { "pinned", "plain" }, l.History.Select(i => i.Text));
        Assert.Equal(new[] { true, false }, l.History.Select(i => i.Pinned));
        Assert.Equal(T0.AddDays(-1), l.History[1].At);
      }
    }
  }
}
