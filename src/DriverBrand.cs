/*
 * Matches free-form device text (printer name, driver name, serial number or vendor string)
 * against a fixed table of printer brands and returns the display name of the first brand whose
 * keywords occur in it. It can also look up a table entry by its display name. GuessBrand walks
 * Brands in array order and tests each comma-separated keyword through ContainsKeyword.
 * ContainsKeyword picks between two rules: a case-insensitive substring search when the keyword
 * has CJK ideographs, or whole-token matching through SplitTokens otherwise. The table is static
 * and read-only after construction, and its order decides which brand wins when keywords overlap.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ElreNix
{
    // 打印机品牌及其驱动下载页
    internal class DriverBrand
    {
        /// <summary>
        /// Name is the value GuessBrand returns and the key ByName searches, so renaming an entry
        /// changes what callers receive.
        /// </summary>
        public string Name;     // 显示名称
        public string Keyword;  // 匹配设备名/驱动名的关键字（逗号分隔，英文不区分大小写）
        public string Url;      // 官方驱动下载/支持页
    }

    // 品牌识别 + 驱动下载页 目录
    internal static class BrandCatalog
    {
        // 设备文本（打印机名 / 驱动名 / 序列号 / 厂商）
        internal static readonly DriverBrand[] Brands = new DriverBrand[]
        {
            new DriverBrand { Name = "惠普 HP",      Keyword = "HP,LaserJet,DeskJet,OfficeJet,PageWide", Url = "https://support.hp.com/cn-zh/drivers" },
            new DriverBrand { Name = "佳能 Canon",   Keyword = "Canon,LBP,iR,MG,TS,PIXMA",          Url = "https://www.canon.com.cn/supports/download/" },
            new DriverBrand { Name = "爱普生 Epson", Keyword = "Epson,爱普生,LQ,WF,ET",            Url = "https://www.epson.com.cn/support/" },
            new DriverBrand { Name = "兄弟 Brother", Keyword = "Brother,HL,DCP,MFC",                Url = "https://www.brother.com.cn/" },
            new DriverBrand { Name = "富士施乐 FujiXerox", Keyword = "Xerox,Fuji,DocuPrint,DocuCentre", Url = "https://www.fujifilm-fxchina.com.cn/" },
            new DriverBrand { Name = "理光 Ricoh",   Keyword = "Ricoh,理光,MP,Aficio",               Url = "https://www.ricoh.com.cn/" },
            new DriverBrand { Name = "联想 Lenovo",  Keyword = "Lenovo,联想,LJ",                     Url = "https://support.lenovo.com.cn/" },
            new DriverBrand { Name = "戴尔 Dell",    Keyword = "Dell",                               Url = "https://www.dell.com/support/zh-cn" },
            new DriverBrand { Name = "三星 Samsung", Keyword = "Samsung,三星,SL,SCX,ML",            Url = "https://support.hp.com/cn-zh/drivers/printers" }, // 三星打印机已并入惠普
            new DriverBrand { Name = "东芝 Toshiba", Keyword = "Toshiba,B-EX,e-STUDIO",              Url = "https://www.toshiba-tec.com.cn/" },
            new DriverBrand { Name = "柯尼卡美能达", Keyword = "Konica,Minolta,bizhub,magicolor",    Url = "https://www.konicaminolta.com.cn/support/" },
            new DriverBrand { Name = "OKI",          Keyword = "OKI",                                Url = "http://www.oki.com/cn/" },
            new DriverBrand { Name = "奔图 Pantum",  Keyword = "Pantum,奔图",                        Url = "https://www.pantum.com/" },
            new DriverBrand { Name = "得力 Deli",    Keyword = "Deli,得力",                          Url = "https://www.deli.cn/" },
            new DriverBrand { Name = "斑马 Zebra",   Keyword = "Zebra,ZD,ZT,GK,GC",                  Url = "https://www.zebra.com/cn/support.html" },
            new DriverBrand { Name = "TSC",          Keyword = "TSC,TTP,MB,TA",                      Url = "https://www.tscprinters.com/" },
            new DriverBrand { Name = "映美 Jolimark", Keyword = "Jolimark,映美,FP",                  Url = "https://www.jolimark.com/" },
            new DriverBrand { Name = "其他/未知",    Keyword = "",                                   Url = "" },
        };

        // 按关键字匹配品牌。规则：
        //  - 拉丁字母/数字：按「整词」匹配（按非字母数字切词后全词相等），
        //    避免 LQ 误中 English/uniqueQueue、FP 误中 profile、
        //    LBP 误中 LBP6000 等（防串值）
        //  - 关键字含中文：按子串匹配
        public static string GuessBrand(string deviceText)
        {
            // Null or empty text returns the fallback name, which is the same string as the last
            // table entry's Name.
            if (string.IsNullOrEmpty(deviceText)) return "其他/未知";
            // The first brand whose keyword matches wins, so an earlier entry takes priority
            // whenever two brands' keywords could both match the same text.
            foreach (DriverBrand b in Brands)
            {
                // Skips the catch-all last entry, whose empty keyword would otherwise be split
                // into a single empty piece.
                if (b.Keyword.Length == 0) continue;
                // Pieces are trimmed and empty pieces are dropped, so stray spaces or doubled
                // commas in Keyword are harmless.
                foreach (string raw in b.Keyword.Split(','))
                {
                    string kw = raw.Trim();
                    if (kw.Length == 0) continue;
                    if (ContainsKeyword(deviceText, kw)) return b.Name;
                }
            }
            return "其他/未知";
        }

        // 关键字是否在文本中出现（按语言自适应的边界判定）
        private static bool ContainsKeyword(string text, string keyword)
        {
            // A keyword with any ideograph matches as a plain case-insensitive substring, because
            // SplitTokens treats ideographs as separators and would reduce such a keyword to no
            // tokens.
            if (HasCJK(keyword))
                return text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;

            // 拉丁关键字：按非字母数字切词，要求出现连续整词
            // （兼容驱动名的各种分隔写法：LBP-6000、LBP_6040、LBP 6040）
            string[] kwToks = SplitTokens(keyword);
            string[] txtToks = SplitTokens(text);
            // A keyword with no ASCII letters or digits yields zero tokens and never matches. Text
            // with fewer tokens than the keyword cannot contain it.
            if (kwToks.Length == 0 || txtToks.Length < kwToks.Length) return false;
            // Slides a window of kwToks.Length over the text tokens. Example: keyword "AB-1" gives
            // [AB, 1], and text "xx ab_1 yy" gives [XX, AB, 1, YY], so the window at i = 1
            // matches.
            for (int i = 0; i + kwToks.Length <= txtToks.Length; i++)
            {
                bool all = true;
                for (int j = 0; j < kwToks.Length; j++)
                    if (!string.Equals(txtToks[i + j], kwToks[j], StringComparison.OrdinalIgnoreCase))
                    { all = false; break; }
                if (all) return true;
            }
            return false;
        }

        // 按非字母数字切词（不区分大小写，转大写返回）
        private static string[] SplitTokens(string s)
        {
            // Example: "ab-12 Cd" yields [AB, 12, CD]. Runs of separators never produce empty
            // tokens.
            List<string> list = new List<string>();
            StringBuilder cur = new StringBuilder();
            foreach (char c in s)
            {
                // Only ASCII letters and digits build tokens. Accented letters, ideographs and
                // punctuation all end the current token.
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                { cur.Append(char.ToUpperInvariant(c)); }
                else if (cur.Length > 0)
                { list.Add(cur.ToString()); cur.Length = 0; }
            }
            // Flushes the last token when the string ends without a separator.
            if (cur.Length > 0) list.Add(cur.ToString());
            return list.ToArray();
        }

        /// <summary>
        /// True if any char falls in the CJK Unified Ideographs block (U+4E00 to U+9FFF).
        /// </summary>
        private static bool HasCJK(string s)
        {
            foreach (char c in s)
                if (c >= '一' && c <= '鿿') return true;
            return false;
        }

        // 按名称取品牌（无则返回 null）
        public static DriverBrand ByName(string name)
        {
            // Linear case-insensitive scan over Brands. An unknown or null name returns null, so
            // callers must check for it.
            foreach (DriverBrand b in Brands)
                if (string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)) return b;
            return null;
        }
    }
}
