/*
 * Writes one input text file three ways through the shared static streamManager: as a plain file,
 * as a zip part and as rows of an xlsx sheet. Each string is UTF-16 encoded into the one shared
 * g_buffer and handed by byte count to flushStream, so the buffer is allocated before the first
 * flush and freed after the last.
 */
namespace yyAccess.Example
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security;
    using System.Text;

    /// <summary>
    /// Does the caller's part: example INPUT OUTDIR [ENCODING] [bom] writes INPUT to OUTDIR/out.txt,
    /// as a part of OUTDIR/out.zip, and as the rows of OUTDIR/out.xlsx, one cell a tab-separated field.
    /// </summary>
    internal class Program
    {
        static void Main(string[] args)
        {
            // The leading U+FEFF becomes the bytes FF FE after UTF-16 encoding, and the tests show
            // flushStream turns that mark into the target encoding's mark or drops it, according
            // to write_BOM.
            string text = "\uFEFF" + File.ReadAllText(args[0]);
            List<string> sheet = new List<string> { "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" };
            string[] lines = File.ReadAllLines(args[0]);
            for (int r = 1; r <= lines.Length; r++)
            {
                StringBuilder row = new StringBuilder("<row r=\"" + r + "\">");
                string[] fields = lines[r - 1].Split('\t');
                for (int c = 1; c <= fields.Length; c++)
                    row.Append("<c r=\"" + streamManager.ExcelColumn(c) + r + "\" t=\"inlineStr\"><is><t>"
                        + SecurityElement.Escape(fields[c - 1]) + "</t></is></c>");
                sheet.Add(row + "</row>");
            }

            // Flush puts two bytes per UTF-16 char into the buffer, so it is sized for the longest
            // string; if the text is longest, 10 input chars plus the mark give 22 bytes.
            int size = text.Length;
            foreach (string s in sheet)
                size = Math.Max(size, s.Length);
            streamManager.allocateBuffer(size * 2);
            Directory.CreateDirectory(args[1]);
            string encoding = args.Length > 2 ? args[2] : "utf-8";
            // "raw" leaves enc null, which the tests show copies the UTF-16 bytes unchanged.
            streamManager.enc = encoding == "raw" ? null : Encoding.GetEncoding(encoding);
            streamManager.write_BOM = args.Length > 3 && args[3] == "bom";

            streamManager.openStream(Path.Combine(args[1], "out.txt"));
            Flush(text);
            streamManager.closeStream();

            streamManager.ZIPopenStream(Path.Combine(args[1], "out.zip"));
            streamManager.ZIPopenPart(Path.GetFileName(args[0]));
            Flush(text);
            streamManager.ZIPclosePart();
            streamManager.ZIPcloseStream();

            streamManager.XLSXopenStream(Path.Combine(args[1], "out.xlsx"));
            Uri part = new Uri("/xl/worksheets/sheet1.xml", UriKind.Relative);
            streamManager.g_bw = new BinaryWriter(streamManager.xlsx_zip.GetPart(part).GetStream(FileMode.Create));
            streamManager.enc = Encoding.UTF8;
            foreach (string s in sheet)
                Flush(s);
            streamManager.XLSXcloseSheet();
            streamManager.xlsx_zip.Close();
            streamManager.freeBuffer();
        }

        static void Flush(string s)
        {
            streamManager.flushStream(Encoding.Unicode.GetBytes(s, 0, s.Length, streamManager.g_buffer, 0));
        }
    }
}
