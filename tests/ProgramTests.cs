/*
 * These tests run the PDF_FlateDecode program end to end and compare its trimmed console output
 * with an expected verdict. Each test builds a small PDF in memory from raw object bytes, writes
 * it to a temp file and runs the assembly's entry point on that path. Pdf puts a catalog at object
 * 1 ahead of the given objects. Stream wraps bytes in a FlateDecode stream object, and Flate makes
 * zlib data at a chosen compression level. Run replaces Console.Out while the program runs, so
 * tests that ran at the same time would mix their output.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Xunit;

namespace PDF_FlateDecode
{
    // All tests share the console, so they stay in this one class and run one at a time.
    public class ProgramTests
    {
        /// <summary>
        /// The parentheses inside the JS string are backslash-escaped so the PDF literal string
        /// stays balanced; the C# "\\(" becomes "\(" in the file.
        /// </summary>
        private const string JavaScriptAction = "<< /Type /Action /S /JavaScript /JS (app.alert\\(1\\);) >>";

        // Runs the program through its own entry point, as a user does, and returns what it printed.
        private static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Invoke gets args as the single element of its object array, so it binds to
                // Main's string[] parameter. If Main throws, the exception comes out wrapped, and
                // the finally still restores the console.
                Assembly.Load("PDF_FlateDecode").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            // Trim drops the newline that WriteLine adds, so tests compare bare text.
            return output.ToString().Trim();
        }

        private static string Check(params byte[][] objects)
        {
            // GetTempFileName creates an empty file, which the finally deletes even when Run
            // throws.
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, Pdf(objects));
                return Run(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        // A PDF with a catalog as object 1, then the given objects, each a dictionary or a whole stream object.
        private static byte[] Pdf(params byte[][] objects)
        {
            MemoryStream pdf = new MemoryStream();
            Write(pdf, "%PDF-1.4\n1 0 obj\n<< /Type /Catalog >>\nendobj\n");
            for (int i = 0; i < objects.Length; i++)
            {
                // Numbering starts at 2 because the catalog is object 1, so the third argument
                // becomes object 4.
                Write(pdf, (i + 2) + " 0 obj\n");
                pdf.Write(objects[i]);
                Write(pdf, "\nendobj\n");
            }
            Write(pdf, "trailer\n<< /Root 1 0 R >>\n%%EOF\n");
            return pdf.ToArray();
        }

        private static byte[] Text(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        private static byte[] Stream(byte[] data)
        {
            MemoryStream obj = new MemoryStream();
            // /Length counts only the data bytes, not the newlines around them; an empty array
            // gives /Length 0.
            Write(obj, "<< /Filter /FlateDecode /Length " + data.Length + " >>\nstream\n");
            obj.Write(data);
            Write(obj, "\nendstream");
            return obj.ToArray();
        }

        private static byte[] Flate(string text, CompressionLevel level)
        {
            MemoryStream compressed = new MemoryStream();
            // Disposing the ZLibStream flushes the final block and checksum. ToArray still works
            // after the MemoryStream has been closed.
            using (ZLibStream zlib = new ZLibStream(compressed, level))
            {
                zlib.Write(Text(text));
            }
            return compressed.ToArray();
        }

        private static void Write(Stream stream, string text)
        {
            stream.Write(Text(text));
        }

        [Fact]
        public void NoJavaScriptIsClean()
        {
            Assert.Equal("Clean", Check(Stream(Flate("BT /F1 12 Tf 72 712 Td (Hello) Tj ET", CompressionLevel.Optimal))));
            // NoCompression stores the text literally, so a short quoted string passes through
            // unchanged.
            Assert.Equal("Clean", Check(Stream(Flate("var payload = \"short\";", CompressionLevel.NoCompression))));
            byte[] font = Text("<< /Type /Font /Subtype /Type1 /BaseFont /Courier#20New#20Bold >>");
            // Six copies put eighteen #20 escapes in the file, and the verdict must still be
            // Clean.
            Assert.Equal("Clean", Check(font, font, font, font, font, font));
        }

        [Fact]
        public void JavaScriptWithoutMetadataIsMediumRisk()
        {
            Assert.Equal("Medium risk", Check(Text(JavaScriptAction)));
        }

        [Fact]
        public void JavaScriptWithMetadataIsLowRisk()
        {
            Assert.Equal("Low risk", Check(Text(JavaScriptAction), Text("<< /Title <48656C6C6F> >>")));
            Assert.Equal("Low risk", Check(Text(JavaScriptAction), Text("<< /Title (Quarterly report) >>")));
            Assert.Equal("Low risk", Check(Text(JavaScriptAction), Text("<</Title(Quarterly report)>>")));
            // An empty literal title and an empty hex author must not count as metadata, so the
            // verdict stays Medium risk.
            Assert.Equal("Medium risk", Check(Text(JavaScriptAction), Text("<< /Title () /Author <> >>")));
        }

        [Fact]
        public void ManyHexEscapesAreHighRisk()
        {
            Assert.Equal("High risk", Check(Text("<< /Type /#45#6D#62#65#64#64#65#64#46#69#6C#65 >>")));
        }

        [Fact]
        public void LongQuotedCodeInFlateStreamIsHighRisk()
        {
            byte[] payload = Stream(Flate("var payload = \"" + new string('A', 160) + "\";", CompressionLevel.Optimal));
            Assert.Equal("High risk", Check(payload));
            Assert.Equal("High risk", Check(Stream(Flate("var s = \"" + new string('A', 160) + "\";", CompressionLevel.NoCompression))));
            // An empty stream placed first must not stop the later payload from being checked.
            Assert.Equal("High risk", Check(Stream(new byte[0]), payload));
            byte[] damaged = Stream(new byte[] { 0x78, 0x9C, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
            // The damaged stream comes first, and the verdict must still come from the payload
            // after it.
            Assert.Equal("High risk", Check(damaged, payload));
        }

        [Fact]
        public void WrongArgumentsOrMissingFileAreReported()
        {
            Assert.Equal("Usage: PDF_FlateDecode.exe abc.pdf", Run());
            Assert.Equal("File not found..", Run(Path.Combine(Path.GetTempPath(), "no-such-file.pdf")));
        }
    }
}
