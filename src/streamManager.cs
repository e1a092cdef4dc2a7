/*
 * Writes the contents of a shared byte buffer to one shared BinaryWriter. The writer can sit over
 * a plain file, a part inside a zip package, or an xlsx package built from an embedded workbook.
 * The buffer holds UTF-16LE text, which flushStream passes through unchanged or re-encodes into
 * the chosen Encoding. Callers allocate the pinned buffer, open a target, fill g_buffer and call
 * flushStream with the byte count, then close the part or stream and free the buffer. All state is
 * held in static fields, so only one buffer and one writer are active at a time.
 */
namespace yyAccess
{
    using System;
    using System.Data.OleDb;
    using System.IO;
    using System.IO.Packaging;
    using System.Runtime.InteropServices;
    using System.Text;

    internal class streamManager
    {
        /// <summary>
        /// nbytes is the number of valid bytes at the start of g_buffer; with enc null they are
        /// written byte for byte.
        /// </summary>
        public static unsafe void flushStream(int nbytes)
        {
            if (enc == null){
                g_bw.Write(g_buffer, 0, nbytes);
                return;
            }

            // UTF-16LE is already the buffer's format, so the only change is dropping a leading FF
            // FE byte order mark unless write_BOM is set.
            if (enc == Encoding.Unicode)
            {
                int skip = 0;
                if ((g_buffer[0] == 0xff) && (g_buffer[1] == 0xfe))
                    skip = write_BOM ? 0 : 2;

                g_bw.Write(g_buffer, skip, nbytes - skip);
                return;
            }

            IntPtr uptr;
            char * ptr;
            int bufLen, i;
            byte[] b;

            // Bytes are paired into chars, so an odd trailing byte is ignored; for example, nbytes
            // 7 gives 3 chars.
            bufLen = nbytes / 2;
            // Requests (bufLen + 1) * 2 bytes, room for every char plus a terminating zero.
            uptr = (IntPtr)Module1.bxx((uint)((bufLen + 1) * 2));

            ptr = (char * )uptr;

            for (i = 0; i < bufLen; i++){
                // Little-endian pairing: the bytes 0x41, 0x00 become 'A'.
                ptr[i] = (char)(g_buffer[i*2+1] << 8 | g_buffer[i*2]);
            }

            ptr[bufLen] = '\0';

            // A leading U+FEFF is never re-encoded. The target's own byte order mark is written in
            // its place only when write_BOM is set and enc is UTF-7 or UTF-8.
            int start = ((*ptr) == 0xfeff) ? 1 : 0;

            if ((start!=0)&& write_BOM)
            {
                byte[] tmp = null;
                if (enc == Encoding.UTF7)
                {
                    tmp = new byte[4];
                    tmp[0] = (byte)0x2B;
                    tmp[1] = (byte)0x2F;
                    tmp[2] = (byte)0x76;
                    tmp[3] = (byte)0x38;
                }
                else if (enc == Encoding.UTF8)
                {
                    tmp = new byte[3];
                    tmp[0] = (byte)0xEF;
                    tmp[1] = (byte)0xBB;
                    tmp[2] = (byte)0xBF;
                }

                if (tmp != null)
                    g_bw.Write(tmp);
            }

            string s = new string(ptr, start, bufLen-start);

            b = null;
            // If the buffer held nothing but the mark, nothing further is written.
            if (s.Length > 0)
                b = enc.GetBytes(s);

            if (b != null)
                g_bw.Write(b);

            Module1.bvj((void*)uptr);
            return;
        }

        public static bool openStream(string filename)
        {
            g_bw = new BinaryWriter(new FileStream(filename, FileMode.Create));

            return true;
        }

        public static void closeStream()
        {
            if (g_bw != null)
            {
                g_bw.Close();
                g_bw = null;
            }
        }

        /// <summary>
        /// Overwrites filename with the embedded sample workbook, then opens that file as a
        /// package.
        /// </summary>
        public static bool XLSXopenStream(string filename)
        {
            byte[] file;

            file = Resources.sample_xlsx;
            FileStream FD = new FileStream(filename, FileMode.Create);
            FD.Write(file, 0, file.Length);
            FD.Close();
            xlsx_zip = Package.Open(filename, FileMode.OpenOrCreate);
            xlsx_sheet_count = 1;
            return true;
        }

        /// <summary>
        /// Maps a 1-based column number to one or two letters; for example, 28 gives first 1 and
        /// last 1, so "AB", while 26 gives "Z".
        /// </summary>
        public static string ExcelColumn(int col)
        {
            string column;
            int first = ((col - 1) / 26);
            int last = ((col - 1) % 26);

            if (col > 26)
                column = "" + (char)(first + 64) + (char)(last + 65);
            else
                column = "" + (char)(last + 65);

            return column;
        }

        /// <summary>
        /// Appends the UTF-8 tail of the worksheet XML and closes g_bw, but leaves the field set.
        /// </summary>
        public static void XLSXcloseSheet()
        {

            byte[] b;

            b = Encoding.UTF8.GetBytes(Resources.worksheet_xml_template_tail);

            g_bw.Write(b);

            g_bw.Close();

            return;
        }

        public static bool ZIPopenStream(string filename)
        {

           zip = Package.Open(filename, FileMode.OpenOrCreate);

           return true;
        }

        public static bool ZIPopenPart(string partname)
        {

            // Any existing part with this name is deleted, so the part is replaced rather than
            // appended to.
            Uri uri = PackUriHelper.CreatePartUri(new Uri(partname, UriKind.Relative));
            if (zip.PartExists(uri))
            {
                zip.DeletePart(uri);
            }

            PackagePart part = zip.CreatePart(uri, System.Net.Mime.MediaTypeNames.Text.Plain, CompressionOption.Normal);
            g_bw = new BinaryWriter(part.GetStream());

            return true;
        }

        public static void ZIPclosePart()
        {
            g_bw.Close();
        }

        public static void ZIPcloseStream()
        {
            zip.Close();
        }

        /// <summary>
        /// Pinning keeps g_bufferPtr valid for as long as the handle is held; freeBuffer releases
        /// the pin.
        /// </summary>
        public static void allocateBuffer(int size)
        {
            buf_size = size;
            g_buffer = new byte[buf_size];

            // Pin the buffer in memory
            pin = GCHandle.Alloc(g_buffer, GCHandleType.Pinned);
            // Get the address of the buffer
            g_bufferPtr = Marshal.UnsafeAddrOfPinnedArrayElement(g_buffer, 0);

        }

        public static void freeBuffer()
        {
            pin.Free();
            g_buffer = null;
        }

        static public byte[] g_buffer;
        static public BinaryWriter g_bw;

        static public Package xlsx_zip;
        static public int xlsx_sheet_count;
        static public Package zip;
        static public OleDbConnection xls_connection;
        static public string XLS_Current_Table;
        /// <summary>
        /// The default of Unicode makes flushStream a pass-through apart from removing the byte
        /// order mark.
        /// </summary>
        static public Encoding enc = Encoding.Unicode;
        static public bool write_BOM = false;
        static public int buf_size = 0;
        static public GCHandle pin = new GCHandle();
        static public IntPtr g_bufferPtr = new IntPtr();
    }
}
