/*
 * Turns schedule rows into exportable tables. Data lazily yields a header row tagged with the
 * document status, or a draft marker when no document is given, then one row of cells per schedule
 * row and a totals row. Csv quotes every field, appends the document metadata when a document is
 * present, and writes UTF-8 with a byte order mark. Xlsx passes the same inputs to the formatted
 * writer.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using ObtaVio.Scheduling;

namespace ObtaVio.Export
{
    public static class ScheduleExport
    {
        static IEnumerable<string[]> Data(IList<ScheduleRow> rows,
            ScheduleDocument document = null)
        {
            // The header array is cloned so that appending the status does not alter the shared
            // headers.
            var header = (string[])ScheduleService.Headers.Clone();
            header[0] += " [" + (document?.Status ?? "DRAFT - NOT FOR FABRICATION") + "]";
            yield return header;
            foreach (var row in rows) yield return row.Cells();
            // The totals row places the summed length at index 7 and the summed mass at index 9,
            // and leaves the other cells empty.
            yield return new[] { "TOTAL", "", "", "", "", "", "",
                ScheduleRow.Number(rows.Sum(r => r.TotalLength)), "",
                ScheduleRow.Number(rows.Sum(r => r.TotalMass)), "" };
        }

        // RFC 4180 fields that contain commas, quotes, or line breaks must be
        // quoted; the BOM in the exporter preserves non-ASCII user data.
        static string Quote(string value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";

        public static void Csv(string path, IList<ScheduleRow> rows,
            ScheduleDocument document = null)
        {
            var data = Data(rows, document);
            if (document != null)
                data = data.Concat(new[] { new[] { "DOCUMENT INFORMATION" } })
                    .Concat(document.Metadata());
            // Every field is quoted, not only those that need it, and the lazy Data sequence is
            // enumerated only here.
            File.WriteAllLines(path, data.Select(r => string.Join(",", r.Select(Quote))), new UTF8Encoding(true));
        }

        static void Part(ZipArchive zip, string name, string text)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write(text);
        }

        // Formatted .xlsx through the shared package writer.
        public static void Xlsx(string path, IList<ScheduleRow> rows, ScheduleDocument document = null)
        {
            FormattedSchedule.Write(path, rows, document);
        }
    }
}
