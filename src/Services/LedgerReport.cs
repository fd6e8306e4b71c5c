/*
 * Builds a one-section A4 MigraDoc document for a ledger account statement and renders it to a PDF
 * file at outputPath. Generate first sums the voucher debits and credits and works out the closing
 * balance's magnitude. It then adds a centred header that repeats on each page, a
 * six-column table and a page-number footer, and finally renders and saves the file. The table
 * holds a heading row, an opening balance row, one row per voucher, a transaction total, the
 * closing balance and a grand total. The three classes after it only hold data, with their list
 * properties starting as empty lists.
 */
using Welnovel.Models;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Fonts;
using PdfSharp.Snippets.Font;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welnovel.Services
{
    public static class LedgerReport
    {
        /// <summary>
        /// voucherLines must not be null, because Enumerable.Sum throws ArgumentNullException on
        /// null. An empty list gives 0.00 totals and a table with only the fixed rows. Rendering
        /// and file errors are not caught and reach the caller.
        /// </summary>
        public static void Generate(
            string companyName,
            string address1,
            string address2,
            string ledgerName,
            DateTime fromDate,
            DateTime toDate,
            decimal openingBalance,           // can be negative if credit (unusual)
            List<LedgerLine> voucherLines,
            decimal closingBalance,           // can be negative if credit
            string outputPath)
        {
            // --- PREPARE ---
            decimal totalDebit = voucherLines.Sum(l => l.Debit);
            decimal totalCredit = voucherLines.Sum(l => l.Credit);

            // Only the magnitude is printed in the closing row, so -250 appears as 250.00.
            decimal closingAmount = Math.Abs(closingBalance);
            // Only the magnitude is printed in the opening row, so -1,500 appears as 1,500.00.
            decimal absOpening = Math.Abs(openingBalance);

            // --- REPORT ---
            var doc = new Document();
            var section = doc.AddSection();
            section.PageSetup.PageFormat = PageFormat.A4;
            // The 4cm top margin reserves the band that the header paragraph prints into, starting
            // 0.5cm below the page edge.
            section.PageSetup.TopMargin = "4cm";
            section.PageSetup.BottomMargin = "1.5cm";
            section.PageSetup.LeftMargin = "1.5cm";
            section.PageSetup.RightMargin = "1.5cm";
            section.PageSetup.HeaderDistance = "0.5cm";

            // HEADER
            var header = section.Headers.Primary.AddParagraph();
            header.Format.Alignment = ParagraphAlignment.Center;
            header.AddFormattedText(companyName, TextFormat.Bold);
            header.AddLineBreak();
            header.AddText(address1);
            header.AddLineBreak();
            header.AddText(address2);
            header.AddLineBreak();
            header.AddFormattedText("Ledger Account", TextFormat.Bold);
            header.AddLineBreak();
            header.AddText(ledgerName);
            header.AddLineBreak();
            // d-MMM-yy gives the day without a leading zero, the month's abbreviated name in the
            // current culture and a two-digit year.
            header.AddText($"{fromDate:d-MMM-yy} to {toDate:d-MMM-yy}");

            // MAIN TABLE
            var table = section.AddTable();
            table.Borders.Width = 0;
            table.AddColumn("2.0cm"); // Date
            table.AddColumn("5.0cm"); // Particulars
            table.AddColumn("1.8cm"); // Vch No
            table.AddColumn("2.2cm"); // VchType
            table.AddColumn("2.6cm"); // Debit
            table.AddColumn("2.6cm"); // Credit

            // Header row
            Row row = table.AddRow();
            row.Borders.Top.Width = 0.5;
            row.Borders.Bottom.Width = 0.5;
            row.Cells[0].AddParagraph("Date").Format.Font.Bold = true;
            row.Cells[1].AddParagraph("Particulars").Format.Font.Bold = true;
            row.Cells[2].AddParagraph("Vch No").Format.Font.Bold = true;
            row.Cells[2].Format.Alignment = ParagraphAlignment.Center;
            row.Cells[3].AddParagraph("Vch Type").Format.Font.Bold = true;
            row.Cells[4].AddParagraph("Debit").Format.Font.Bold = true;
            row.Cells[4].Format.Alignment = ParagraphAlignment.Right;
            row.Cells[5].AddParagraph("Credit").Format.Font.Bold = true;
            row.Cells[5].Format.Alignment = ParagraphAlignment.Right;

            // (1) To Opening Balance
            var openRow = table.AddRow();
            openRow.Cells[0].AddParagraph(fromDate.ToString("d-MMM-yy"));
            openRow.Cells[1].AddParagraph("To Opening Balance");
            openRow.Cells[4].AddParagraph(absOpening.ToString("N2"));
            openRow.Cells[4].Format.Alignment = ParagraphAlignment.Right;
            openRow.Cells[5].AddParagraph("");

            // Voucher lines
            foreach (var line in voucherLines)
            {
                // The Debit > 0 test picks both the To/By prefix and the column. A line with zero
                // debit is treated as credit, so a line with both amounts at zero prints "By ..."
                // with 0.00 under Credit.
                bool isDebit = line.Debit > 0;
                Row r = table.AddRow();
                // A missing date, voucher number or type leaves an empty cell instead of failing.
                r.Cells[0].AddParagraph(line.Date?.ToString("d-MMM-yy") ?? "");
                r.Cells[1].AddParagraph((isDebit ? "To " : "By ") + line.Particulars);
                r.Cells[2].AddParagraph(line.VoucherNumber ?? "");
                r.Cells[2].Format.Alignment = ParagraphAlignment.Center;
                r.Cells[3].AddParagraph(line.VchType ?? "");
                r.Cells[4].AddParagraph(isDebit ? line.Debit.ToString("N2") : "");
                r.Cells[4].Format.Alignment = ParagraphAlignment.Right;
                r.Cells[5].AddParagraph(!isDebit ? line.Credit.ToString("N2") : "");
                r.Cells[5].Format.Alignment = ParagraphAlignment.Right;
            }

            // Total Row
            Row tRow = table.AddRow();
            tRow.Borders.Top.Width = 0.5;
            tRow.Cells[1].AddParagraph("Transactions").Format.Font.Bold = true;
            tRow.Cells[4].AddParagraph(totalDebit.ToString("N2"));
            tRow.Cells[4].Format.Alignment = ParagraphAlignment.Right;
            tRow.Cells[5].AddParagraph(totalCredit.ToString("N2"));
            tRow.Cells[5].Format.Alignment = ParagraphAlignment.Right;

            // Closing Balance
            Row cRow = table.AddRow();
            // The closing magnitude is printed under Credit whatever its sign.
            cRow.Cells[1].AddParagraph("By Closing Balance");
            cRow.Cells[4].AddParagraph(""); // always blank
            cRow.Cells[5].AddParagraph(closingAmount.ToString("N2"));
            cRow.Cells[5].Format.Alignment = ParagraphAlignment.Right;

            // Grand Total: each column adds the balance printed in it.
            decimal grandDebit = totalDebit + absOpening;
            decimal grandCredit = totalCredit + closingAmount;

            Row grTotal = table.AddRow();
            grTotal.Borders.Top.Width = 0.5;
            grTotal.Borders.Bottom.Width = 0.5;
            grTotal.Cells[1].AddParagraph("Grand Total").Format.Font.Bold = true;
            grTotal.Cells[4].AddParagraph(grandDebit.ToString("N2"));
            grTotal.Cells[4].Format.Alignment = ParagraphAlignment.Right;
            grTotal.Cells[5].AddParagraph(grandCredit.ToString("N2"));
            grTotal.Cells[5].Format.Alignment = ParagraphAlignment.Right;

            // Page Number Footer
            var footer = section.Footers.Primary.AddParagraph();
            footer.Format.Alignment = ParagraphAlignment.Center;
            // The page field is filled in per page at render time, so each footer shows its own
            // page number.
            footer.AddPageField();

            // RENDER
            // Off Windows PDFsharp finds no fonts by itself; its failsafe resolver supplies them.
            GlobalFontSettings.FontResolver ??= new FailsafeFontResolver();
            var renderer = new PdfDocumentRenderer { Document = doc };
            renderer.RenderDocument();
            renderer.PdfDocument.Save(outputPath);
        }
    }

    /// <summary>
    /// Holds one named amount and the side it falls on.
    /// </summary>
    public class LedgerBreakup
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public bool IsDebit { get; set; }
    }

    /// <summary>
    /// Holds one voucher as a single Amount plus an IsDebit flag, unlike LedgerLine's separate
    /// Debit and Credit values. Breakup starts as an empty list, so entries can be added without a
    /// null check.
    /// </summary>
    public class LedgerVoucherBlock
    {
        public DateTime? Date { get; set; }
        public string VchType { get; set; }
        public string VoucherNumber { get; set; }
        public string Particulars { get; set; }
        public bool IsDebit { get; set; }   // true for Debit, false for Credit
        public decimal Amount { get; set; }
        public string Narration { get; set; }
        public decimal InvoiceValue { get; set; }  // if there's a total
        public List<LedgerBreakup> Breakup { get; set; } = new List<LedgerBreakup>();
    }


    /// <summary>
    /// Header information for the PDF ledger report.
    /// </summary>
    public class LedgerHeaderInfo
    {
        public string Cin { get; set; }
        public string Pan { get; set; }
        public string Email { get; set; }

        /// <summary>
        /// Array of lines for the company's address.
        /// </summary>
        public List<string> CompanyAddress { get; set; } = new List<string>();

        /// <summary>
        /// Array of lines for the ledger's address, if different from company.
        /// </summary>
        public List<string> LedgerAddress { get; set; } = new List<string>();
    }
}
