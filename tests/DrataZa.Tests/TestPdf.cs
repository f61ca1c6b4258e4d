/*
 * Builds minimal PDF files for the tests from plain text.
 */
using System.Text;

namespace DrataZa.Tests;

internal static class TestPdf
{
    // Writes a PDF of blank US Letter pages (612 x 792 points), with a correct cross-reference table.
    public static string Write(string folder, int pages)
    {
        // Object 1 is the catalog and object 2 is the page tree, so pages start at object 3. For
        // two pages, Kids is [3 0 R 4 0 R].
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(3, pages).Select(n => $"{n} 0 R"))}] /Count {pages} >>"
        };
        objects.AddRange(Enumerable.Repeat("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>", pages));

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        foreach (var (body, number) in objects.Select((body, index) => (body, index + 1)))
        {
            // The text is all ASCII, so the builder's current length equals the byte offset that
            // the cross-reference table needs.
            offsets.Add(pdf.Length);
            pdf.Append($"{number} 0 obj\n{body}\nendobj\n");
        }

        var xref = pdf.Length;
        // Each entry is exactly 20 bytes, starting with the free entry for object 0. The count
        // includes that entry, so two pages give "0 5".
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        // The file name is fixed, so writing twice to the same folder replaces the earlier file.
        var path = Path.Combine(folder, "documento.pdf");
        File.WriteAllText(path, pdf.ToString());
        return path;
    }
}
