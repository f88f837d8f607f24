/*
 * Writes a bar schedule as a one-sheet spreadsheet package by building the zip parts by hand.
 * Write gets the laid-out grid from ScheduleGrid.Build and writes the fixed parts: content types,
 * relationships, the workbook with its print area and repeated title row, and the styles. It then
 * streams the worksheet in three stages. Sheet writes everything before the cell data, Write adds
 * sheetData and any merges, and End adds the page settings and disposes the writer. The style
 * numbers that Write picks for each cell are positions in the cellXfs list that Styles builds, so
 * the two must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using ObtaVio.Core;
using ObtaVio.Scheduling;

namespace ObtaVio.Export
{
    /// <summary>
    /// Small native OOXML writer. The document has one sheet with inline strings and numbers,
    /// so no dependency on Excel automation or another package is needed to emit an .xlsx.
    /// </summary>
    public static class FormattedSchedule
    {
        private const string Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Turns a zero-based column index into one letter by character offset, for example 0 gives
        /// "A" and 7 gives "H". This covers indexes 0 to 25.
        /// </summary>
        private static string Col(int c) { return ((char)('A' + c)).ToString(); }
        private static void Part(ZipArchive z, string path, string text)
        {
            // The using block disposes the writer, which closes the entry stream before the next
            // entry is created. The text is written as UTF-8 without a byte-order mark.
            using (var w = new StreamWriter(z.CreateEntry(path).Open(), new UTF8Encoding(false))) w.Write(text);
        }
        /// <summary>
        /// Values of type double or int are written as numeric v elements in invariant culture, so
        /// 2.5 stays "2.5" under any locale. Every other value becomes an inline string, and a null
        /// value gives empty text.
        /// </summary>
        private static void Cell(XmlWriter x, int row, int col, object value, int style)
        {
            x.WriteStartElement("c", Ns);
            // Builds the cell reference from the column letter and the one-based row, for example
            // row 3 and column 1 give "B3".
            x.WriteAttributeString("r", Col(col) + row.ToString());
            x.WriteAttributeString("s", style.ToString());
            if (value is double || value is int) x.WriteElementString("v", Ns, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            else
            {
                x.WriteAttributeString("t", "inlineStr");
                x.WriteStartElement("is", Ns);
                x.WriteStartElement("t", Ns);
                // xml:space="preserve" keeps leading and trailing spaces in the text.
                x.WriteAttributeString("xml", "space", "http://www.w3.org/XML/1998/namespace", "preserve");
                x.WriteString(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "");
                x.WriteEndElement(); x.WriteEndElement();
            }
            x.WriteEndElement();
        }
        /// <summary>
        /// Opens the worksheet entry and writes the parts that come before the cell data: the
        /// fit-to-page flag, a view with gridlines hidden and row 1 frozen (scrolling starts at
        /// A2), and one custom width per column. The writer is returned with worksheet still open,
        /// so the caller must write sheetData and then call End. CloseOutput makes disposing the
        /// writer also close the zip entry.
        /// </summary>
        private static XmlWriter Sheet(ZipArchive z, int id, double[] widths)
        {
            var x = XmlWriter.Create(z.CreateEntry("xl/worksheets/sheet" + id + ".xml").Open(), new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = true });
            x.WriteStartElement("worksheet", Ns);
            x.WriteStartElement("sheetPr", Ns); x.WriteStartElement("pageSetUpPr", Ns); x.WriteAttributeString("fitToPage", "1"); x.WriteEndElement(); x.WriteEndElement();
            x.WriteStartElement("sheetViews", Ns); x.WriteStartElement("sheetView", Ns); x.WriteAttributeString("workbookViewId", "0"); x.WriteAttributeString("showGridLines", "0");
            x.WriteStartElement("pane", Ns); x.WriteAttributeString("ySplit", "1"); x.WriteAttributeString("topLeftCell", "A2"); x.WriteAttributeString("state", "frozen"); x.WriteAttributeString("activePane", "bottomLeft"); x.WriteEndElement();
            x.WriteEndElement(); x.WriteEndElement();
            x.WriteStartElement("cols", Ns);
            for (int i = 0; i < widths.Length; i++)
            {
                // Column numbers in the cols element are one-based, so index i maps to column i +
                // 1.
                x.WriteStartElement("col", Ns); x.WriteAttributeString("min", (i + 1).ToString()); x.WriteAttributeString("max", (i + 1).ToString()); x.WriteAttributeString("width", widths[i].ToString(System.Globalization.CultureInfo.InvariantCulture)); x.WriteAttributeString("customWidth", "1"); x.WriteEndElement();
            }
            x.WriteEndElement();
            return x;
        }
        /// <summary>
        /// Writes the last worksheet children in the order the schema requires: margins, then page
        /// setup, then footer, then ignored errors. Printing is landscape. fitToWidth 1 with
        /// fitToHeight 0 makes the sheet one page wide and as many pages tall as needed. The footer
        /// shows the page number and page count, right-aligned.
        /// </summary>
        private static void End(XmlWriter x)
        {
            x.WriteStartElement("pageMargins", Ns);
            foreach (string m in new[] { "left", "right", "top", "bottom" }) x.WriteAttributeString(m, "0.25");
            x.WriteAttributeString("header", "0.1"); x.WriteAttributeString("footer", "0.15"); x.WriteEndElement();
            x.WriteStartElement("pageSetup", Ns); x.WriteAttributeString("paperSize", "8"); x.WriteAttributeString("orientation", "landscape"); x.WriteAttributeString("fitToWidth", "1"); x.WriteAttributeString("fitToHeight", "0"); x.WriteEndElement();
            x.WriteStartElement("headerFooter", Ns); x.WriteElementString("oddFooter", Ns, "&RPage &P of &N"); x.WriteEndElement();
            x.WriteStartElement("ignoredErrors", Ns);
            x.WriteStartElement("ignoredError", Ns);
            // Turns off the number-stored-as-text warning for columns A to P on every row.
            x.WriteAttributeString("sqref", "A1:P1048576");
            x.WriteAttributeString("numberStoredAsText", "1");
            x.WriteEndElement();
            x.WriteEndElement();
            // Closes worksheet. Dispose then flushes the writer and closes the entry.
            x.WriteEndElement();
            x.Dispose();
        }
        public static void Write(string path, IList<ScheduleRow> rows, ScheduleDocument document)
        {
            // A null document is allowed here: document?.Title then passes null to
            // ScheduleGrid.Build.
            var schedule = ScheduleGrid.Build(rows, document?.Title);
            // The last column letter is shared by the print area and the merge ranges, for example
            // "H" for an eight-column grid.
            string end = Col(schedule.Columns - 1);
            using (var stream = File.Create(path))
            using (var z = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // Enumerable.Range(1, 1) yields only 1, so only the sheet1 override is listed.
                Part(z, "[Content_Types].xml", "<Types xmlns='http://schemas.openxmlformats.org/package/2006/content-types'><Default Extension='rels' ContentType='application/vnd.openxmlformats-package.relationships+xml'/><Default Extension='xml' ContentType='application/xml'/><Override PartName='/xl/workbook.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml'/><Override PartName='/xl/styles.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml'/>" + string.Join("", Enumerable.Range(1, 1).Select(i => "<Override PartName='/xl/worksheets/sheet" + i + ".xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml'/>")) + "</Types>");
                Part(z, "_rels/.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='rId1' Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument' Target='xl/workbook.xml'/></Relationships>");
                // The print area runs from A1 to the last column and row, for example $A$1:$H$40
                // for 8 columns and 40 rows. The print titles repeat row 1 on every page.
                Part(z, "xl/workbook.xml", "<workbook xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'><sheets><sheet name='Bar Schedule' sheetId='1' r:id='rId1'/></sheets><definedNames><definedName name='_xlnm.Print_Area' localSheetId='0'>'Bar Schedule'!$A$1:$" + end + "$" + schedule.Rows.Count + "</definedName><definedName name='_xlnm.Print_Titles' localSheetId='0'>'Bar Schedule'!$1:$1</definedName></definedNames></workbook>");
                // rId1 is the id that the sheet element in workbook.xml points to, so the two must
                // stay equal.
                Part(z, "xl/_rels/workbook.xml.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='rId1' Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet' Target='worksheets/sheet1.xml'/><Relationship Id='rId3' Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles' Target='styles.xml'/></Relationships>");
                Part(z, "xl/styles.xml", Styles());
                // The default width is 9.4. Column A is 18, columns B, C, D and F are 8, columns E
                // and H are 10.3, and column G is 9. Index 7 is assigned, so the grid must have at
                // least eight columns.
                double[] widths = Enumerable.Repeat(9.4, schedule.Columns).ToArray(); widths[0] = 18; foreach (int i in new[] { 1, 2, 3, 5 }) widths[i] = 8; widths[4] = widths[7] = 10.3; widths[6] = 9;
                var x = Sheet(z, 1, widths);
                x.WriteStartElement("sheetData", Ns);
                for (int i = 0; i < schedule.Rows.Count; i++)
                {
                    var row = schedule.Rows[i];
                    // Row 1 is 36 points tall and every other row 20.25. customHeight keeps these
                    // heights fixed.
                    x.WriteStartElement("row", Ns); x.WriteAttributeString("r", (i + 1).ToString()); x.WriteAttributeString("ht", i == 0 ? "36" : "20.25"); x.WriteAttributeString("customHeight", "1");
                    for (int c = 0; c < schedule.Columns; c++)
                    {
                        var cell = row.Cells[c];
                        // Heading cells get style 1, footer cells 3, mass cells 2 and all others
                        // 0. A Small row then forces 4. A Review row overrides both, giving 6 for
                        // mass cells and 5 for the rest. For example, a mass cell in a row that is
                        // both Small and Review ends up with style 6.
                        int style = cell.Ink == ScheduleInk.Heading ? 1 : cell.Ink == ScheduleInk.Footer ? 3 : cell.Mass ? 2 : 0;
                        if (row.Small) style = 4;
                        if (row.Review) style = cell.Mass ? 6 : 5;
                        Cell(x, i + 1, c, cell.Value, style);
                    }
                    x.WriteEndElement();
                }
                x.WriteEndElement();
                // The schema needs at least one mergeCell, so mergeCells is written only when a row
                // merges.
                if (schedule.Rows.Any(r => r.Merge)) x.WriteStartElement("mergeCells", Ns);
                // Each merged row spans from column A to the last column on its own one-based row
                // number, for example "A1:H1".
                foreach (var item in schedule.Rows.Select((r, i) => new { Row = r, Index = i + 1 }).Where(v => v.Row.Merge))
                {
                    x.WriteStartElement("mergeCell", Ns); x.WriteAttributeString("ref", "A" + item.Index + ":" + end + item.Index); x.WriteEndElement();
                }
                // End is called only after mergeCells is closed, because the schema places page
                // settings after the merges.
                if (schedule.Rows.Any(r => r.Merge)) x.WriteEndElement(); End(x);
            }
        }
        /// <summary>
        /// Fonts 0 to 3 are identical 10.5-point black Arial, and font 4 is 8-point. Fills 2 to 4
        /// are solid white. Every cellXfs entry uses the thin border and wraps text centred
        /// vertically. Entry 2 and entry 6 add number format 2, entry 3 is left-aligned, entry 4
        /// uses the small font, and entries 5 and 6 use fill 3.
        /// </summary>
        private static string Styles()
        {
            // Colours are given as six hex digits, and the "FF" prefix makes them fully opaque
            // ARGB values.
            Func<string, string> f = c => "<font><sz val='10.5'/><color rgb='FF" + c + "'/><name val='Arial'/></font>",
                fill = c => "<fill><patternFill patternType='solid'><fgColor rgb='FF" + c + "'/><bgColor indexed='64'/></patternFill></fill>";
            Func<int, int, int, int, bool, string> xf = (font, fl, n, border, left) => "<xf numFmtId='" + n + "' fontId='" + font + "' fillId='" + fl + "' borderId='" + border + "' xfId='0' applyFont='1' applyFill='1' applyBorder='1' applyNumberFormat='1' applyAlignment='1'><alignment horizontal='" + (left ? "left" : "center") + "' vertical='center' wrapText='1'/></xf>";
            return "<styleSheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><fonts count='5'>" + f("000000") + f("000000") + f("000000") + f("000000") + "<font><sz val='8'/><color rgb='FF000000'/><name val='Arial'/></font></fonts><fills count='5'><fill><patternFill patternType='none'/></fill><fill><patternFill patternType='gray125'/></fill>" + fill("FFFFFF") + fill("FFFFFF") + fill("FFFFFF") + "</fills><borders count='2'><border><left/><right/><top/><bottom/><diagonal/></border><border><left style='thin'><color rgb='FF000000'/></left><right style='thin'><color rgb='FF000000'/></right><top style='thin'><color rgb='FF000000'/></top><bottom style='thin'><color rgb='FF000000'/></bottom><diagonal/></border></borders><cellStyleXfs count='1'><xf numFmtId='0' fontId='0' fillId='2' borderId='1'/></cellStyleXfs><cellXfs count='9'>" + xf(0, 2, 0, 1, false) + xf(1, 2, 0, 1, false) + xf(0, 2, 2, 1, false) + xf(2, 2, 0, 1, true) + xf(4, 2, 0, 1, false) + xf(0, 3, 0, 1, false) + xf(0, 3, 2, 1, false) + xf(3, 4, 0, 1, false) + xf(3, 4, 0, 1, true) + "</cellXfs><cellStyles count='1'><cellStyle name='Normal' xfId='0' builtinId='0'/></cellStyles></styleSheet>";
        }
    }
}
