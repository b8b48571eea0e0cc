/*
 * Drives the font-browsing window end to end on the test machine's real fonts. Each test builds
 * App through Start, shown off-screen, then checks a single job: judging and counting, searching,
 * view modes, redrawing, favourites, the clipboard, trying and installing fonts, opening the file
 * location, PNG export, saved settings and reloading. xUnit makes a fresh instance per test, so
 * the constructor and Dispose give every test its own temporary folder and settings path. The
 * tests rely on IPAGothic and the DejaVu families being installed, and on ipaexm.ttf sitting
 * beside the test binaries as a font that is not installed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PelleTra.Tests
{
    // One test a job of the program, through App as Main starts it, on a settings file of its own.
    public class AppTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps parallel or leftover runs from sharing a folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "pelletra-test-" + Guid.NewGuid().ToString("N"));
        static readonly string TriedFont = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ipaexm.ttf");
        const string InstalledFont = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

        public AppTests()
        {
            Directory.CreateDirectory(dir);
            // App.ConfPath is static, so it must be set before Start; the conf subfolder is not
            // created here.
            App.ConfPath = Path.Combine(dir, "conf", "font-view.txt");
        }

        /// <summary>
        /// The recursive delete also removes the tried-font copies, the PNGs and the settings file.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        static App Start()
        {
            // A manual start position at -5000,-5000 with no taskbar button keeps the window out
            // of sight while it still gets a real handle and layout.
            var app = new App { StartPosition = FormStartPosition.Manual, Location = new Point(-5000, -5000), ShowInTaskbar = false };
            app.Show();
            // Pumps the pending messages so the work done on showing has finished before any
            // assertion reads the lists.
            Application.DoEvents();
            return app;
        }

        /// <summary>
        /// Single throws when the name is absent or listed twice, which fails the test.
        /// </summary>
        static FontItem Named(App app, string name) => app.all.Single(f => f.Name == name);

        // A folder holding a copy of the Japanese font that is not installed.
        string TriedFolder()
        {
            string folder = Path.Combine(dir, "try", "sub");
            Directory.CreateDirectory(folder);
            File.Copy(TriedFont, Path.Combine(folder, "ipaexm.ttf"));
            // Returns the parent of "sub", so a font is only found if TryFonts searches
            // subfolders.
            return Path.GetDirectoryName(folder);
        }

        [Fact]
        public void StartListsInstalledFontsJudgedAndCounted()
        {
            using (var app = Start())
            {
                Assert.True(Named(app, "IPAGothic").Japanese);
                Assert.False(Named(app, "DejaVu Sans").Japanese);
                Assert.DoesNotContain(app.all, f => f.Name.StartsWith("@"));
                Assert.Equal(app.shown.Count, app.list.Items.Count);
                // The status line starts with shown and total counts, then the Japanese count and
                // a favourite count of 0.
                Assert.StartsWith(app.shown.Count + " / " + app.all.Count + " 書体（和文 " + app.all.Count(f => f.Japanese) + "・お気に入り 0）", app.status.Text);
            }
        }

        [Fact]
        public void SearchShowsOnlyMatchingFonts()
        {
            using (var app = Start())
            {
                // Full-width letters and two words: after folding, only DejaVu Sans Mono holds
                // both "dejavu" and "mono".
                app.find.Text = "ｄｅｊａｖｕ mono";
                app.Apply();
                Assert.Equal(new[] { "DejaVu Sans Mono" }, app.shown.Select(f => f.Name));
                // A hiragana reading must reach IPAGothic by meaning while still excluding a serif
                // family.
                app.find.Text = "ごしっく";
                app.Apply();
                Assert.Contains(app.shown, f => f.Name == "IPAGothic");
                Assert.DoesNotContain(app.shown, f => f.Name == "DejaVu Serif");
            }
        }

        [Fact]
        public void ViewsFollowTheJapaneseVerdict()
        {
            using (var app = Start())
            {
                // Setting the index alone refilters, with no Apply call; index 1 is the Japanese
                // view and 2 the non-Japanese one.
                app.mode.SelectedIndex = 1;
                Assert.Contains(app.shown, f => f.Name == "IPAGothic");
                Assert.All(app.shown, f => Assert.True(f.Japanese));
                app.mode.SelectedIndex = 2;
                Assert.Contains(app.shown, f => f.Name == "DejaVu Sans");
                Assert.All(app.shown, f => Assert.False(f.Japanese));
            }
        }

        [Fact]
        public void SizeSampleAndBoldRedrawTheRows()
        {
            using (var app = Start())
            {
                var dejavu = Named(app, "DejaVu Sans");
                // Finds the bold box as the only CheckBox in the only TableLayoutPanel, so adding
                // either control breaks this lookup.
                var bold = app.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<CheckBox>().Single();
                app.size.Value = 40;
                Assert.Equal(Logic.RowHeight(40), app.list.ItemHeight);
                Assert.Equal(40, app.FontOfPublic(dejavu).Size);
                // The default sample holds CJK characters DejaVu Sans lacks; with "ABC" nothing is
                // missing.
                Assert.True(app.Missing(dejavu) > 0);
                app.sample.Text = "ABC";
                Assert.Equal(0, app.Missing(dejavu));
                bold.Checked = true;
                Assert.True(app.FontOfPublic(dejavu).Bold);
            }
        }

        [Fact]
        public void MissingCountsDistinctAbsentCharacters()
        {
            using (var app = Start())
            {
                // Counts distinct characters at U+3000 or above; DejaVu Sans should miss exactly
                // those and nothing else.
                int cjk = Logic.DefaultSample.Where(c => c >= 0x3000).Distinct().Count();
                Assert.Equal(Logic.DefaultSample, app.sample.Text);
                Assert.Equal(cjk, app.Missing(Named(app, "DejaVu Sans")));
                Assert.Equal(0, app.Missing(Named(app, "IPAGothic")));
            }
        }

        [Fact]
        public void FavouriteSortsFirstAndIsSavedAtOnce()
        {
            using (var app = Start())
            {
                var fav = app.shown.Last();
                app.ToggleFav(fav);
                app.Apply();
                Assert.Same(fav, app.shown[0]);
                // The settings file must already hold the "fav" line, before the window closes.
                Assert.Contains("fav " + fav.Name, File.ReadAllText(App.ConfPath));
                // View 3 holds only favourites.
                app.mode.SelectedIndex = 3;
                Assert.Equal(new[] { fav }, app.shown);
            }
        }

        [Fact]
        public void CopyNamesPutsTheSelectedNameOnTheClipboard()
        {
            using (var app = Start())
            {
                app.list.SelectedIndex = 1;
                string name = app.shown[1].Name;
                // Menu item 0 copies names and item 3 opens the file location; reordering the menu
                // breaks both tests.
                app.list.ContextMenuStrip.Items[0].PerformClick();
                Assert.Equal(name, Clipboard.GetText());
                Assert.Contains(name, app.status.Text);
            }
        }

        [Fact]
        public void TryFontsListsNewFontsOnly()
        {
            using (var app = Start())
            {
                string folder = TriedFolder();
                File.Copy(InstalledFont, Path.Combine(folder, "copy.ttf"));
                File.WriteAllText(Path.Combine(folder, "bad.ttf"), "not a font");
                // Of the three files only the uninstalled font counts: the copy of an installed
                // font is skipped and the text file is reported as unreadable.
                Assert.Equal(1, app.TryFonts(new[] { folder }));
                var tried = app.all.Single(f => f.Tried);
                Assert.Equal("IPAexMincho", tried.Name);
                Assert.True(tried.Japanese);
                // Trying fonts switches to view 4, where only tried fonts show.
                Assert.Equal(4, app.mode.SelectedIndex);
                Assert.Equal(new[] { tried }, app.shown);
                Assert.Contains("読めなかったファイル 1", app.status.Text);
            }
        }

        [Fact]
        public void InstallCopiesRegistersAndEndsTrying()
        {
            using (var app = Start())
            {
                app.TryFonts(new[] { TriedFolder() });
                var f = app.all.Single(x => x.Tried);
                // Another font file already has the tried file's name in the user font folder.
                string other = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts", "ipaexm.ttf");
                Directory.CreateDirectory(Path.GetDirectoryName(other));
                // A different font already sits at the target name, so Install must choose another
                // name and leave this file unchanged.
                File.Copy(InstalledFont, other);
                string dest = app.Install(f);
                try
                {
                    // The first free name adds "_1" before the extension.
                    Assert.Equal(Path.Combine(Path.GetDirectoryName(other), "ipaexm_1.ttf"), dest);
                    Assert.Equal(File.ReadAllBytes(TriedFont), File.ReadAllBytes(dest));
                    Assert.Equal(File.ReadAllBytes(InstalledFont), File.ReadAllBytes(other));
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
                        Assert.Equal(dest, k.GetValue("IPAexMincho (TrueType)"));
                    Assert.False(f.Tried);
                    Assert.Equal(dest, f.File);
                    Assert.Contains("IPAexMincho", app.status.Text);
                }
                finally
                {
                    File.Delete(other);
                    if (dest != null) File.Delete(dest);
                    using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
                        k.DeleteValue("IPAexMincho (TrueType)", false);
                }
            }
        }

        [Fact]
        public void OpenFileLocationStartsExplorerWithTheFile()
        {
            string bin = Path.Combine(dir, "bin"), log = Path.Combine(dir, "explorer.log");
            Directory.CreateDirectory(bin);
            // A shell script named explorer.exe writes its arguments to the log, so the test can
            // read what the program launched.
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$@\" > " + log + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepended with the ":" separator so this script is found before any other
            // explorer.exe on PATH.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                using (var app = Start())
                {
                    app.TryFonts(new[] { TriedFolder() });
                    app.list.SelectedIndex = 0;
                    app.list.ContextMenuStrip.Items[3].PerformClick();
                    // The process runs on its own, so the test polls up to 50 times at 100 ms,
                    // about five seconds, for the log.
                    for (int i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
                    Assert.Equal("/select," + app.shown[0].File, File.ReadAllText(log).Trim());
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void SavePngWritesTheTopRows()
        {
            using (var app = Start())
            {
                string png = Path.Combine(dir, "book.png");
                Assert.Equal(png, app.SavePng(png));
                using (var img = Image.FromFile(png))
                    Assert.Equal(new Size(900, Math.Min(40, app.shown.Count) * app.list.ItemHeight), img.Size);
                app.find.Text = "no such font";
                app.Apply();
                // With no shown fonts SavePng returns null and writes no file.
                Assert.Null(app.SavePng(Path.Combine(dir, "none.png")));
                Assert.False(File.Exists(Path.Combine(dir, "none.png")));
            }
        }

        [Fact]
        public void SettingsComeBackInTheNextRun()
        {
            string fav;
            using (var app = Start())
            {
                fav = app.shown[2].Name;
                app.ToggleFav(app.shown[2]);
                app.sample.Text = "見本の字";
                app.size.Value = 44;
                // Closing saves the settings that the second App reads from the same ConfPath.
                app.Close();
            }
            using (var app = Start())
            {
                Assert.Equal("見本の字", app.sample.Text);
                Assert.Equal(44, app.size.Value);
                Assert.Equal(new[] { fav }, app.favs);
                // The restored favourite is sorted first again.
                Assert.Same(Named(app, fav), app.shown[0]);
            }
        }

        [Fact]
        public void ReloadKeepsTriedFonts()
        {
            using (var app = Start())
            {
                app.TryFonts(new[] { TriedFolder() });
                int count = app.all.Count;
                // Reload must not drop fonts that were only tried, so the count and the Tried flag
                // survive.
                app.Reload();
                Assert.Equal(count, app.all.Count);
                Assert.True(app.all.Single(f => f.Name == "IPAexMincho").Tried);
            }
        }
    }
}
