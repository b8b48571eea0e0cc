/*
 * Holds the viewer's form-free logic: search matching, filtering and ordering of FontItem records,
 * font-file and name helpers, the settings text format, the Japanese test on a code page bitmask,
 * and size limits. Filter runs every item through Match, which normalizes both sides with Norm and
 * falls back to the Alias groups. Save and Load write and read the same line-based format, and
 * Load passes the size through Clamp.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PelleTra
{
    /// <summary>
    /// Name is both the search text and the key in the favorites set; Filter reads Japanese for
    /// modes 1 and 2, and Tried for mode 4 and for ordering.
    /// </summary>
    public class FontItem
    {
        public string Name;
        public bool Japanese;
        public bool Tried;
        public string File;          // 試し書体のとき
    }

    public static class Logic
    {
        /// <summary>
        /// Each row is a group of interchangeable search words: a query word equal after Norm to
        /// any entry matches a name containing any entry of that row, so "mincho" also finds a name
        /// holding "明朝".
        /// </summary>
        static readonly string[][] Alias = new string[][] {
            new string[] { "ごしっく", "gothic", "goth", "sans" },
            new string[] { "みんちょう", "明朝", "mincho", "serif" },
            new string[] { "まる", "丸", "maru", "round" },
            new string[] { "てがき", "手書き", "hand", "script" },
            new string[] { "ふで", "筆", "brush", "fude" },
            new string[] { "とうはば", "等幅", "mono", "code", "console" } };
        public static readonly string[] Exts = new string[] { ".ttf", ".otf", ".ttc", ".otc" };

        public static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string t = s.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
            var sb = new StringBuilder(t.Length);
            foreach (char c in t)
            {
                if (char.IsWhiteSpace(c) || c == '-' || c == '_') continue;
                // ァ (U+30A1) to ヶ (U+30F6) sit 0x60 above their hiragana, so ゴ U+30B4 becomes ご
                // U+3054; NFKC has already made half-width kana full-width. Example: "Yu-Gothic
                // UI" gives "yugothicui".
                sb.Append(c >= 'ァ' && c <= 'ヶ' ? (char)(c - 0x60) : c);   // カタカナはひらがなに
            }
            return sb.ToString();
        }

        public static bool Match(string name, string query)
        {
            string n = Norm(name);
            // Words split on ASCII or ideographic spaces must all match; a null or blank query has
            // no words and matches every name.
            foreach (string word in (query ?? "").Split(new char[] { ' ', '\u3000' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string q = Norm(word);
                if (q.Length == 0 || n.Contains(q)) continue;
                // The alias fallback runs only when the word is not literally in the name: "serif"
                // against "MS Mincho" ("msmincho") finds the serif row and succeeds through
                // "mincho".
                var group = Alias.FirstOrDefault(g => g.Any(a => Norm(a) == q));
                if (group != null && group.Any(a => n.Contains(Norm(a)))) continue;
                return false;
            }
            return true;
        }

        public static List<FontItem> Filter(IEnumerable<FontItem> all, string query,
            int mode, ICollection<string> favs)
        {
            // Mode 0 keeps all, 1 Japanese, 2 the rest, 3 favorites, 4 tried fonts, and any other
            // mode keeps none. Favorites sort first except in mode 3, where every item is one,
            // then tried fonts, then names in ja-JP order ignoring case. favs is read for every
            // kept item, so it must not be null.
            return all
                .Where(f => Match(f.Name, query)
                    && (mode == 0
                        || (mode == 1 && f.Japanese)
                        || (mode == 2 && !f.Japanese)
                        || (mode == 3 && favs.Contains(f.Name))
                        || (mode == 4 && f.Tried)))
                .OrderByDescending(f => favs.Contains(f.Name) && mode != 3)
                .ThenByDescending(f => f.Tried)
                .ThenBy(f => f.Name, StringComparer.Create(new CultureInfo("ja-JP"), true))
                .ToList();
        }

        public static bool Listable(string name)
        {
            // A leading '@' marks a vertical-writing family, which the list leaves out.
            return !string.IsNullOrEmpty(name) && name[0] != '@';
        }

        public static bool IsFontFile(string path)
        {
            return Exts.Contains((Path.GetExtension(path) ?? "").ToLowerInvariant());
        }

        /// <summary>
        /// Only .otf and .otc get " (OpenType)"; every other extension, including none, gets "
        /// (TrueType)", e.g. "Foo" with "a.OTF" gives "Foo (OpenType)".
        /// </summary>
        public static string RegName(string family, string path)
        {
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return family + (ext == ".otf" || ext == ".otc" ? " (OpenType)" : " (TrueType)");
        }

        public static string Save(ICollection<string> favs,
            IDictionary<string, bool> jp, string sample, int size)
        {
            var sb = new StringBuilder();
            // Sample newlines become spaces because Load reads one setting per line; sorted
            // entries make the same settings always produce the same text.
            sb.Append("#size ").Append(size).Append('\n')
              .Append("#sample ").Append((sample ?? "").Replace("\n", " ")).Append('\n');
            foreach (string f in favs.OrderBy(x => x))
                sb.Append("fav ").Append(f).Append('\n');
            foreach (var kv in jp.OrderBy(x => x.Key))
                sb.Append(kv.Value ? "jp " : "en ").Append(kv.Key).Append('\n');
            return sb.ToString();
        }

        public static void Load(string text, ISet<string> favs,
            IDictionary<string, bool> jp, out string sample, out int size)
        {
            sample = DefaultSample;
            size = 28;
            // Only the first space splits key from value, so names with spaces survive. Lines
            // without a space and unknown keys are skipped, later lines override earlier ones, and
            // entries are added to favs and jp without clearing them.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                int sp = line.IndexOf(' ');
                if (sp < 0) continue;
                string key = line.Substring(0, sp);
                string val = line.Substring(sp + 1);
                int n;
                if (key == "fav") favs.Add(val);
                else if (key == "jp") jp[val] = true;
                else if (key == "en") jp[val] = false;
                else if (key == "#sample" && val.Trim().Length > 0) sample = val;
                else if (key == "#size" && int.TryParse(val, out n)) size = Clamp(n);
            }
        }

        public static bool IsJapanese(bool hasKana, uint csb)
        {
            // Bits 17, 19 and 20 are read as Japan, Korean and traditional Chinese; a font counts
            // as Japanese only with kana and the Japan bit but neither of the other two.
            bool japan = ((csb >> 17) & 1u) == 1u;
            bool korean = ((csb >> 19) & 1u) == 1u;
            bool chineseTrad = ((csb >> 20) & 1u) == 1u;
            return hasKana && japan && !korean && !chineseTrad;
        }

        public static int Clamp(int size)
        {
            return Math.Max(8, Math.Min(160, size));
        }

        public static int RowHeight(int size)
        {
            // Example: size 28 gives 20 + ceil(40.6) + 8 = 69 pixels.
            return 20 + (int)Math.Ceiling(size * 1.45) + 8;
        }

        public const string DefaultSample = "あいうえお 永 漢字 カタカナ ABCabc 0123 見積書 2026年";
    }
}
