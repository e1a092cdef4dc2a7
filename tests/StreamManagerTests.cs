/*
 * Checks the static streamManager: the bytes written for each encoding, replacement of a zip part,
 * writing a sheet into the xlsx package and column naming. All tests share its static state, so
 * the writing tests set enc before they flush.
 */
namespace yyAccess.Tests
{
    using System;
    using System.IO;
    using System.IO.Packaging;
    using System.Text;
    using Xunit;

    public class StreamManagerTests
    {
        static void Flush(byte[] data)
        {
            // Sizes the buffer to exactly this data, so each flush gets a fresh buffer.
            streamManager.allocateBuffer(data.Length);
            data.CopyTo(streamManager.g_buffer, 0);
            streamManager.flushStream(data.Length);
            streamManager.freeBuffer();
        }

        static void Flush(string text)
        {
            // GetBytes on Encoding.Unicode adds no FF FE mark, so strings flushed here carry none.
            Flush(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// Input is UTF-16LE hex with FFFE as the mark; raw copies it, and otherwise a mark is
        /// written only when write_BOM is set and the input starts with FFFE, ASCII gets none, a
        /// trailing odd byte (410042) is dropped, and E900 becomes C3A9 in UTF-8.
        /// </summary>
        [Theory]
        [InlineData("raw", false, "FFFE4100", "FFFE4100")]
        [InlineData("utf-16", false, "FFFE4100", "4100")]
        [InlineData("utf-16", true, "FFFE4100", "FFFE4100")]
        [InlineData("utf-8", true, "FFFE4100E900", "EFBBBF41C3A9")]
        [InlineData("utf-8", false, "FFFE4100", "41")]
        [InlineData("utf-8", true, "4100", "41")]
        [InlineData("utf-7", true, "FFFE4100", "2B2F763841")]
        [InlineData("us-ascii", true, "FFFE4100", "41")]
        [InlineData("utf-8", false, "410042", "41")]
        public void TextOutputFollowsEncodingRules(string encoding, bool bom, string input, string output)
        {
            string file = Path.GetTempFileName();
            streamManager.enc = encoding switch
            {
                "raw" => null,
                "utf-16" => Encoding.Unicode,
                "utf-8" => Encoding.UTF8,
#pragma warning disable SYSLIB0001
                "utf-7" => Encoding.UTF7,
#pragma warning restore SYSLIB0001
                _ => Encoding.ASCII,
            };
            streamManager.write_BOM = bom;
            streamManager.openStream(file);
            Flush(Convert.FromHexString(input));
            streamManager.closeStream();
            Assert.Equal(output, Convert.ToHexString(File.ReadAllBytes(file)));
        }

        [Fact]
        public void ZipPartIsWrittenAndReplaced()
        {
            // A new name each run, so the first open creates the package and the second reopens
            // it.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            streamManager.enc = Encoding.UTF8;
            foreach (string text in new[] { "first", "second" })
            {
                streamManager.ZIPopenStream(file);
                streamManager.ZIPopenPart("data.txt");
                Flush(text);
                streamManager.ZIPclosePart();
                streamManager.ZIPcloseStream();
            }

            using Package zip = Package.Open(file, FileMode.Open, FileAccess.Read);
            // Writing data.txt twice must leave one part holding the second text.
            PackagePart part = Assert.Single(zip.GetParts());
            Assert.Equal("/data.txt", part.Uri.ToString());
            Assert.Equal("second", new StreamReader(part.GetStream()).ReadToEnd());
        }

        [Fact]
        public void XlsxSheetIsWrittenIntoTemplate()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            Uri sheet = new Uri("/xl/worksheets/sheet1.xml", UriKind.Relative);
            streamManager.XLSXopenStream(file);
            // Opening a new path already yields a package with a workbook part, so only the sheet
            // part is written here.
            Assert.True(streamManager.xlsx_zip.PartExists(new Uri("/xl/workbook.xml", UriKind.Relative)));
            streamManager.g_bw = new BinaryWriter(streamManager.xlsx_zip.GetPart(sheet).GetStream(FileMode.Create));
            streamManager.enc = Encoding.UTF8;
            // Only the opening tags are flushed; XLSXcloseSheet is expected to add the closing
            // ones.
            Flush("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            streamManager.XLSXcloseSheet();
            streamManager.xlsx_zip.Close();

            using Package xlsx = Package.Open(file, FileMode.Open, FileAccess.Read);
            string xml = new StreamReader(xlsx.GetPart(sheet).GetStream()).ReadToEnd();
            Assert.EndsWith("<sheetData></sheetData></worksheet>", xml);
        }

        [Fact]
        public void ExcelColumnNamesColumnsUpToZZ()
        {
            // Bijective base 26 with no zero digit: 27 = 1×26+1 gives AA, 53 = 2×26+1 gives BA,
            // 702 = 26×26+26 gives ZZ.
            int[] cols = { 1, 26, 27, 28, 52, 53, 702 };
            Assert.Equal(new[] { "A", "Z", "AA", "AB", "AZ", "BA", "ZZ" }, Array.ConvertAll(cols, streamManager.ExcelColumn));
        }
    }
}
