using System.Globalization;
using System.Text;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Turns a resolved <see cref="ReportDocument"/> into CSV or PDF bytes, giving
/// the schedule runner a single rendering path for both email and SFTP export.
/// </summary>
public sealed class ReportRenderer : IReportRenderer
{
    // A4 landscape page minus 1.5 cm margins on each side:
    // 29.7 - 1.5 - 1.5 = 26.7 cm usable width.
    private const double UsableWidthCm = 26.7;

    // Embedded DejaVu Sans covers the diacritics report text carries;
    // PdfSharp's font names are served from these bytes through a single static resolver.
    static ReportRenderer()
    {
        // PdfSharpCore's getter never returns null (its first read installs a system-font
        // resolver), so the resolver is set outright. The setting is process-wide, so this runs
        // once per type load.
        GlobalFontSettings.FontResolver = new EmbeddedFontResolver();
    }
    public string FileExtension(string format) =>
        string.Equals(format, "Pdf", StringComparison.OrdinalIgnoreCase) ? "pdf" : "csv";

    public string ContentType(string format) =>
        string.Equals(format, "Pdf", StringComparison.OrdinalIgnoreCase)
            ? "application/pdf"
            : "text/csv";

    /// <summary>
    /// Rows go out as they are, with no padding, so a row shorter than the header yields fewer CSV
    /// fields. Lines end in CRLF.
    /// </summary>
    public byte[] RenderCsv(ReportDocument doc)
    {
        var sb = new StringBuilder();
        sb.Append(Escape(doc.Title)).Append("\r\n");
        sb.Append(Escape(doc.ScopeLabel)).Append(',').Append(Escape(doc.Scope)).Append("\r\n");
        sb.Append(Escape(doc.GeneratedLabel + " (UTC)")).Append(',')
          .Append(doc.GeneratedAtUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append("\r\n");

        foreach (var section in doc.Sections)
        {
            sb.Append("\r\n").Append(Escape(section.Title)).Append("\r\n");
            if (!section.HasRows)
            {
                // An empty section still gets its title plus one note line, so every section stays
                // visible in the file.
                sb.Append(Escape(section.EmptyNote ?? doc.NoDataNote)).Append("\r\n");
                continue;
            }

            sb.Append(string.Join(",", section.Columns.Select(Escape))).Append("\r\n");
            foreach (var row in section.Rows)
                sb.Append(string.Join(",", row.Select(Escape))).Append("\r\n");
        }

        // UTF-8 BOM keeps Polish diacritics readable when Excel opens the CSV.
        var bom = new byte[] { 0xEF, 0xBB, 0xBF };
        var content = Encoding.UTF8.GetBytes(sb.ToString());
        var result = new byte[bom.Length + content.Length];
        Buffer.BlockCopy(bom, 0, result, 0, bom.Length);
        Buffer.BlockCopy(content, 0, result, bom.Length, content.Length);
        return result;
    }

    /// <summary>
    /// Null becomes an empty field. Only fields containing a comma, quote, CR or LF are quoted,
    /// with inner quotes doubled: a"b,c becomes "a""b,c".
    /// </summary>
    private static string Escape(string? field)
    {
        field ??= string.Empty;
        if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            return field;
        return "\"" + field.Replace("\"", "\"\"") + "\"";
    }

    public byte[] RenderPdf(ReportDocument doc)
    {
        var document = new Document();
        // The family name set here is mapped to the embedded DejaVu faces by EmbeddedFontResolver,
        // which ignores the requested family.
        var normal = document.Styles["Normal"];
        normal.Font.Name = "DejaVu Sans";
        normal.Font.Size = 9;

        var section = document.AddSection();
        section.PageSetup.PageFormat = MigraDocCore.DocumentObjectModel.PageFormat.A4;
        section.PageSetup.Orientation = MigraDocCore.DocumentObjectModel.Orientation.Landscape;
        section.PageSetup.TopMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.5);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.5);

        var title = section.AddParagraph(doc.Title);
        title.Format.Font.Size = 15;
        title.Format.Font.Bold = true;

