/*
 * Removes document properties and embedded metadata from a file in place, choosing a handler by
 * file extension. ProcessFile is the entry point, and each handler overwrites the original file
 * with no backup copy. Failures surface as exceptions, including for missing files and unsupported
 * extensions, and the callers count any exception as a failed file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Pdf.IO;

using ImageMagick;

namespace Metastrip
{
    public static class MetadataRemover
    {
        public static void ProcessFile(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("File not found", filePath);

            // The extension is lowercased, so "Photo.JPG" matches the ".jpg" case; any unlisted
            // extension, including none, falls to the default and throws.
            string ext = Path.GetExtension(filePath).ToLowerInvariant();

            switch (ext)
            {
                case ".docx":
                    ProcessWordDocument(filePath);
                    break;
                case ".xlsx":
                    ProcessSpreadsheet(filePath);
                    break;
                case ".pptx":
                    ProcessPresentation(filePath);
                    break;
                case ".pdf":
                    ProcessPdf(filePath);
                    break;
                case ".odt":
                case ".ods":
                case ".odp":
                    ProcessOpenDocument(filePath);
                    break;
                case ".jpg":
                case ".jpeg":
                case ".png":
                case ".gif":
                case ".bmp":
                case ".tif":
                case ".tiff":
                case ".webp":
                    ProcessImage(filePath);
                    break;
                default:
                    throw new NotSupportedException($"File format {ext} is not supported.");
            }
        }

        /// <summary>
        /// Opens the package for editing and deletes the core, extended and custom property parts
        /// that are present; the changes are written when the using block disposes the document.
        /// The spreadsheet and presentation handlers below do the same for their document types.
        /// </summary>
        private static void ProcessWordDocument(string filePath)
        {
            using (var doc = WordprocessingDocument.Open(filePath, true))
            {
                if (doc.CoreFilePropertiesPart != null) doc.DeletePart(doc.CoreFilePropertiesPart);
                if (doc.ExtendedFilePropertiesPart != null) doc.DeletePart(doc.ExtendedFilePropertiesPart);
                if (doc.CustomFilePropertiesPart != null) doc.DeletePart(doc.CustomFilePropertiesPart);
            }
        }

        private static void ProcessSpreadsheet(string filePath)
        {
            using (var doc = SpreadsheetDocument.Open(filePath, true))
            {
                if (doc.CoreFilePropertiesPart != null) doc.DeletePart(doc.CoreFilePropertiesPart);
                if (doc.ExtendedFilePropertiesPart != null) doc.DeletePart(doc.ExtendedFilePropertiesPart);
                if (doc.CustomFilePropertiesPart != null) doc.DeletePart(doc.CustomFilePropertiesPart);
            }
        }

        private static void ProcessPresentation(string filePath)
        {
            using (var doc = PresentationDocument.Open(filePath, true))
            {
                if (doc.CoreFilePropertiesPart != null) doc.DeletePart(doc.CoreFilePropertiesPart);
                if (doc.ExtendedFilePropertiesPart != null) doc.DeletePart(doc.ExtendedFilePropertiesPart);
                if (doc.CustomFilePropertiesPart != null) doc.DeletePart(doc.CustomFilePropertiesPart);
            }
        }

        private static void ProcessPdf(string filePath)
        {
            // The whole file is read into memory first, so the reader holds no handle on the path
            // that is overwritten at the end.
            byte[] data = File.ReadAllBytes(filePath);
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (var document = PdfReader.Open(ms, PdfDocumentOpenMode.Modify))
                {
                    // Empties the document information dictionary and drops the catalog's
                    // /Metadata reference, the two places this handler clears.
                    document.Info.Elements.Clear();
                    document.Internals.Catalog.Elements.Remove("/Metadata");
                    using (MemoryStream outStream = new MemoryStream())
                    {
                        // The document is serialized fully into memory, then written over the
                        // original path in a single WriteAllBytes call; false leaves the output
                        // stream open after saving.
                        document.Save(outStream, false);
                        File.WriteAllBytes(filePath, outStream.ToArray());
                    }
                }
            }
        }

        private static void ProcessOpenDocument(string filePath)
        {
            using (ZipArchive archive = ZipFile.Open(filePath, ZipArchiveMode.Update))
            {
                ZipArchiveEntry metaEntry = archive.GetEntry("meta.xml");
                // meta.xml is replaced rather than edited: the old entry is deleted and a new
                // entry with the same name holds an empty office:meta element. An archive without
                // meta.xml is left unchanged.
                if (metaEntry != null)
                {
                    metaEntry.Delete();
                    ZipArchiveEntry newEntry = archive.CreateEntry("meta.xml");
                    using (Stream stream = newEntry.Open())
                    using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8))
                    {
                        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><office:document-meta xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:meta=\"urn:oasis:names:tc:opendocument:xmlns:meta:1.0\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" office:version=\"1.3\"><office:meta></office:meta></office:document-meta>");
                    }
                }
            }
        }

        private static void ProcessImage(string filePath)
        {
            var optimizer = new ImageOptimizer();
            try
            {
                // Lossless recompression is tried first, and any error it throws is ignored so
                // that the stripping below still runs.
                optimizer.LosslessCompress(filePath);
            }
            catch { }

            // Loading as a collection reads every frame, so each frame of an animated GIF or
            // multi-page TIFF is stripped before all frames are written back to the same path.
            using (var images = new MagickImageCollection(filePath))
            {
                foreach (var image in images)
                    image.Strip();
                images.Write(filePath);
            }
        }
    }
}
