// Stand-in for the Bexio API: writes the invoice PDF (PDF 1.4, one A4 page, Helvetica text lines, exact xref offsets).
using System.Text;

namespace BexioApi;

public static class PdfWriter
{
    public static byte[] Write(IEnumerable<string> lines)
    {
        // one byte per character (WinAnsi/Latin-1), so string offsets are byte offsets
        static string Clean(string text) => new(text.Select(c => c < ' ' || c > 'ÿ' ? '?' : c).ToArray());
        static string Escape(string text) => Clean(text).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

        var content = new StringBuilder("BT\n/F1 11 Tf\n14 TL\n50 800 Td\n");
        // Only the first 55 lines are written, all on one page, so longer invoices are cut off;
        // Bexio's own PDFs carry the full invoice over as many pages as needed.
        foreach (var line in lines.Take(55))
            content.Append('(').Append(Escape(line)).Append(") Tj T*\n");
        content.Append("ET");

        string[] objects =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"
        };

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
