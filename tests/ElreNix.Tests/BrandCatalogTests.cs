/*
 * Pins down how BrandCatalog.GuessBrand turns free printer text into a brand label, and how ByName
 * finds a catalog entry by its label. Latin keywords match only as whole words and Chinese ones as
 * substrings. Multi-part keywords need their parts in the listed order, and the earliest table
 * entry wins. Null or empty text falls back to the catch-all label.
 */
using Xunit;

namespace ElreNix.Tests
{
    public class BrandCatalogTests
    {
        [Fact]
        public void GuessBrandMatchesLatinKeywordsAsWholeWords()
        {
            Assert.Equal("惠普 HP", BrandCatalog.GuessBrand("HP LaserJet Pro M404"));
            // LBP inside LBP6000 is no whole word; LBP-6000 splits into LBP and 6000.
            Assert.Equal("佳能 Canon", BrandCatalog.GuessBrand("LBP-6000"));
            // LQ must not match inside a longer word.
            Assert.Equal("其他/未知", BrandCatalog.GuessBrand("uniqueLQueue LBP6000"));
        }

        [Fact]
        public void GuessBrandMatchesChineseKeywordsAsSubstrings()
        {
            Assert.Equal("奔图 Pantum", BrandCatalog.GuessBrand("办公室奔图打印机"));
        }

        [Fact]
        public void GuessBrandNeedsEveryPartOfMultiPartKeywordsInARow()
        {
            Assert.Equal("东芝 Toshiba", BrandCatalog.GuessBrand("e-STUDIO 2505"));
            // The same words out of order give no match.
            Assert.Equal("其他/未知", BrandCatalog.GuessBrand("e 2505 STUDIO"));
        }

        [Fact]
        public void GuessBrandGivesTheFirstBrandInTableOrder()
        {
            // MP is a Ricoh keyword, HP comes earlier in the table.
            Assert.Equal("惠普 HP", BrandCatalog.GuessBrand("Ricoh MP 2014 via HP port"));
        }

        [Fact]
        public void GuessBrandOfEmptyTextIsTheCatchAllThatByNameFinds()
        {
            Assert.Equal("其他/未知", BrandCatalog.GuessBrand(""));
            Assert.Equal("其他/未知", BrandCatalog.GuessBrand(null));
            // The catch-all entry has an empty driver URL.
            Assert.Equal("", BrandCatalog.ByName("其他/未知").Url);
            // The lower-case "hp" still finds the entry, so ByName ignores case in Latin letters.
            Assert.Equal("https://support.hp.com/cn-zh/drivers", BrandCatalog.ByName("惠普 hp").Url);
            Assert.Null(BrandCatalog.ByName("Nobody"));
        }
    }
}