        var header = section.AddParagraph(
            $"{doc.ScopeLabel}: {doc.Scope}   ·   {doc.GeneratedLabel} " +
            doc.GeneratedAtUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC");
        header.Format.Font.Size = 8;
        header.Format.Font.Color = Colors.Gray;
        header.Format.SpaceAfter = Unit.FromMillimeter(4);

        var headingColor = new Color(52, 58, 64);

        foreach (var reportSection in doc.Sections)
        {
            var heading = section.AddParagraph(reportSection.Title);
            heading.Format.Font.Size = 11;
            heading.Format.Font.Bold = true;
            heading.Format.SpaceBefore = Unit.FromMillimeter(4);
            heading.Format.SpaceAfter = Unit.FromMillimeter(2);

            if (!reportSection.HasRows)
            {
                var note = section.AddParagraph(reportSection.EmptyNote ?? doc.NoDataNote);
                note.Format.Font.Italic = true;
                note.Format.Font.Color = Colors.Gray;
                continue;
            }

            var table = section.AddTable();
            table.Borders.Width = 0.4;
            table.Borders.Color = Colors.LightGray;

            // Every column gets an equal share of the usable width. For example, six columns give
            // 26.7 / 6 = 4.45 cm each.
            var columnCount = Math.Max(1, reportSection.Columns.Count);
            var columnWidth = Unit.FromCentimeter(UsableWidthCm / columnCount);
            for (int i = 0; i < columnCount; i++)
            {
                table.AddColumn(columnWidth);
            }

            var headerRow = table.AddRow();
            headerRow.Shading.Color = headingColor;
            headerRow.Format.Font.Color = Colors.White;
            headerRow.Format.Font.Bold = true;
            headerRow.Format.Font.Size = 8;
            for (int i = 0; i < columnCount; i++)
                headerRow.Cells[i].AddParagraph(reportSection.Columns[i] ?? string.Empty);

            foreach (var row in reportSection.Rows)
            {
                var dataRow = table.AddRow();
                dataRow.Format.Font.Size = 8;
                // Short rows are padded with empty cells. Values beyond the header's column count
                // are dropped.
                for (int i = 0; i < columnCount; i++)
                {
                    var value = i < row.Count ? (row[i] ?? string.Empty) : string.Empty;
                    dataRow.Cells[i].AddParagraph(value);
                }
            }
        }

        // unicode: true, or MigraDocCore writes WinAnsi text, which has no Polish diacritics.
        var renderer = new PdfDocumentRenderer(unicode: true) { Document = document };
        renderer.RenderDocument();

        using var stream = new MemoryStream();
        // false leaves the MemoryStream open so its bytes can be read back afterwards.
        renderer.PdfDocument.Save(stream, false);
        return stream.ToArray();
    }
}

/// <summary>
/// PdfSharp font resolver backed by the DejaVu Sans TTFs embedded in the
/// assembly - report body text must carry Polish diacritics, and Arial (the
/// default MigraDoc metadata name) isn't even bundled with PdfSharp.
/// </summary>
internal sealed class EmbeddedFontResolver : IFontResolver
{
    private static readonly byte[] Regular = Load("DejaVuSans.ttf");
    private static readonly byte[] Bold = Load("DejaVuSans-Bold.ttf");

    public string DefaultFontName => "DejaVu Sans";

    /// <summary>
    /// Italic has no embedded face, so it is always requested as simulated. Bold switches to the
    /// real bold face.
    /// </summary>
    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        => new(isBold ? "DejaVuSans-Bold" : "DejaVuSans", false, isItalic);

    /// <summary>
    /// Any face name containing "Bold" gets the bold bytes, and every other name falls back to the
    /// regular face.
    /// </summary>
    public byte[] GetFont(string faceName)
        => faceName.Contains("Bold", StringComparison.OrdinalIgnoreCase) ? Bold : Regular;

    /// <summary>
    /// First throws if no embedded resource name ends with fileName. Because this runs in static
    /// field initialisers, the first use of the resolver then fails with a
    /// TypeInitializationException.
    /// </summary>
    private static byte[] Load(string fileName)
    {
        var assembly = typeof(EmbeddedFontResolver).Assembly;
        var resource = assembly.GetManifestResourceNames()
            .First(n => n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
