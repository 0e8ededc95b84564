/*
 * Checks that InfHelper.ParseModels pulls printer model names out of INF text. It follows the
 * Manufacturer section to the decorated model sections and resolves %tokens% through Strings. It
 * also checks that repeats are dropped, that a UTF-16 file reads correctly and that a file without
 * a Manufacturer section is handled. Each test writes its text to a temp file with Write and
 * deletes that file in finally, even when an assert fails.
 */
using System.IO;
using System.Text;
using Xunit;

namespace ElreNix.Tests
{
    public class InfHelperTests
    {
        /// <summary>
        /// Worked trace: the Manufacturer line names model section ACME with decorations NTamd64
        /// and NTx86, so ACME.NTamd64 and ACME.NTx86 are read. %Model1% resolves to "ACME Laser 1"
        /// with the trailing comment cut off. "ACME Plain 2" is a quoted literal. The second
        /// %Model1% is dropped as a repeat, and %Unknown% has no string, so it stays as written.
        /// Other.NTamd64 is not listed, so "Not a model" never appears.
        /// </summary>
        const string Inf =
            "; sample driver\r\n" +
            "[Version]\r\n" +
            "Signature=\"$Windows NT$\"\r\n" +
            "[Manufacturer]\r\n" +
            "%Mfg% = ACME, NTamd64, NTx86 ; decorated\r\n" +
            "[ACME.NTamd64]\r\n" +
            "%Model1% = install1, USBPRINT\\ACME1\r\n" +
            "\"ACME Plain 2\" = install2\r\n" +
            "[ACME.NTx86]\r\n" +
            "%Model1% = install1\r\n" +
            "%Unknown% = install3\r\n" +
            "[Other.NTamd64]\r\n" +
            "\"Not a model\" = x\r\n" +
            "[Strings]\r\n" +
            "Mfg = \"ACME\"\r\n" +
            "Model1 = \"ACME Laser 1\" ; trailing comment\r\n";

        /// <summary>
        /// GetTempFileName creates an empty file. WriteAllText then replaces its content using the
        /// given encoding, including that encoding's byte order mark if it has one.
        /// </summary>
        static string Write(string text, Encoding enc)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text, enc);
            return path;
        }

        [Fact]
        public void ParseModelsReadsDecoratedSectionsStringsAndDropsDuplicates()
        {
            // UTF8Encoding(false) writes no byte order mark, so the parser must read plain UTF-8.
            string path = Write(Inf, new UTF8Encoding(false));
            try
            {
                Assert.Equal(new[] { "ACME Laser 1", "ACME Plain 2", "%Unknown%" }, InfHelper.ParseModels(path));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ParseModelsReadsUtf16WithBom()
        {
            // Encoding.Unicode writes UTF-16 LE with a byte order mark. The model is still the
            // first entry, so index 0 carries the non-ASCII name.
            string path = Write(Inf.Replace("ACME Laser 1", "ACME 激光 1"), Encoding.Unicode);
            try
            {
                Assert.Equal("ACME 激光 1", InfHelper.ParseModels(path)[0]);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ParseModelsWithoutManufacturerSectionIsEmpty()
        {
            // Without a Manufacturer section the result is an empty list, not an exception.
            string path = Write("[Strings]\r\nA=\"B\"\r\n", Encoding.ASCII);
            try { Assert.Empty(InfHelper.ParseModels(path)); }
            finally { File.Delete(path); }
        }
    }
}
