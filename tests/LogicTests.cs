/*
 * Checks the pure helpers in Logic without a window. Norm and Match cover search folding and
 * readings; Filter covers the view indexes and sort order; IsJapanese covers the code page bits;
 * RegName, IsFontFile and Listable cover file and font names; Save and Load cover the settings
 * text, its defaults and clamping; RowHeight covers two sizes.
 */
using System.Collections.Generic;
using System.Linq;
using PelleTra;
using Xunit;

namespace PelleTra.Tests
{
    public class LogicTests
    {
        [Fact]
        public void NormFoldsWidthCaseSeparatorsAndKatakana()
        {
            // Full-width letters and the ideographic space fold to ASCII, case is lowered, the
            // space is dropped and katakana becomes hiragana.
            Assert.Equal("msごしっく", Logic.Norm("ＭＳ　ゴシック"));
            Assert.Equal("notosansjp", Logic.Norm("Noto-Sans_JP"));
            // Null gives an empty string rather than throwing.
            Assert.Equal("", Logic.Norm(null));
        }

        [Fact]
        public void MatchNeedsEveryWordAndKnowsTheReadings()
        {
            Assert.True(Logic.Match("Noto Sans JP", "noto ＪＰ"));
            // Every query word must match; one unmatched word fails the whole query.
            Assert.False(Logic.Match("Noto Sans JP", "noto serif"));
            Assert.True(Logic.Match("IPAGothic", "ごしっく"));
            Assert.True(Logic.Match("M PLUS Rounded", "まる"));
            Assert.False(Logic.Match("IPAGothic", "みんちょう"));
            // An unknown reading matches nothing.
            Assert.False(Logic.Match("IPAGothic", "ふわふわ"));
            // A blank query matches every font.
            Assert.True(Logic.Match("IPAGothic", "  "));
        }

        [Fact]
        public void FilterModesAndOrder()
        {
            var b = new FontItem { Name = "B Gothic", Japanese = true };
            var a = new FontItem { Name = "A Sans" };
            var c = new FontItem { Name = "C Tried", Japanese = true, Tried = true };
            var d = new FontItem { Name = "D Fav" };
            var all = new[] { b, a, c, d };
            var favs = new HashSet<string> { "D Fav" };
            // View 0 orders the favourite d first, then the tried c, then a before b by name.
            Assert.Equal(new[] { d, c, a, b }, Logic.Filter(all, "", 0, favs));
            Assert.Equal(new[] { c, b }, Logic.Filter(all, "", 1, favs));
            Assert.Equal(new[] { d, a }, Logic.Filter(all, "", 2, favs));
            Assert.Equal(new[] { d }, Logic.Filter(all, "", 3, favs));
            Assert.Equal(new[] { c }, Logic.Filter(all, "", 4, favs));
            // The query applies on top of the view: only "D Fav" contains "fav".
            Assert.Equal(new[] { d }, Logic.Filter(all, "fav", 0, favs));
            favs.Add("C Tried");
            // With both favourites, c now comes before d.
            Assert.Equal(new[] { c, d }, Logic.Filter(all, "", 3, favs));
        }

        [Fact]
        public void IsJapaneseNeedsKanaAndTheJapanBitAlone()
        {
            // Bits of the code page range mask; the first argument says whether the font has kana.
            const uint japan = 1u << 17, korean = 1u << 19, chineseTrad = 1u << 20;
            // Bit 0 beside the Japan bit does not disqualify the font.
            Assert.True(Logic.IsJapanese(true, japan | 1u));
            Assert.False(Logic.IsJapanese(false, japan));
            // The Japan bit together with Korean or traditional Chinese makes the font not
            // Japanese.
            Assert.False(Logic.IsJapanese(true, japan | korean));
            Assert.False(Logic.IsJapanese(true, japan | chineseTrad));
            Assert.False(Logic.IsJapanese(true, 1u << 18));
        }

        [Fact]
        public void FileNamesAndListedNames()
        {
            // Extensions are matched without case: .ttc is TrueType, while .otf and .otc are
            // OpenType.
            Assert.Equal("Foo (TrueType)", Logic.RegName("Foo", "/x/foo.TTC"));
            Assert.Equal("Foo (OpenType)", Logic.RegName("Foo", "/x/foo.otf"));
            Assert.Equal("Foo (OpenType)", Logic.RegName("Foo", "/x/foo.otc"));
            Assert.True(Logic.IsFontFile("/x/a.OTF"));
            Assert.False(Logic.IsFontFile("/x/a.woff"));
            Assert.True(Logic.Listable("Meiryo"));
            // Names starting with "@" and empty names are never listed.
            Assert.False(Logic.Listable("@Meiryo"));
            Assert.False(Logic.Listable(""));
        }

        [Fact]
        public void SaveThenLoadRoundTrip()
        {
            var favs = new HashSet<string> { "Noto Sans JP", "Arial" };
            var jp = new Dictionary<string, bool> { { "Noto Sans JP", true }, { "Arial", false } };
            // The sample contains a newline, which Load gives back as a space.
            string text = Logic.Save(favs, jp, "あいう\nabc", 40);
            var favs2 = new HashSet<string>();
            var jp2 = new Dictionary<string, bool>();
            Logic.Load(text, favs2, jp2, out string sample, out int size);
            Assert.Equal(favs, favs2);
            Assert.Equal(jp, jp2);
            Assert.Equal("あいう abc", sample);
            Assert.Equal(40, size);
        }

        [Fact]
        public void LoadSkipsBadLinesKeepsDefaultsAndClampsSize()
        {
            var favs = new HashSet<string>();
            var jp = new Dictionary<string, bool>();
            // CRLF input: "nospace" is skipped, a blank sample and a non-numeric size keep their
            // defaults, and the favourite name keeps its inner space.
            Logic.Load("nospace\r\n#sample  \r\n#size x\r\nfav Yu Gothic\r\n", favs, jp, out string sample, out int size);
            Assert.Equal(new[] { "Yu Gothic" }, favs);
            Assert.Equal(Logic.DefaultSample, sample);
            Assert.Equal(28, size);
            // The size is clamped to 8..160: 2 becomes 8 and 999 becomes 160.
            Logic.Load("#size 2", favs, jp, out sample, out size);
            Assert.Equal(8, size);
            Logic.Load("#size 999", favs, jp, out sample, out size);
            Assert.Equal(160, size);
        }

        [Fact]
        public void RowHeightFollowsSize()
        {
            // Worked points: size 28 gives 69 px rows and size 8 gives 40.
            Assert.Equal(69, Logic.RowHeight(28));
            Assert.Equal(40, Logic.RowHeight(8));
        }
    }
}
