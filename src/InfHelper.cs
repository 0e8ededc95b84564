/*
 * Extracts the printer model names an INF driver file declares. It reads the whole file into
 * memory and groups its non-comment lines by section name, case-insensitively. It then builds a
 * lookup from the [Strings] section so that %token% references can be resolved. Next it follows
 * each [Manufacturer] entry to its model sections, including platform-decorated variants. The
 * left-hand side of every "model = ..." line in those sections becomes a model name. The result is
 * a de-duplicated list in first-seen order, and it is empty when the file has no [Manufacturer]
 * section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ElreNix
{
    internal static class InfHelper
    {
        // 解析 INF 真正支持的打印机型号：
        //  1) 读每个 [Manufacturer] 的厂商节名
        //  2) 读模型节（形如 [厂商节.架构.版本]）内 %字段% = 型号，%字段% 在 [Strings] 里解析
        //  3) 取 = 左侧型号，去 % 与引号
        public static List<string> ParseModels(string infPath)
        {
            List<string> models = new List<string>();
            string text;
            // The text is decoded with the system default code page unless a byte-order mark
            // selects another encoding. Any failure to open or read the file propagates to the
            // caller.
            using (FileStream fs = File.OpenRead(infPath))
            using (StreamReader sr = new StreamReader(fs, Encoding.Default, true))
                text = sr.ReadToEnd();

            // 按节分组（节名大小写不敏感）
            Dictionary<string, List<string>> sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            string cur = null;
            // Splits on '\n' and trims '\r', so files with either CRLF or LF line endings parse
            // the same.
            foreach (string raw in text.Split('\n'))
            {
                string l = raw.Trim('\r', ' ', '\t');
                if (l.Length == 0) continue;
                int sc = l.IndexOf(';');
                // A line that starts with ';' is a whole-line comment. Otherwise everything from
                // the first ';' on is cut off as a trailing comment.
                if (sc == 0) continue;
                if (sc > 0) l = l.Substring(0, sc).Trim();
                if (l.Length == 0) continue;
                if (l.StartsWith("[", StringComparison.Ordinal))
                {
                    int rb = l.IndexOf(']');
                    // "[]" or a bracket line with no ']' sets cur to "". That name is never added,
                    // so the lines that follow are dropped until the next valid header. A repeated
                    // section name appends to the list of its first occurrence.
                    cur = rb > 1 ? l.Substring(1, rb - 1).Trim() : "";
                    if (cur.Length > 0 && !sections.ContainsKey(cur))
                        sections.Add(cur, new List<string>());
                }
                else if (cur != null && sections.ContainsKey(cur))
                {
                    sections[cur].Add(l);
                }
            }

            // [Strings]：%字段% → 真实字符串
            Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> stringsLines;
            if (sections.TryGetValue("Strings", out stringsLines))
            {
                foreach (string l in stringsLines)
                {
                    int eq = l.IndexOf('=');
                    if (eq <= 0) continue;
                    // Example: %Model1% = "Printer X" stores key Model1 with value Printer X. When
                    // a key repeats, the first definition is kept.
                    string k = l.Substring(0, eq).Trim().Trim('%');
                    string v = l.Substring(eq + 1).Trim().Trim('"');
                    if (k.Length > 0 && !strings.ContainsKey(k)) strings.Add(k, v);
                }
            }

            // [Manufacturer] 厂商节列表：每行 = 厂商名 或 厂商名,架构限定
            List<string> mfrNames = new List<string>();
            List<string> mfrLines;
            if (sections.TryGetValue("Manufacturer", out mfrLines))
            {
                foreach (string l in mfrLines)
                {
                    int eq = l.IndexOf('=');
                    // Example: %Mfg% = Acme,NTamd64 keeps only "Acme" as the base section name. A
                    // line without '=' is taken as the section name itself.
                    string rhs = (eq >= 0 ? l.Substring(eq + 1) : l).Trim().Trim('"');
                    int comma = rhs.IndexOf(',');
                    if (comma >= 0) rhs = rhs.Substring(0, comma).Trim(); // 去掉架构限定部分
                    if (rhs.Length == 0) continue;
                    // Collects the base section and every decorated variant such as Acme.NTamd64
                    // or Acme.NTx86. Their models are merged later, and the Contains check keeps
                    // each section from being listed twice.
                    foreach (string secName in sections.Keys)
                        if (string.Equals(secName, rhs, StringComparison.OrdinalIgnoreCase)
                            || secName.StartsWith(rhs + ".", StringComparison.OrdinalIgnoreCase))
                            if (!mfrNames.Contains(secName)) mfrNames.Add(secName);
                }
            }

            // 模型节内容 = 型号
            foreach (string secName in mfrNames)
            {
                foreach (string l in sections[secName])
                {
                    int eq = l.IndexOf('=');
                    if (eq <= 0) continue;
                    string model = l.Substring(0, eq).Trim();
                    // Only a name wrapped in '%' with at least one char inside is looked up in
                    // [Strings]. An unresolved token is kept with its % signs.
                    if (model.Length > 2 && model.StartsWith("%", StringComparison.Ordinal) && model.EndsWith("%", StringComparison.Ordinal))
                    {
                        string r;
                        if (strings.TryGetValue(model.Substring(1, model.Length - 2), out r)) model = r;
                    }
                    model = model.Trim('"').Trim();
                    // Models repeated across architecture sections are added once, in order of
                    // first appearance.
                    if (model.Length > 0 && !models.Contains(model)) models.Add(model);
                }
            }

            return models;
        }
    }
}
