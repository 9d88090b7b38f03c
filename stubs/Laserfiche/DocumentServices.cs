// Stand-in for the repository SDK's document services, written from the calls in LaserficheLogic.cs;
// it keeps a repository as a folder tree on disk. ExportPdf embeds JPEG page images as they are.
using Laserfiche.RepositoryAccess;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Laserfiche.DocumentServices
{
    public enum PdfExportOptions { ConvertAllAnnotations }

    public class DocumentImporter
    {
        public DocumentInfo Document { get; set; }

        /// <summary>Stores the file as the document's "edoc", with its extension and content type.</summary>
        public void ImportEdoc(string contentType, string fileFullPath)
        {
            if (Document == null)
                throw new InvalidOperationException("No document to import into.");
            File.Copy(fileFullPath, Document.EdocPath, true);
            Document.Data.Extension = Path.GetExtension(fileFullPath).TrimStart('.');
            Document.Data.MimeType = contentType;
            Document.Save();
        }
    }

    public class DocumentExporter
    {
        public void ExportElecDoc(DocumentInfo document, Stream stream)
        {
            using (var file = File.OpenRead(document.EdocPath))
                file.CopyTo(stream);
        }

        /// <summary>Writes a PDF 1.4 file, one page per JPEG page image, sized as the image; there are no annotations to convert.</summary>
        public void ExportPdf(DocumentInfo document, IEnumerable<PageInfo> pages, PdfExportOptions options, string filePath)
        {
            var images = pages.Select(p => p.ImagePath).ToList();
            var offsets = new List<long>();
            using (var pdf = new MemoryStream())
            {
                Action<string> write = text => pdf.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
                Action<string> obj = text =>
                {
                    offsets.Add(pdf.Position);
                    write($"{offsets.Count} 0 obj\n{text}");
                };

                write("%PDF-1.4\n");
                obj("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                obj($"<< /Type /Pages /Kids [{string.Join(" ", images.Select((_, i) => $"{3 + 3 * i} 0 R"))}] /Count {images.Count} >>\nendobj\n");
                foreach (var image in images)
                {
                    var jpeg = File.ReadAllBytes(image);
                    var (width, height, gray) = ReadJpegFrame(jpeg, image);
                    var page = offsets.Count + 1;
                    var content = $"q {width} 0 0 {height} 0 0 cm /Im0 Do Q";
                    obj($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Resources << /XObject << /Im0 {page + 2} 0 R >> >> /Contents {page + 1} 0 R >>\nendobj\n");
                    obj($"<< /Length {content.Length} >>\nstream\n{content}\nendstream\nendobj\n");
                    obj($"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /Device{(gray ? "Gray" : "RGB")} /BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n");
                    pdf.Write(jpeg, 0, jpeg.Length);
                    write("\nendstream\nendobj\n");
                }

                var xref = pdf.Position;
                write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n{string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n"))}" +
                      $"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
                File.WriteAllBytes(filePath, pdf.ToArray());
            }
        }

        /// <summary>Width, height and whether it is grayscale, from the JPEG's start-of-frame segment.</summary>
        private static (int Width, int Height, bool Gray) ReadJpegFrame(byte[] jpeg, string file)
        {
            for (var i = 2; i + 9 < jpeg.Length && jpeg[0] == 0xFF && jpeg[1] == 0xD8 && jpeg[i] == 0xFF; )
            {
                var marker = jpeg[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    if (jpeg[i + 9] != 1 && jpeg[i + 9] != 3)
                        break;
                    return ((jpeg[i + 7] << 8) | jpeg[i + 8], (jpeg[i + 5] << 8) | jpeg[i + 6], jpeg[i + 9] == 1);
                }
                i += marker == 0xFF ? 1 : 2 + ((jpeg[i + 2] << 8) | jpeg[i + 3]);
            }
            throw new InvalidDataException($"Page image '{file}' is not a grayscale or RGB JPEG file.");
        }
    }
}
