// Part of the report viewer stand-in (see LocalReport.cs): writes rendered text pages as a PDF of
// plain text, and as EMF pages whose text is drawn as glyph outlines, the only text that libgdiplus
// draws from a metafile.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Reporting.WinForms
{
    internal static class PdfWriter
    {
        internal static byte[] Write(List<List<string>> pages, double width, double height, double left, double top, double fontPoints, double linePoints)
        {
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                string.Format("<< /Type /Pages /Count {0} /Kids [{1}] >>", pages.Count, string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R"))),
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            foreach (var page in pages)
            {
                var text = new StringBuilder();
                text.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 {0} Tf {1} TL {2} {3} Td\n", fontPoints, linePoints, left * 72, (height - top) * 72 - fontPoints);
                foreach (var line in page)
                    text.Append('(').Append(Escape(line)).Append(") Tj T*\n");
                text.Append("ET");
                objects.Add(string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>", width * 72, height * 72, objects.Count + 2));
                objects.Add(string.Format("<< /Length {0} >>\nstream\n{1}\nendstream", text.Length, text));
            }

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int xref = pdf.Length;
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Count + 1);
            foreach (var offset in offsets)
                pdf.AppendFormat("{0:D10} 00000 n \n", offset);
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Count + 1, xref);
            // One byte a character: Latin-1 matches WinAnsi for the report's text, e.g. the pound sign.
            return pdf.ToString().Select(c => c < 256 ? (byte)c : (byte)'?').ToArray();
        }

        private static string Escape(string line)
        {
            return line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }

    internal static class EmfWriter
    {
        private const int Dpi = 600;

        internal static byte[] Write(List<string> lines, double width, double height, double left, double top, double fontPoints, double linePoints)
        {
            int w = (int)(width * Dpi), h = (int)(height * Dpi);
            var polygons = new List<PointF[]>();
            using (var path = new GraphicsPath(FillMode.Alternate))
            {
                for (int i = 0; i < lines.Count; i++)
                    path.AddString(lines[i], FontFamily.GenericSansSerif, (int)FontStyle.Regular, (float)(fontPoints * Dpi / 72),
                        new PointF((float)(left * Dpi), (float)(top * Dpi + i * linePoints * Dpi / 72)), StringFormat.GenericTypographic);
                path.Flatten();
                if (path.PointCount > 0)
                {
                    PointF[] points = path.PathPoints;
                    byte[] types = path.PathTypes;
                    for (int start = 0, end; start < points.Length; start = end)
                    {
                        for (end = start + 1; end < points.Length && (types[end] & 7) != 0 && (types[end - 1] & 0x80) == 0; end++) { }
                        polygons.Add(points.Skip(start).Take(end - start).ToArray());
                    }
                }
            }

            var records = new MemoryStream();
            var emf = new BinaryWriter(records);
            int count = 0;
            Action<int, int[]> record = (type, values) =>
            {
                emf.Write(type);
                emf.Write(8 + 4 * values.Length);
                foreach (var v in values) emf.Write(v);
                count++;
            };
            // libgdiplus fills each polygon of a POLYPOLYGON16 on its own, so the glyphs' holes (the
            // contours turning against the largest one) are filled white over the black outlines.
            double outer = polygons.Select(Area).OrderByDescending(Math.Abs).FirstOrDefault();
            Action<List<PointF[]>> fill = figures =>
            {
                record(37, new[] { 1 });                   // EMR_SELECTOBJECT: the brush
                if (figures.Count == 0)
                    return;
                // EMR_POLYPOLYGON16: bounds, counts, then 16-bit points
                record(91, new[] { 0, 0, w, h, figures.Count, figures.Sum(f => f.Length) }
                    .Concat(figures.Select(f => f.Length))
                    .Concat(figures.SelectMany(f => f).Select(p => (ushort)Math.Round(p.X) | (int)Math.Round(p.Y) << 16)).ToArray());
            };

            record(1, new int[20]);                        // EMR_HEADER, filled in below
            record(19, new[] { 1 });                       // EMR_SETPOLYFILLMODE: ALTERNATE
            record(39, new[] { 1, 0, 0, 0 });              // EMR_CREATEBRUSHINDIRECT: solid black as object 1
            record(37, new[] { unchecked((int)0x80000008) }); // EMR_SELECTOBJECT: the stock NULL_PEN, no outline
            fill(polygons.Where(p => Math.Sign(Area(p)) == Math.Sign(outer)).ToList());
            record(40, new[] { 1 });                       // EMR_DELETEOBJECT
            record(39, new[] { 1, 0, 0xFFFFFF, 0 });       // EMR_CREATEBRUSHINDIRECT: solid white as object 1
            fill(polygons.Where(p => Math.Sign(Area(p)) != Math.Sign(outer)).ToList());
            record(14, new[] { 0, 16, 20 });               // EMR_EOF

            // EMR_HEADER: bounds and frame (0.01 mm), signature, version, size, records, handles,
            // reference device size in pixels and millimetres.
            int mmW = (int)(width * 25.4), mmH = (int)(height * 25.4);
            records.Position = 8;
            foreach (var v in new[] { 0, 0, w - 1, h - 1, 0, 0, mmW * 100, mmH * 100, 0x464D4520, 0x10000, (int)records.Length, count, 2, 0, 0, 0, w, h, mmW, mmH })
                emf.Write(v);
            return records.ToArray();
        }

        private static double Area(PointF[] polygon)
        {
            return polygon.Select((p, i) => (double)p.X * polygon[(i + 1) % polygon.Length].Y - (double)polygon[(i + 1) % polygon.Length].X * p.Y).Sum();
        }
    }
}
