/*
 * Runs an end-to-end check of the font viewer: it opens the real App form off-screen, drives its
 * controls and methods, prints an OK or NG line per check and returns the number of failures.
 * args[1] is a writable work folder for the test config, scratch font folders and two PNG images.
 * args[2], when it names an existing file, is a font that is tried without installing it. All
 * checks share one form, so their order matters: the favorite starred early is the one the config
 * check looks for at the end.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PelleTra
{
    static class SelfTest
    {
        public static int Run(string[] args)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int ng = 0;
            // Each check prints its result and counts failures instead of stopping, so the run
            // goes through every check and reports the total.
            Action<bool, string> check = (c, w) => { Console.WriteLine((c ? "OK " : "NG ") + w); if (!c) ng++; };

            // The config path is pointed into the work folder and any old file removed before the
            // form is created, so the run starts with no saved file and the favorites check can
            // expect exactly one.
            App.ConfPath = Path.Combine(args[1], "pelletra-test.txt");
            if (File.Exists(App.ConfPath)) File.Delete(App.ConfPath);

            // Placed far off-screen and kept out of the taskbar so the form can be shown and drawn
            // without appearing; DoEvents lets pending window messages run before the timing is
            // printed.
            var app = new App { StartPosition = FormStartPosition.Manual,
                                Location = new System.Drawing.Point(-5000, -5000), ShowInTaskbar = false };
            app.Show();
            Application.DoEvents();
            Console.WriteLine("起動まで " + sw.ElapsedMilliseconds + " ms・書体 "
                + app.all.Count + "（和文 " + app.all.Count(f => f.Japanese) + "）");

            // 入っている書体が読めていること
            check(app.all.Count > 20, "入っているフォントを読む");
            check(app.all.Any(f => f.Name == "Yu Gothic" || f.Name == "游ゴシック" || f.Name == "Meiryo" || f.Name == "メイリオ")
                  && app.all.First(f => f.Name == "Yu Gothic" || f.Name == "游ゴシック" || f.Name == "Meiryo" || f.Name == "メイリオ").Japanese,
                  "游ゴシック・メイリオは和文");
            var arial = app.all.FirstOrDefault(f => f.Name == "Arial");
            check(arial != null && !arial.Japanese, "Arial は欧文");
            check(!app.all.Any(f => f.Name.StartsWith("@")), "縦書き用（@）は出さない");

            // 絞り込みが名前で働いていること
            app.find.Text = "ごしっく";
            app.Apply();
            check(app.shown.Count > 0 && app.shown.All(f => Logic.Match(f.Name, "ごしっく")),
                  "「ごしっく」で探す（" + app.shown.Count + "）");
            app.find.Text = "";

            // 種類で絞る
            app.mode.SelectedIndex = 2; // 欧文だけ
            // shown is read right after setting the index with no Apply call, so this check
            // expects a mode change alone to refilter.
            check(app.shown.All(f => !f.Japanese) && app.shown.Count > 0, "欧文だけ");
            app.mode.SelectedIndex = 0;

            // 星を付けると先に並び直し、絞り込みでも残る
            var fav = app.shown[5];
            app.ToggleFav(fav);
            app.Apply();
            check(ReferenceEquals(app.shown.First(), fav), "お気に入りは並べ直すと一番上");
            app.mode.SelectedIndex = 3;
            // Exactly one is expected, since the config was removed at the start and only this
            // font was starred.
            check(app.shown.Count == 1, "★ お気に入りだけ");
            app.mode.SelectedIndex = 0;

            // 一覧が早く描けること
            app.list.TopIndex = 0;
            app.list.Refresh();
            // Times one full draw of the visible rows into a bitmap against a 1.5 second limit.
            using (var bmp = new Bitmap(app.list.Width, app.list.Height))
            {
                var t0 = System.Diagnostics.Stopwatch.StartNew();
                app.list.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height));
                check(t0.ElapsedMilliseconds < 1500, "描く " + t0.ElapsedMilliseconds + " ms");
            }

            // 試した書体を入れて消す動きが通ること
            string src = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "*.ttf").FirstOrDefault();
            // An installed TrueType file is copied under another name, so TryFonts meets an
            // already-installed family from a new path and is expected to add nothing and mark
            // nothing as tried.
            string tmp = Path.Combine(args[1], "solsavik-font-try");
            Directory.CreateDirectory(tmp);
            if (src != null)
            {
                File.Copy(src, Path.Combine(tmp, "copy.ttf"), true);   // 別の場所から持ってくる
                int added = app.TryFonts(new string[] { tmp });
                check(added == 0 && app.all.Count(f => f.Tried) == 0, "もう入っている書体は二重に出さない");
            }
            // 壊れたファイルは載せない
            File.WriteAllText(Path.Combine(tmp, "bad.ttf"), "not a font");
            // A text file with a font extension must not stop the run; either of two status
            // wordings passes.
            app.TryFonts(new string[] { Path.Combine(tmp, "bad.ttf") });
            check(app.status.Text.Contains("読めなかった") || app.status.Text.Contains("0 書体"),
                  "壊れたファイルで止まらない: " + app.status.Text);

            // 韓国語・中国語などの書体が和文に出ないこと
            foreach (var name in new string[] { "Malgun Gothic", "Malgun Gothic Semilight", "Microsoft YaHei", "Microsoft JhengHei", "SimSun", "Segoe UI" })
            {
                // Each name is checked only if installed; these Korean, Chinese and Latin families
                // must not pass the Japanese test.
                var f = app.all.FirstOrDefault(x => x.Name == name);
                if (f != null) check(!f.Japanese, name + " は和文に入れない");
            }
            var noto = app.all.FirstOrDefault(f => f.Name == "Noto Sans JP");
            if (noto != null) check(noto.Japanese, "Noto Sans JP は和文");

            // Missing is expected to count sample characters the font lacks: some for Arial, none
            // for Yu Gothic.
            if (arial != null)
                check(app.Missing(arial) > 0, "Arial には日本語の字が無いと分かる（" + app.Missing(arial) + "）");
            var yu = app.all.FirstOrDefault(f => f.Name == "Yu Gothic" || f.Name == "游ゴシック");
            if (yu != null) check(app.Missing(yu) == 0, "游ゴシックは見本の字が全部ある");

            // 入れていないフォントを直接試せること
            if (args.Length >= 3 && File.Exists(args[2]))
            {
                string tmp2 = Path.Combine(args[1], "solsavik-font-try2");
                Directory.CreateDirectory(tmp2);
                File.Copy(args[2], Path.Combine(tmp2, Path.GetFileName(args[2])), true);
                int n2 = app.TryFonts(new string[] { tmp2 });
                var f2 = app.all.FirstOrDefault(f => f.Tried);
                // After trying, exactly one new family is expected and the mode is expected to
                // switch to 4, the tried fonts.
                check(n2 == 1 && f2 != null && app.mode.SelectedIndex == 4,
                    "入れていないフォントを試す（" + (f2 == null ? "-" : f2.Name) + "）");
                if (f2 != null)
                {
                    // 試し中の書体で本当に描けていること（代わりのフォントと形が違うこと）
                    Func<Font, string> shape = ft =>
                    {
                        using (var b = new Bitmap(400, 60))
                        using (var g = Graphics.FromImage(b))
                        {
                            g.Clear(Color.White);
                            TextRenderer.DrawText(g, "Rag Wyf 0123", ft,
                                new System.Drawing.Point(0, 0), Color.Black);
                            var s = new StringBuilder();
                            // Samples every third pixel over 400 by 60, giving 134 × 20 = 2680
                            // characters of '1' for dark and '0' for light, so two renderings
                            // compare as plain strings.
                            for (int y = 0; y < 60; y += 3)
                                for (int x = 0; x < 400; x += 3)
                                    s.Append(b.GetPixel(x, y).R < 128 ? '1' : '0');
                            return s.ToString();
                        }
                    };
                    using (var msSans = new Font("Microsoft Sans Serif", 28, GraphicsUnit.Pixel))
                    using (var segoe = new Font("Segoe UI", 28, GraphicsUnit.Pixel))
                    {
                        // Had the tried font not really been used, drawing would fall back to a
                        // system font; differing from both Microsoft Sans Serif and Segoe UI shows
                        // it did not.
                        string mine = shape(app.FontOfPublic(f2));
                        check(mine != shape(msSans) && mine != shape(segoe),
                            "試し中のフォントで本当に描けている（代わりのフォントと違う絵）");
                    }
                    // 見本帳が書き出せること
                    string book = Path.Combine(args[1], "font_view_book.png");
                    // A file over 1000 bytes is taken as a real image rather than an empty one.
                    check(app.SavePng(book) != null && new FileInfo(book).Length > 1000, "見本帳を PNG で保存");
                }
                app.mode.SelectedIndex = 0;
            }

            // 設定の保存
            app.SaveConf();
            // Reads back the file SaveConf wrote at the path set at the start; the favorite from
            // the star check must appear as a fav line.
            string conf = File.ReadAllText(App.ConfPath);
            check(conf.Contains("fav " + fav.Name), "お気に入りを保存");

            Console.WriteLine("メモリ " + System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1048576 + " MB");

            // Leaves the form in Japanese mode with the second row selected and saves a
            // screenshot; index 1 needs at least two Japanese fonts.
            app.mode.SelectedIndex = 1;
            app.find.Text = "";
            app.Apply();
            app.list.SelectedIndex = 1; // 行が選ばれるとき
            app.Refresh();
            using (var bmp = new Bitmap(app.Width, app.Height))
            {
                app.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, app.Width, app.Height));
                bmp.Save(Path.Combine(args[1], "font_view.png"));
            }
            app.Close();
            // The failure count is returned so a caller can treat zero as success.
            Console.WriteLine(ng == 0 ? "ALL OK" : "NG " + ng);
            return ng;
        }
    }
}
