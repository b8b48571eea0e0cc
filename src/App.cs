/*
 * A Windows Forms window that lists every installed font family and fonts loaded from files or
 * folders without installing them, painting each row with the sample text in that face. The list
 * `all` holds every family, `Apply` filters it through `Logic.Filter` into `shown`, and `DrawRow`
 * and the selection helpers index into `shown` by list position. Changes to the sample, size or
 * bold clear the per-font caches and repaint, while typing in the search box reaches `Apply`
 * through a short timer. Tried fonts are registered only for this process, and `Install` copies
 * one into the per-user font folder and broadcasts `WM_FONTCHANGE`, which this window also
 * receives and ignores while `installing` is set. Favorites, Japanese-detection results, sample
 * and size go to `ConfPath` when a favorite is toggled and when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PelleTra {
  // ネコフォント見本（Windows 版）・本体。
  internal class App : Form {
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr v);
    /// <summary>
    /// With this flag, fonts added by `AddFontResourceEx` are visible only to this process and are
    /// dropped when it exits.
    /// </summary>
    const uint FR_PRIVATE = 0x10;
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] static extern int AddFontResourceEx(string f, uint fl, IntPtr r);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] static extern int AddFontResource(string f);
    /// <summary>
    /// Called with flag 1, which writes 0xFFFF for every character the selected font has no glyph
    /// for; `IsJp` and `Missing` both count on that marker.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] static extern uint GetGlyphIndices(IntPtr hdc, string s, int c, ushort[] g, uint fl);
    [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr o);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr o);
    [DllImport("user32.dll")] static extern bool SendNotifyMessage(IntPtr h, uint m, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);
    [DllImport("gdi32.dll")] static extern int GetTextCharsetInfo(IntPtr hdc, out FONTSIGNATURE sig, uint fl);

    /// <summary>
    /// Receives the font's Unicode and code-page bit masks; only `csb[0]` is read, and it is passed
    /// to `Logic.IsJapanese`.
    /// </summary>
    struct FONTSIGNATURE {
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public uint[] usb;
      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public uint[] csb;
    }

    /// <summary>
    /// Read once in the constructor through `Logic.Load` and rewritten by `SaveConf`.
    /// </summary>
    public static string ConfPath = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "SolsavikTools", "font-view.txt");
    static readonly Color Amber = Color.FromArgb(245, 158, 11), Deep = Color.FromArgb(163, 95, 0), Paper = Color.FromArgb(255, 253, 248);

    public readonly TextBox sample = new TextBox(), find = new TextBox();
    public readonly NumericUpDown size = new NumericUpDown { Minimum = 8, Maximum = 120, Width = 56 };
    public readonly ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 104 };
    readonly CheckBox bold = new CheckBox { Text = "太字", AutoSize = true, Margin = new Padding(6, 6, 0, 0) };
    readonly Button tryBtn = new Button { Text = "フォルダから試す…", AutoSize = true, Height = 26 },
      install = new Button { Text = "このフォントを入れる", AutoSize = true, Height = 26, Visible = false },
      pngBtn = new Button { Text = "見本帳を PNG で保存", AutoSize = true, Height = 26 };
    /// <summary>
    /// Every row is painted by `DrawRow` at the one `ItemHeight` taken from `Logic.RowHeight`, and
    /// multi-select lets `SelAll` return several fonts.
    /// </summary>
    public readonly ListBox list = new ListBox { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, IntegralHeight = false,
      BorderStyle = BorderStyle.None, SelectionMode = SelectionMode.MultiExtended };
    public readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(8, 4, 0, 0), ForeColor = Color.DimGray };
    public readonly List<FontItem> all = new List<FontItem>();
    /// <summary>
    /// Replaced on every `Apply`, so its indices always match `list.Items` as they were last
    /// filled.
    /// </summary>
    public List<FontItem> shown = new List<FontItem>();
    public readonly HashSet<string> favs = new HashSet<string>();
    /// <summary>
    /// Family name to Japanese flag. It is preloaded from the config and filled by `IsJp` for
    /// installed families only.
    /// </summary>
    readonly Dictionary<string, bool> jp = new Dictionary<string, bool>();
    /// <summary>
    /// Keyed by family name alone. Size and bold are not part of the key, so their handlers must
    /// call `ClearCache`.
    /// </summary>
    readonly Dictionary<string, Font> cache = new Dictionary<string, Font>();
    /// <summary>
    /// Families from the private collection, keyed by name, so that `FontOf` builds tried fonts
    /// from these objects instead of looking the name up.
    /// </summary>
    readonly Dictionary<string, FontFamily> tried = new Dictionary<string, FontFamily>();
    readonly PrivateFontCollection pfc = new PrivateFontCollection();
    /// <summary>
    /// Debounce for the search box. Each keystroke restarts it, so `Apply` runs 150 ms after the
    /// last key.
    /// </summary>
    readonly Timer typing = new Timer { Interval = 150 };
    bool installing;
    /// <summary>
    /// Per-font count of sample characters with no glyph. It is cleared whenever the sample, size
    /// or bold setting changes.
    /// </summary>
    readonly Dictionary<string, int> missing = new Dictionary<string, int>();

    public App() {
      Text = "ネコフォント見本"; Font = new Font("Yu Gothic UI", 9.5f);
      ClientSize = new Size(900, 640); StartPosition = FormStartPosition.CenterScreen;
      AutoScaleMode = AutoScaleMode.Dpi;
      // フォルダやファイルを、入れずにこの画面だけで試せる。
      AllowDrop = true; BackColor = Paper; KeyPreview = true;
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

      string s; int n;
      // `Load` must run before `LoadInstalled` so that cached Japanese flags spare the glyph
      // probe. Any failure falls back to the default sample at size 28.
      try { Logic.Load(File.Exists(ConfPath) ? File.ReadAllText(ConfPath) : "", favs, jp, out s, out n); }
      catch { s = Logic.DefaultSample; n = 28; }
      // Only the upper bound is clamped: a saved size of 200 becomes 120.
      sample.Text = s; size.Value = Math.Min(size.Maximum, n);

      var top = new TableLayoutPanel { Dock = DockStyle.Top, Height = 70, ColumnCount = 6, Padding = new Padding(8, 6, 8, 2), BackColor = Paper };
      top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48));
      top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
      top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136));
      top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
      top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
      Func<string, Label> L = t => new Label { Text = t, AutoSize = true, Margin = new Padding(0, 7, 0, 0) };
      sample.Dock = find.Dock = DockStyle.Fill;
      top.Controls.Add(L("見本"), 0, 0); top.Controls.Add(sample, 1, 0);
      top.Controls.Add(L("大きさ"), 2, 0); top.Controls.Add(size, 3, 0);
      top.Controls.Add(bold, 4, 0); top.Controls.Add(tryBtn, 5, 0);
      top.Controls.Add(L("さがす"), 0, 1); top.Controls.Add(find, 1, 1);
      top.Controls.Add(L("表示"), 2, 1); top.Controls.Add(mode, 3, 1);
      var pngRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
      // 入れる = 自分のフォルダ（ユーザー単位）に置いて、このユーザーのセッションで参照する登録です。
      // 既に持っているフォントには何も起きません。
      pngRow.Controls.Add(pngBtn); pngRow.Controls.Add(install);
      top.Controls.Add(pngRow, 4, 1); top.SetColumnSpan(pngRow, 2);
      // The order of these items fixes the mode numbers used elsewhere: 3 is favorites
      // (`ToggleFav`) and 4 is tried fonts (`TryFonts`).
      mode.Items.AddRange(new object[] { "すべて", "和文（かなが出る）", "欧文だけ", "★ お気に入り", "試している物" });
      mode.SelectedIndex = 0; mode.Width = 130;
      new System.Windows.Forms.ToolTip().SetToolTip(find, "名前の一部（ゴシック・明朝・丸・手書き・等幅でも探せます）");
      new System.Windows.Forms.ToolTip().SetToolTip(tryBtn, "フォルダやファイルのフォントを、入れずにこの画面だけで表示します（ここにドロップしても同じ）");

      Controls.Add(list); Controls.Add(top); Controls.Add(status);

      list.ItemHeight = Logic.RowHeight((int)size.Value);
      list.BackColor = Color.White;
      list.DrawItem += DrawRow;
      // ★ の列（左に見える星だけ押せる）
      list.MouseClick += (o, e) => { int i = list.IndexFromPoint(e.Location);
        // Only a click inside the star cell drawn by `DrawRow` counts: less than 28 px from the
        // left and 22 px from the row top.
        if (i >= 0 && e.X < 28) { var r = list.GetItemRectangle(i); if (e.Y - r.Top < 22) ToggleFav(shown[i]); } };
      list.DoubleClick += (o, e) => CopyNames();                     // ダブルクリック = 名前をコピー
      list.SelectedIndexChanged += (o, e) => { var f0 = Sel(); install.Visible = f0 != null && f0.Tried; };
      list.MouseWheel += (o, e) => { if ((ModifierKeys & Keys.Control) != 0) {
        // Ctrl+wheel steps the size by 4, clamped to the range, so 118 becomes 120. Marking the
        // event handled keeps the list from scrolling as well.
        size.Value = Math.Max(size.Minimum, Math.Min(size.Maximum, size.Value + (e.Delta > 0 ? 4 : -4))); if (e is HandledMouseEventArgs h) h.Handled = true; } };
      var menu = new ContextMenuStrip();
      menu.Items.Add("名前をコピー（Ctrl+C）", null, (o, e) => CopyNames());
      menu.Items.Add("★ お気に入りに入れる／外す（F）", null, (o, e) => { foreach (var f0 in SelAll()) ToggleFav(f0); });
      menu.Items.Add("このフォントを入れる（自分だけ）", null, (o, e) => Install(Sel()));
      menu.Items.Add("ファイルの場所を開く", null, (o, e) => { var f0 = Sel(); if (f0 != null && f0.File != null) Process.Start("explorer.exe", "/select,\"" + f0.File + "\""); });
      // Items 2 and 3 (install and open file location) are enabled only when the current item is a
      // tried font.
      menu.Opening += (o, e) => { FontItem f0 = Sel(); menu.Items[2].Enabled = menu.Items[3].Enabled = f0 != null && f0.Tried; };
      list.ContextMenuStrip = menu;

      typing.Tick += (o, e) => { typing.Stop(); Apply(); };
      find.TextChanged += (o, e) => { typing.Stop(); typing.Start(); };
      // Cached fonts stay valid here because they do not depend on the text; only the
      // missing-glyph counts do.
      sample.TextChanged += (o, e) => { missing.Clear(); list.Invalidate(); };
      size.ValueChanged += (o, e) => { ClearCache(); missing.Clear(); list.ItemHeight = Logic.RowHeight((int)size.Value); list.Invalidate(); };
      bold.CheckedChanged += (o, e) => { ClearCache(); missing.Clear(); list.Invalidate(); };
      mode.SelectedIndexChanged += (o, e) => Apply();
      tryBtn.Click += (o, e) => { using (var d = new FolderBrowserDialog { Description = "試したいフォントが入ったフォルダを選んでください（中のフォルダも見ます）" })
        if (d.ShowDialog(this) == DialogResult.OK) TryFonts(new[] { d.SelectedPath }); };
      install.Click += (o, e) => Install(Sel());
      pngBtn.Click += (o, e) => { using (var d = new SaveFileDialog { Filter = "PNG 画像|*.png", FileName = "フォント見本.png" })
        if (d.ShowDialog(this) == DialogResult.OK && SavePng(d.FileName) != null)
          status.Text = "保存しました（上から " + Math.Min(shown.Count, 40) + " 書体）: " + d.FileName; };
      DragEnter += (o, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
      DragDrop += (o, e) => TryFonts((string[])e.Data.GetData(DataFormats.FileDrop));
      KeyDown += (o, e) => {
        // Skipped while a text box has focus so that Ctrl+C there keeps copying the text.
        if (e.Control && e.KeyCode == Keys.C && !sample.Focused && !find.Focused) { CopyNames(); e.Handled = true; return; }
        if (e.Control && e.KeyCode == Keys.F) { find.Focus(); find.SelectAll(); e.Handled = true; return; }
        // Plain F toggles the favorite state of every selected font, but only while the list has
        // focus, so typing F in the boxes is unaffected.
        if (e.KeyCode == Keys.F && list.Focused) { foreach (var f0 in SelAll()) ToggleFav(f0); e.Handled = true; }
      };
      FormClosing += (o, e) => SaveConf();

      LoadInstalled();
      Apply();
    }

    protected override void WndProc(ref Message m) { base.WndProc(ref m);
      // The reload is posted rather than run inside the message. It is skipped during `Install`,
      // whose own broadcast arrives here.
      if (m.Msg == 0x1D && !installing && IsHandleCreated) BeginInvoke((Action)Reload); }   // WM_FONTCHANGE

    /// <summary>
    /// Rebuilds the installed list while keeping tried fonts, unless an installed family now has
    /// the same name.
    /// </summary>
    public void Reload() {
      var keep = all.Where(x => x.Tried).ToList();
      all.Clear(); ClearCache(); missing.Clear(); LoadInstalled();
      foreach (FontItem t in keep) if (!all.Any(x => x.Name == t.Name)) all.Add(t);
      Apply();
    }

    /// 上から 40 書体までの見本の行を PNG にする
    public string SavePng(string path) {
      // Example: 40 rows at an `ItemHeight` of 60 give a 900 × 2400 bitmap.
      int rows = Math.Min(shown.Count, 40), rh = list.ItemHeight, W = 900;
      // Null tells the caller nothing was saved, so no status is shown.
      if (rows == 0) return null;
      using (var bmp = new Bitmap(W, rows * rh))
      using (var g = Graphics.FromImage(bmp)) {
        g.Clear(Color.White);
        // Reuses the list's row painter with no selection state, so row i is `shown[i]` drawn on
        // the bitmap.
        for (int i = 0; i < rows; i++) DrawRow(list, new DrawItemEventArgs(g, Font, new Rectangle(0, i * rh, W, rh), i, DrawItemState.None));
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
      }
      return path;
    }

    /// <summary>
    /// Null when nothing is selected or when the index runs past `shown`.
    /// </summary>
    public FontItem Sel() => list.SelectedIndex < 0 || list.SelectedIndex >= shown.Count ? null : shown[list.SelectedIndex];
    /// <summary>
    /// Copied to a list so that `ToggleFav` calling `Apply` cannot change `shown` while the
    /// selection is being walked.
    /// </summary>
    IEnumerable<FontItem> SelAll() => list.SelectedIndices.Cast<int>().Where(i => i < shown.Count).Select(i => shown[i]).ToList();

    /// <summary>
    /// The cache owns these fonts, so they are disposed before being dropped.
    /// </summary>
    void ClearCache() { foreach (Font f in cache.Values) f.Dispose(); cache.Clear(); }

    /// ふつうに使えているフォントを一覧に入れる（Logic.Listable で外れるものは除く）
    public void LoadInstalled() {
      using (var col = new InstalledFontCollection())
        foreach (FontFamily f in col.Families)
          if (Logic.Listable(f.Name) && !all.Any(x => x.Name == f.Name))   // libgdiplus may list a family more than once
            all.Add(new FontItem { Name = f.Name, Japanese = IsJp(f.Name, null) });
    }

    /// 和文フォントか（「あ」の字形と文字セットで見る）。入っているフォントは 1 件 1 回で覚える
    bool IsJp(string name, FontFamily fam) {
      if (jp.TryGetValue(name, out bool got)) return got;
      // The Hiragana and Katakana blocks; a kana character in the name settles the answer without
      // a glyph check.
      got = name.Any(ch => ch >= 0x3040 && ch <= 0x30FF);    // 名前にかな = 決まり
      if (!got) try {
        using (var f = fam != null ? new Font(fam, 12f) : new Font(name, 12f))
        using (var bmp = new Bitmap(1, 1))
        using (var g = Graphics.FromImage(bmp)) {
          // The font has to be selected into a device context before GDI can report its glyphs and
          // charset.
          IntPtr hdc = g.GetHdc(), hf = f.ToHfont(), old = SelectObject(hdc, hf);
          var idx = new ushort[1];
          GetGlyphIndices(hdc, "あ", 1, idx, 1);
          FONTSIGNATURE sig;
          GetTextCharsetInfo(hdc, out sig, 0);
          // The decision is left to `Logic.IsJapanese`, given whether "あ" has a glyph and the
          // first code-page mask word.
          got = Logic.IsJapanese(idx[0] != 0xFFFF, sig.csb == null ? 0u : sig.csb[0]);
          // Restores the old object before deleting the HFONT and releasing the DC, so the DC
          // never holds a deleted font.
          SelectObject(hdc, old); DeleteObject(hf); g.ReleaseHdc(hdc);
        } }
                catch { got = false; }
      // Tried fonts are probed again each time, and `SaveConf` leaves them out as well.
      if (fam == null) jp[name] = got;                       // 入っているフォントの結果だけ覚える
      return got;
    }

    /// この見本のうち、このフォントに無い字の数
    public int Missing(FontItem f) {
      int n;
      if (missing.TryGetValue(f.Name, out n)) return n;
      // Distinct characters with no whitespace and no surrogate halves: "あいあ A" becomes "あいA",
      // three characters checked. An empty result counts as 0 missing.
      string s = new string((sample.Text ?? "").Where(c => !char.IsWhiteSpace(c) && !char.IsSurrogate(c)).Distinct().ToArray());
      n = 0;
      if (s.Length > 0) try {
        Font font = FontOf(f);
        using (var bmp = new Bitmap(1, 1))
        using (var g = Graphics.FromImage(bmp)) {
          IntPtr hdc = g.GetHdc(), hf = font.ToHfont(), old = SelectObject(hdc, hf);
          var idx = new ushort[s.Length];
          GetGlyphIndices(hdc, s, s.Length, idx, 1);
          // Each 0xFFFF written by `GetGlyphIndices` flag 1 is a character this font lacks.
          n = idx.Count(i => i == 0xFFFF);
          SelectObject(hdc, old); DeleteObject(hf); g.ReleaseHdc(hdc);
        } } catch { }
      // Failures also store 0, so a font that errors is not probed again until the cache is
      // cleared.
      missing[f.Name] = n;
      return n;
    }

    /// <summary>
    /// Rebuilds the visible list and keeps the earlier selection if that item is still shown.
    /// </summary>
    public void Apply() {
      FontItem cur = Sel();
      shown = Logic.Filter(all, find.Text, mode.SelectedIndex, favs);
      list.BeginUpdate(); list.Items.Clear(); list.Items.AddRange(shown.Select(f => (object)f.Name).ToArray()); list.EndUpdate();
      if (cur != null) { int i = shown.IndexOf(cur); if (i >= 0) list.SelectedIndex = i; }
      // Counted over every font, not only the filtered ones.
      int jpN = all.Count(f => f.Japanese);
      status.Text = shown.Count + " / " + all.Count + " 書体（和文 " + jpN + "・お気に入り " + favs.Count + "）　★を押すとお気に入り・ダブルクリックで名前をコピー・Ctrl+ホイールで大きさ";
    }

    /// 行の見本で使う書体（キャッシュしたものを返す）
    public Font FontOfPublic(FontItem f) { return FontOf(f); }

    Font FontOf(FontItem f) {
      // The style is fixed before the cache lookup, but the cache key holds no style; `ClearCache`
      // on the bold change keeps the two in step.
      FontStyle style = bold.Checked ? FontStyle.Bold : FontStyle.Regular;
      if (cache.TryGetValue(f.Name, out Font font)) return font;
      try {
        FontFamily fam;
        if (!tried.TryGetValue(f.Name, out fam)) fam = new FontFamily(f.Name);
        // A family without the wanted style takes the first of Regular, Bold or Italic it has. If
        // it has none of them, `FirstOrDefault` yields `FontStyle.Regular`.
        if (!fam.IsStyleAvailable(style)) style = new[] { FontStyle.Regular, FontStyle.Bold, FontStyle.Italic }.FirstOrDefault(fam.IsStyleAvailable);
        font = new Font(fam, (float)size.Value, style, GraphicsUnit.Pixel);
      } catch { font = new Font(Font.FontFamily, (float)size.Value, GraphicsUnit.Pixel); }
      cache[f.Name] = font;
      return font;
    }

    /// <summary>
    /// Layout per row: the star at x+6, the name line at y+2, an optional missing-glyph note after
    /// the name, and the sample from y+20 down.
    /// </summary>
    void DrawRow(object o, DrawItemEventArgs e) {
      if (e.Index < 0 || e.Index >= shown.Count) return;
      FontItem f = shown[e.Index];
      Rectangle r = e.Bounds;
      bool sel = (e.State & DrawItemState.Selected) != 0;
      using (var bg = new SolidBrush(sel ? Color.FromArgb(255, 243, 214)
                  : e.Index % 2 == 0 ? Color.White : Color.FromArgb(253, 250, 244)))
        e.Graphics.FillRectangle(bg, r);
      bool fav = favs.Contains(f.Name);
      TextRenderer.DrawText(e.Graphics, fav ? "★" : "☆", Font, new Rectangle(r.X + 6, r.Y + 2, 20, 18),
        fav ? Amber : Color.Silver, TextFormatFlags.NoPrefix);
      string name = f.Name + (f.Tried ? "　［入れずに試し中］" : "") + (f.Japanese ? "" : "　欧文");
      TextRenderer.DrawText(e.Graphics, name, Font, new Point(r.X + 28, r.Y + 2), f.Tried ? Deep : Color.Gray, TextFormatFlags.NoPrefix);
      int miss = Missing(f);
      if (miss > 0) TextRenderer.DrawText(e.Graphics, "⚠ 無い字 " + miss + "（ほかのフォントで代わりに表示）", Font,
        new Point(r.X + 36 + TextRenderer.MeasureText(name, Font).Width, r.Y + 2), Color.FromArgb(196, 90, 20), TextFormatFlags.NoPrefix);
      // A blank sample shows the font's own name in its face.
      string text = String.IsNullOrWhiteSpace(sample.Text) ? f.Name : sample.Text;
      TextRenderer.DrawText(e.Graphics, text, FontOf(f), new Rectangle(r.X + 26, r.Y + 20, r.Width - 30, r.Height - 22),
        Color.FromArgb(24, 24, 24), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
      using (var pen = new Pen(Color.FromArgb(240, 232, 218)))
        e.Graphics.DrawLine(pen, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
    }

    public void ToggleFav(FontItem f) {
      if (f == null) return;
      // `Remove` returns false when the name is absent, which turns this into a toggle.
      if (!favs.Remove(f.Name)) favs.Add(f.Name);
      // In favorites mode the list contents change, so it is refiltered; otherwise only the star
      // needs repainting.
      if (mode.SelectedIndex == 3) Apply(); else list.Invalidate();
      SaveConf();
    }

    void CopyNames() {
      var names = SelAll().Select(f => f.Name).ToList();
      if (names.Count == 0) return;
      // Clipboard errors are swallowed, and the status then keeps its old text.
      try { Clipboard.SetText(String.Join("\r\n", names)); status.Text = "名前をコピーしました: " + String.Join("、", names); } catch { }
    }

    /// フォルダやファイルのフォントを、入れずにこの画面だけで表示する
    public int TryFonts(IEnumerable<string> paths) {
      var files = new List<string>();
      foreach (string p in paths) {
        try {
          // Each folder is searched recursively, capped at 2000 font files per folder, and
          // unreadable paths are skipped.
          if (Directory.Exists(p)) files.AddRange(Directory.EnumerateFiles(p, "*.*", SearchOption.AllDirectories).Where(Logic.IsFontFile).Take(2000));
          else if (Logic.IsFontFile(p)) files.Add(p);
        } catch {}
      }
      int added = 0, failed = 0;
      foreach (string path in files) {
        // A snapshot of the names before the add, so the families this file brought are the ones
        // not in it.
        var seen = new HashSet<string>(pfc.Families.Select(x => x.Name));
        // The GDI+ collection supplies `FontFamily` objects for drawing, and the private GDI
        // registration lets the HFONT checks in `IsJp` and `Missing` find the font.
        try { pfc.AddFontFile(path); if (AddFontResourceEx(path, FR_PRIVATE, IntPtr.Zero) == 0) throw new IOException(path); }
        catch { failed++; continue; }
        foreach (FontFamily fam in pfc.Families) {
          if (seen.Contains(fam.Name) || !Logic.Listable(fam.Name)) continue;
          FontItem ex = all.FirstOrDefault(x => x.Name == fam.Name);
          // An installed family with the same name wins, and the file's copy is not listed.
          if (ex != null && !ex.Tried) continue;            // もともと入っているものは上書きしない
          tried[fam.Name] = fam;
          all.Add(new FontItem { Name = fam.Name, Tried = true, File = path, Japanese = IsJp(fam.Name, fam) });
          added++;
        }
      }
      // Changing the mode already runs `Apply` through its handler. The call after it still
      // refreshes when the mode was unchanged.
      if (added > 0) mode.SelectedIndex = 4;                 // 試したものを見に行く
      Apply();
      status.Text = files.Count == 0 ? "フォントのファイル（.ttf .otf .ttc）が見つかりませんでした"
        : added + " 書体を、入れずに表示しています（閉じると元どおり）" + (failed > 0 ? "。読めなかったファイル " + failed : "") + "。気に入ったら「このフォントを入れる」";
      return added;
    }

    /// 気に入ったら入れる = ユーザーのフォントフォルダにコピーして登録する（このユーザーのセッション分）
    public string Install(FontItem f) {
      if (f == null || !f.Tried) return null;                // もともと入っているものには何もしない
      try {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
        Directory.CreateDirectory(dir);
        // The copy keeps the original file name and never overwrites an existing file. A different
        // file that already has that name is kept, and the copy gets a number after the name.
        string dest = Path.Combine(dir, Path.GetFileName(f.File));
        // Example: with a different `a.ttf` already there, tries `a_1.ttf`, then `a_2.ttf`, and
        // stops at a free name or at an identical existing file.
        for (int n = 1; File.Exists(dest) && !File.ReadAllBytes(dest).SequenceEqual(File.ReadAllBytes(f.File)); n++)
          dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(f.File) + "_" + n + Path.GetExtension(f.File));
        // An identical file already at `dest` is reused rather than copied.
        if (!File.Exists(dest)) File.Copy(f.File, dest);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
          k.SetValue(Logic.RegName(f.Name, dest), dest);
        // Cleared only after queued messages are handled, so the broadcast sent below is ignored
        // by `WndProc` and the list is not reloaded.
        installing = true;                                   // 通知が戻ってきても中身は変わらない（二度読み込まない）
        AddFontResource(dest);
        SendNotifyMessage(new IntPtr(0xFFFF), 0x1D, IntPtr.Zero, IntPtr.Zero);   // 使っている Office などにも知らせる
        // The item now counts as installed and points to the copied file.
        f.Tried = false; f.File = dest; list.Invalidate(); install.Visible = false;
        BeginInvoke((Action)(() => installing = false));
        status.Text = "「" + f.Name + "」を入れました（このユーザーだけ）。Word などは開き直すと出てきます。外すときは Windows の設定 → 個人用設定 → フォント";
        return dest;
      } catch (Exception e) { status.Text = "入れられませんでした: " + e.Message; return null; }
    }

    public void SaveConf() {
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfPath));
        // Tried fonts' Japanese flags are dropped so that only installed families are remembered.
        File.WriteAllText(ConfPath, Logic.Save(favs, jp.Where(k => !tried.ContainsKey(k.Key)).ToDictionary(k => k.Key, k => k.Value), sample.Text, (int)size.Value));
      } catch { }
    }

    [STAThread]
    static int Main(string[] args) {
      try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }   // PerMonitorV2
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      // With the self-test flag and at least one more argument, the process exits with the
      // self-test result before any window exists.
      if (args.Length >= 2 && args[0] == "--selftest") return SelfTest.Run(args);
      var app = new App();
      app.Shown += (o, e) => {
        var t = new Timer { Interval = 3000 };           // 読み込みに使った分を、3 秒後に返す
        // Three seconds after the window shows, collects garbage and asks Windows to trim the
        // working set (the -1, -1 pair) to return memory used while loading.
        t.Tick += (x, y) => { t.Stop(); try { GC.Collect();
          SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); } catch { } };
        t.Start();
      };
      Application.Run(app);
      return 0;
    }
  }
}
