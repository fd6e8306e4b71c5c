/*
 * Renders a ledger account statement as an A4 PDF with MigraDoc. Generate takes lines already
 * split into debit or credit, such as those from LedgerVoucherParser.Parse. It lays them out in a
 * six-column table between an opening-balance row and the transaction, closing and grand-total
 * rows. Company and ledger details go in the section's primary header and a page number in its
 * footer. Totals are summed before layout, and the document is rendered and saved to outputPath in
 * one call.
 */
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welnovel.Services
{
    public static class LedgerReport
    {
        public static void Generate(
    string companyName,
    string address1,
    string address2,
    string ledgerName,
    DateTime fromDate,
    DateTime toDate,
    decimal openingBalance,
    List<LedgerLine> voucherLines,
    decimal closingBalance,
    string outputPath)
        {
            // These sums cover only the voucher lines, and an empty list gives zero for both. The
            // opening and closing balances are added later, in the grand total.
            decimal totalDebit = voucherLines.Sum(l => l.Debit);
            decimal totalCredit = voucherLines.Sum(l => l.Credit);

            // The balance rows print no sign. The opening balance always sits under Debit and the
            // closing balance always under Credit, whatever their signs.
            decimal closingAbs = Math.Abs(closingBalance);
            decimal openingAbs = Math.Abs(openingBalance);

            Document doc = new Document();
            Section section = doc.AddSection();

            section.PageSetup.PageFormat = PageFormat.A4;
            section.PageSetup.TopMargin = "4cm";
            section.PageSetup.BottomMargin = "1.5cm";
            section.PageSetup.LeftMargin = "1.5cm";
            section.PageSetup.RightMargin = "1.5cm";
            section.PageSetup.HeaderDistance = "0.5cm";

            // ---------------- HEADER ----------------
            Paragraph header = section.Headers.Primary.AddParagraph();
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
            header.AddText($"{fromDate:d-MMM-yy} to {toDate:d-MMM-yy}");

            // ---------------- TABLE ----------------
            Table table = section.AddTable();
            // With table borders off, the only rules drawn are those set on individual rows:
            // around the header row, above the transaction total and around the grand total.
            table.Borders.Width = 0;

            // The column widths add up to 16.2 cm. That fits inside the 18 cm left by A4's 21 cm
            // width minus two 1.5 cm side margins, so widening a column must keep the total under
            // 18 cm.
            table.AddColumn("2.0cm"); // Date
            table.AddColumn("5.0cm"); // Particulars
            // This is the Vch No column, centred in the header and voucher rows.
            table.AddColumn("1.8cm");
            table.AddColumn("2.2cm"); // Vch Type
            table.AddColumn("2.6cm"); // Debit
            table.AddColumn("2.6cm"); // Credit

            // Header Row
            var headerRow = table.AddRow();
            headerRow.Borders.Top.Width = 0.5;
            headerRow.Borders.Bottom.Width = 0.5;

            headerRow.Cells[0].AddParagraph("Date").Format.Font.Bold = true;
            headerRow.Cells[1].AddParagraph("Particulars").Format.Font.Bold = true;
            headerRow.Cells[2].AddParagraph("Vch No").Format.Font.Bold = true;
            headerRow.Cells[2].Format.Alignment = ParagraphAlignment.Center;

            headerRow.Cells[3].AddParagraph("Vch Type").Format.Font.Bold = true;
            headerRow.Cells[4].AddParagraph("Debit").Format.Font.Bold = true;
            headerRow.Cells[4].Format.Alignment = ParagraphAlignment.Right;

            headerRow.Cells[5].AddParagraph("Credit").Format.Font.Bold = true;
            headerRow.Cells[5].Format.Alignment = ParagraphAlignment.Right;


            // ---------------- OPENING ROW ----------------
            var openingRow = table.AddRow();
            openingRow.Cells[0].AddParagraph(fromDate.ToString("d-MMM-yy"));
            openingRow.Cells[1].AddParagraph("To Opening Balance");

            // Because the opening balance is printed as a magnitude, an opening of -500 still
            // prints 500.00 under Debit.
            openingRow.Cells[4].AddParagraph(openingAbs.ToString("N2"));
            openingRow.Cells[4].Format.Alignment = ParagraphAlignment.Right;
            openingRow.Cells[5].AddParagraph("");


            // ---------------- VOUCHERS ----------------
            foreach (var line in voucherLines)
            {
                // A line counts as a debit only when Debit > 0. Otherwise its Credit value is
                // printed, so a line with zero on both sides shows 0.00 under Credit.
                bool isDebit = line.Debit > 0;

                var row = table.AddRow();

                // A null Date prints as a blank cell. Continuation lines from the parser carry
                // null here.
                row.Cells[0].AddParagraph(line.Date?.ToString("d-MMM-yy") ?? "");
                // "To " marks debit lines and "By " marks credit lines, matching the "To Opening
                // Balance" and "By Closing Balance" rows.
                row.Cells[1].AddParagraph((isDebit ? "To " : "By ") + line.Particulars);

                // Vch No and Vch Type are set only on the first line of each voucher
                row.Cells[2].AddParagraph(line.VoucherNumber ?? "");
                row.Cells[2].Format.Alignment = ParagraphAlignment.Center;

                row.Cells[3].AddParagraph(line.VchType ?? "");

                row.Cells[4].AddParagraph(isDebit ? line.Debit.ToString("N2") : "");
                row.Cells[4].Format.Alignment = ParagraphAlignment.Right;

                row.Cells[5].AddParagraph(!isDebit ? line.Credit.ToString("N2") : "");
                row.Cells[5].Format.Alignment = ParagraphAlignment.Right;
            }


            // ---------------- TRANSACTION TOTAL ----------------
            var transRow = table.AddRow();
            transRow.Borders.Top.Width = 0.5;
            transRow.Cells[1].AddParagraph("Transactions").Format.Font.Bold = true;

            transRow.Cells[4].AddParagraph(totalDebit.ToString("N2"));
            transRow.Cells[4].Format.Alignment = ParagraphAlignment.Right;

            transRow.Cells[5].AddParagraph(totalCredit.ToString("N2"));
            transRow.Cells[5].Format.Alignment = ParagraphAlignment.Right;


            // ---------------- CLOSING ----------------
            var closingRow = table.AddRow();
            closingRow.Cells[1].AddParagraph("By Closing Balance");

            closingRow.Cells[4].AddParagraph("");

            closingRow.Cells[5].AddParagraph(closingAbs.ToString("N2"));
            closingRow.Cells[5].Format.Alignment = ParagraphAlignment.Right;


            // ---------------- GRAND TOTAL ----------------
            decimal displayDebit = totalDebit + openingAbs;
            decimal displayCredit = totalCredit + closingAbs;

            var totalRow = table.AddRow();
            totalRow.Borders.Top.Width = 0.5;
            totalRow.Borders.Bottom.Width = 0.5;

            totalRow.Cells[1].AddParagraph("Grand Total").Format.Font.Bold = true;

            totalRow.Cells[4].AddParagraph(displayDebit.ToString("N2"));
            totalRow.Cells[4].Format.Alignment = ParagraphAlignment.Right;

            totalRow.Cells[5].AddParagraph(displayCredit.ToString("N2"));
            totalRow.Cells[5].Format.Alignment = ParagraphAlignment.Right;


            // ---------------- FOOTER ----------------
            Paragraph footer = section.Footers.Primary.AddParagraph();
            footer.Format.Alignment = ParagraphAlignment.Center;
            footer.AddPageField();


            // ---------------- RENDER ----------------
            PdfDocumentRenderer renderer = new PdfDocumentRenderer();
            renderer.Document = doc;
            renderer.RenderDocument();
            renderer.PdfDocument.Save(outputPath);
        }

    }
}
