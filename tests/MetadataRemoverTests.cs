/*
 * These tests check that stripping removes Office property parts, PDF info and XMP, OpenDocument
 * meta content and image EXIF and comments, while keeping body text, page counts, entry lists,
 * frame counts and image size. Each test builds its own input with that format's library, calls
 * ProcessFile once, then reopens the result with the same library to check it. The private helpers
 * at the bottom create a minimal Office package by extension, count its property parts, feed raw
 * XML into a part and write a zip from name and text pairs. xUnit builds a new instance for each
 * test, so each test gets its own temporary folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Spreadsheet;
using Word = DocumentFormat.OpenXml.Wordprocessing;
using ImageMagick;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Metastrip.Tests
{
    /// <summary>
    /// Each test makes its input files in a temporary folder and strips them through
    /// MetadataRemover.ProcessFile, as both starts of the program do.
    /// </summary>
    public class MetadataRemoverTests : IDisposable
    {
        /// <summary>
        /// CreateTempSubdirectory adds a random suffix to the prefix, so tests never share a
        /// folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("metastrip-").FullName;

        /// <summary>
        /// Recursive delete is needed because the folder still holds the files the test wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(folder, true);

        [Theory]
        [InlineData("report.docx")]
        [InlineData("figures.xlsx")]
        [InlineData("slides.pptx")]
        public void OfficeDocumentLosesCoreExtendedAndCustomProperties(string name)
        {
            string path = Path.Combine(folder, name);
            // The using block disposes the package before ProcessFile runs, so the parts are saved
            // and no open handle blocks the remover.
            using (OpenXmlPackage doc = CreateOfficeDocument(path))
            {
                Feed(doc.AddNewPart<CoreFilePropertiesPart>(), "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:creator>Alice</dc:creator></cp:coreProperties>");
                Feed(doc.AddNewPart<ExtendedFilePropertiesPart>(), "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\"><Company>Acme</Company></Properties>");
                Feed(doc.AddNewPart<CustomFilePropertiesPart>(), "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/custom-properties\" xmlns:vt=\"http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes\"><property fmtid=\"{D5CDD505-2E9C-101B-9397-08002B2CF9AE}\" pid=\"2\" name=\"Client\"><vt:lpwstr>Bob</vt:lpwstr></property></Properties>");
            }

            // Asserting three parts first shows that the zero count afterwards comes from
            // stripping, not from parts that were never written.
            Assert.Equal(3, CountPropertyParts(path));

            MetadataRemover.ProcessFile(path);

            Assert.Equal(0, CountPropertyParts(path));
            // Only the Word helper writes body text, so only .docx checks that the content
            // survived.
            if (name.EndsWith(".docx"))
                using (var word = WordprocessingDocument.Open(path, false))
                    Assert.Equal("Body text", word.MainDocumentPart.Document.Body.InnerText);
        }

        [Fact]
        public void PdfLosesItsInfoEntriesAndXmpAndKeepsItsPages()
        {
            string path = Path.Combine(folder, "paper.pdf");
            using (var document = new PdfDocument())
            {
                document.AddPage();
                document.AddPage();
                document.Info.Author = "Alice";
                document.Info.Title = "Secret plans";
                document.Save(path);
            }

            MetadataRemover.ProcessFile(path);

            // Two pages afterwards shows that the page tree survived the rewrite.
            using (var document = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(2, document.PageCount);
                Assert.Equal("", document.Info.Author);
                Assert.Equal("", document.Info.Title);
            }
            // PDFsharp also wrote the author into an XMP stream, which must not stay behind.
            Assert.DoesNotContain("Alice", File.ReadAllText(path, Encoding.Latin1));
        }

        [Fact]
        public void OpenDocumentMetaIsEmptiedAndAPackageWithoutOneIsLeftAlone()
        {
            string withMeta = Path.Combine(folder, "letter.odt");
            string withoutMeta = Path.Combine(folder, "sheet.ods");
            // The meta.xml entry holds an office:meta element with one creator child, which the
            // remover should empty.
            WriteZip(withMeta, ("mimetype", "application/vnd.oasis.opendocument.text"), ("content.xml", "<content/>"),
                ("meta.xml", "<office:document-meta xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:meta=\"urn:oasis:names:tc:opendocument:xmlns:meta:1.0\"><office:meta><meta:initial-creator>Alice</meta:initial-creator></office:meta></office:document-meta>"));
            // This package has no meta.xml at all, to check that one is not added.
            WriteZip(withoutMeta, ("mimetype", "application/vnd.oasis.opendocument.spreadsheet"), ("content.xml", "<content/>"));

            MetadataRemover.ProcessFile(withMeta);
            MetadataRemover.ProcessFile(withoutMeta);

            using (ZipArchive archive = ZipFile.OpenRead(withMeta))
            {
                // Ordinal sorting makes the check independent of entry order, and the exact list
                // shows that meta.xml is kept and nothing is added or dropped.
                Assert.Equal(new[] { "content.xml", "meta.xml", "mimetype" }, archive.Entries.Select(entry => entry.FullName).OrderBy(name => name, StringComparer.Ordinal));
                // The office:meta element is found by its namespace URI, and Assert.Empty on its
                // Nodes rules out both leftover child elements and text.
                XElement meta = XDocument.Load(archive.GetEntry("meta.xml").Open()).Root.Element(XName.Get("meta", "urn:oasis:names:tc:opendocument:xmlns:office:1.0"));
                Assert.Empty(meta.Nodes());
                // The content entry must come out with exactly the text written in.
                Assert.Equal("<content/>", new StreamReader(archive.GetEntry("content.xml").Open()).ReadToEnd());
            }
            using (ZipArchive archive = ZipFile.OpenRead(withoutMeta))
                Assert.Null(archive.GetEntry("meta.xml"));
        }

        [Fact]
        public void JpegUnderUpperCaseExtensionLosesExifAndCommentAndKeepsItsSize()
        {
            // The upper-case .JPG extension checks that extension matching ignores case.
            string path = Path.Combine(folder, "photo.JPG");
            using (var image = new MagickImage(MagickColors.SteelBlue, 40, 30))
            {
                var exif = new ExifProfile();
                exif.SetValue(ExifTag.Artist, "Alice");
                image.SetProfile(exif);
                // The comment attribute is stored as a JPEG comment, a second kind of metadata
                // apart from EXIF.
                image.SetAttribute("comment", "Taken at home");
                image.Write(path, MagickFormat.Jpeg);
            }

            MetadataRemover.ProcessFile(path);

            using (var image = new MagickImage(path))
            {
                Assert.Null(image.GetExifProfile());
                Assert.Null(image.GetAttribute("comment"));
                // Width and Height are compared as unsigned values, hence 40u and 30u.
                Assert.Equal((40u, 30u), (image.Width, image.Height));
            }
        }

        [Fact]
        public void AnimatedGifKeepsEveryFrame()
        {
            string path = Path.Combine(folder, "wave.gif");
            using (var frames = new MagickImageCollection())
            {
                // Three 20 by 10 frames with a delay make a real animation of three frames.
                foreach (var color in new[] { MagickColors.Red, MagickColors.Green, MagickColors.Blue })
                    frames.Add(new MagickImage(color, 20, 10) { AnimationDelay = 10 });
                frames.Write(path);
            }

            MetadataRemover.ProcessFile(path);

            // Loading a collection counts every frame, so a result flattened to one frame would
            // give 1, not 3.
            using (var frames = new MagickImageCollection(path))
                Assert.Equal(3, frames.Count);
        }

        [Fact]
        public void MissingFileThrowsFileNotFound()
        {
            // The file is never created, so the path exists only inside the folder.
            Assert.Throws<FileNotFoundException>(() => MetadataRemover.ProcessFile(Path.Combine(folder, "gone.docx")));
        }

        [Theory]
        [InlineData("notes.txt")]
        [InlineData("README")]
        public void UnsupportedFileThrowsAndIsLeftAsItWas(string name)
        {
            string path = Path.Combine(folder, name);
            // Both a .txt name and a name without an extension are used, and the content is read
            // back after the throw to show that the file was not touched.
            File.WriteAllText(path, "Author: Alice");

            Assert.Throws<NotSupportedException>(() => MetadataRemover.ProcessFile(path));
            Assert.Equal("Author: Alice", File.ReadAllText(path));
        }

        /// <summary>
        /// Any extension other than .docx or .xlsx yields a presentation, and the caller owns and
        /// must dispose the package.
        /// </summary>
        private static OpenXmlPackage CreateOfficeDocument(string path)
        {
            switch (Path.GetExtension(path))
            {
                case ".docx":
                    var word = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
                    // The paragraph text is what the Word test expects to find after stripping.
                    word.AddMainDocumentPart().Document = new Word.Document(new Word.Body(new Word.Paragraph(new Word.Run(new Word.Text("Body text")))));
                    return word;
                case ".xlsx":
                    var spreadsheet = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
                    // An empty Sheets element is enough for a workbook that can be opened again.
                    spreadsheet.AddWorkbookPart().Workbook = new Workbook(new Sheets());
                    return spreadsheet;
                default:
                    var presentation = PresentationDocument.Create(path, PresentationDocumentType.Presentation);
                    presentation.AddPresentationPart().Presentation = new Presentation();
                    return presentation;
            }
        }

        /// <summary>
        /// The package opens read-only and counts the three property part types among the parts
        /// related to its root, which is where the test adds them.
        /// </summary>
        private static int CountPropertyParts(string path)
        {
            using (OpenXmlPackage doc = Path.GetExtension(path) switch
            {
                ".docx" => WordprocessingDocument.Open(path, false),
                ".xlsx" => SpreadsheetDocument.Open(path, false),
                _ => PresentationDocument.Open(path, false),
            })
                return doc.Parts.Count(pair => pair.OpenXmlPart is CoreFilePropertiesPart or ExtendedFilePropertiesPart or CustomFilePropertiesPart);
        }

        /// <summary>
        /// FeedData replaces the part's content with the UTF-8 bytes of the given XML.
        /// </summary>
        private static void Feed(OpenXmlPart part, string xml)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
                part.FeedData(stream);
        }

        /// <summary>
        /// Entries are written in the order given, so mimetype comes first, and each writer is
        /// disposed before the next entry is created, because a zip in create mode allows one open
        /// entry stream at a time.
        /// </summary>
        private static void WriteZip(string path, params (string Name, string Text)[] entries)
        {
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var (name, text) in entries)
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                        writer.Write(text);
        }
    }
}
