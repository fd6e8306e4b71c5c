/*
 * Builds a party ledger statement PDF with MigraDoc. Generate first walks the vouchers once to
 * work out the running balance, the summary figures and an estimated height in table lines for
 * each voucher. Each result is stored as an Item whose Render action draws its rows later. It then
 * lays down the page header, the summary bar and the tiles, and fills one ledger table per page,
 * breaking before any item that would overrun that page's line budget and joining pages with
 * Carried Over and Brought Forward rows. The row and cell helpers below only write into the table
 * or section they are handed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Fonts;
using PdfSharp.Snippets.Font;

namespace Welnovel.Services
{
    /// <summary>
    /// Draws a party ledger as a PDF in the layout Tally produces: one line per voucher with the
    /// running Dr/Cr balance at the right, the GST breakup indented beneath, and summary tiles
    /// above the table.
    /// </summary>
    public static class TallyLedgerReport
    {
        /// <summary>
        /// Prefixed to every money value shown in the summary tiles.
        /// </summary>
        private const string Rupee = "\u20B9";
        /// <summary>
        /// The en-IN culture groups digits in twos after the first thousand, so every amount passed
        /// through Money follows that grouping.
        /// </summary>
        private static readonly CultureInfo Indian = new CultureInfo("en-IN");

        /// <summary>
        /// Case-insensitive phrases that mark a debit voucher's narration as a returned cheque;
        /// "dishonou?r" matches both spellings. The pattern is built once and reused for every
        /// voucher.
        /// </summary>
        private static readonly Regex ReversalRx = new Regex(
            "returned unpaid|bounce|dishonou?r|reversal of|cheque return|chq return",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private const bool UseTypeIcons = false;

        private const double CmPerLine = 0.38;   // rough height of one line of the ledger table
        private const double SummaryLines = 9.5; // lines taken by the summary bar and tiles on page one
        private const double PageEndReserve = 3d; // room kept for the "Carried Over" row

        /// <summary>
        /// openingDr is signed, with positive meaning Dr and negative meaning Cr. A null header or
        /// voucher list is replaced with an empty one. fromDate and toDate are used only for
        /// display, and fromDate also dates the opening row. The finished PDF is written to
        /// outputPath.
        /// </summary>
        public static void Generate(string companyName, LedgerHeaderInfo header, string ledgerName,
            DateTime fromDate, DateTime toDate, decimal openingDr, List<LedgerVoucherBlock> vouchers, string outputPath)
        {
            // The log line and the top-margin sum below both read the header's address lists, so a
            // null header is replaced before either runs.
            header = header ?? new LedgerHeaderInfo();
            LogService.Log("[Ledger PDF] header: company='" + companyName + "', ledger='" + ledgerName +
                "', " + string.Format("companyAddr={0} line(s), ledgerAddr={1} line(s)",
                    header.CompanyAddress.Count, header.LedgerAddress.Count));
            // The log above records the name before its " - (from ...)" suffix is stripped.
            companyName = CleanCompanyName(companyName);

            vouchers = vouchers ?? new List<LedgerVoucherBlock>();
            // Shown in both the page header and the summary bar, as "dd-MMM-yyyy to dd-MMM-yyyy".
            string period = DateText(fromDate) + " to " + DateText(toDate);

            // ── measure ────────────────────────────────────────────────────────────────
            // One pass to build the running balance and the height of every voucher's block before
            // any pagination. The balance is cumulative, so pages cannot be split until this is done.
            var items = new List<Item>();

            // Signed running balance with Dr positive. Each voucher's Item keeps a copy of the
            // value reached after that voucher.
            decimal balance = openingDr;
            decimal salesStat = 0; int salesStatCount = 0;
            decimal receiptStat = 0; int receiptStatCount = 0;
            decimal advanceStat = 0;
            decimal reversalStat = 0; int reversalStatCount = 0;

            // A zero opening balance gets no row. A nonzero one counts in totDr or totCr through
            // its Item, so the closing figure includes it; for example, -500 gives a "By Opening
            // Balance" row with 500.00 in Credit.
            if (openingDr != 0)
            {
                bool dr = openingDr > 0;
                // amt and ob are locals so the deferred Render lambda draws these exact values.
                decimal amt = Math.Abs(openingDr), ob = balance;
                items.Add(new Item { Lines = 1.4, Dr = dr ? amt : 0, Cr = dr ? 0 : amt, Bal = ob,
                    Render = t => AddOpeningRow(t, fromDate, dr, amt, ob) });
            }

            // Holds the previous voucher's date, so a date is printed only when it changes. An
            // undated voucher resets this to null, which forces the next dated voucher to show its
            // date.
            DateTime? seen = null;
            foreach (var v in vouchers)
            {
                bool showDate = !seen.HasValue || !v.Date.HasValue || seen.Value.Date != v.Date.Value.Date;
                seen = v.Date;

                // Debits raise the balance and credits lower it. For example, 1,000 Dr followed by
                // a 1,500 receipt gives -500, shown as 500.00 Cr.
                balance += v.IsDebit ? v.Amount : -v.Amount;
                decimal after = balance;

                // Sales are matched by a case-insensitive substring of the voucher type. The total
                // uses InvoiceValue when it is positive, since the tile reads "incl. GST", and
                // falls back to Amount otherwise.
                if (v.IsDebit && IsType(v, "Sales")) { salesStat += v.InvoiceValue > 0 ? v.InvoiceValue : v.Amount; salesStatCount++; }
                // The advance is the part of a receipt that carries the balance into credit. From
                // 1,000 Dr, a 1,500 receipt leaves -500, so min(1500, 500) = 500 is counted. From
                // 200 Cr, a 300 receipt leaves -500, so min(300, 500) = 300, which is the whole
                // receipt.
                if (!v.IsDebit && IsType(v, "Receipt")) { receiptStat += v.Amount; receiptStatCount++; if (after < 0) advanceStat += Math.Min(v.Amount, -after); }
                // A returned cheque shows up as a debit whose narration says so; it is counted apart.
                if (v.IsDebit && Has(v.Narration) && ReversalRx.IsMatch(v.Narration))
                { reversalStat += v.Amount; reversalStatCount++; }

                // Render runs later, during pagination, so the lambda needs this voucher, its date
                // flag and its balance as they stand now.

                // Height: particulars or voucher number, whichever wraps more, each breakup line,
                // and the narration.
                double lines = Math.Max(Wrap("To " + v.Particulars, 28), Wrap(v.VoucherNumber, 18)) + 0.4;
                // Each breakup line wraps at 22 characters. Continuing the example, two short
                // names add 2, giving 4.4.
                foreach (var b in v.Breakup) lines += Wrap(b.Name, 22);
                // Narration is set in smaller type, so its lines count 0.9 each. A 60-character
                // narration is 2 lines at 44 and adds 1.8, giving 6.2.
                if (Has(v.Narration)) lines += 0.9 * Wrap(v.Narration, 44);

                items.Add(new Item { Lines = lines, Dr = v.IsDebit ? v.Amount : 0, Cr = v.IsDebit ? 0 : v.Amount, Bal = after,
                    Render = t => AddVoucher(t, v, showDate, after) });
            }

            // These totals are summed before the footer Item is added, so they cover the opening
            // row and every voucher; the footer Item adds nothing to Dr or Cr.
            decimal totDr = items.Sum(i => i.Dr), totCr = items.Sum(i => i.Cr);
            // A positive closing figure is Dr. It feeds the closing tile, the footer and the
            // footer Item's balance.
            decimal closing = totDr - totCr;

            // The footer rows are lines of the table too, so their height has to be in the page's budget.
            items.Add(new Item { Lines = 5, Bal = closing, Render = t => AddFooter(t, totDr, totCr) });

            // ── document: portrait A4, margins 1.5cm ───────────────────────────────────
            var doc = new Document();
            // Every paragraph that sets no font of its own inherits Arial 8pt from the Normal
            // style.
            Style ns = doc.Styles["Normal"];
            ns.Font.Name = "Arial";
            ns.Font.Size = Unit.FromPoint(8);

            // The top margin grows with the number of lines in the page header.
            double topCm = 0.55 + 0.34 * (header.CompanyAddress.Count(Has) + (Has(header.Cin) || Has(header.Pan) ? 1 : 0) + (Has(header.Email) ? 1 : 0)) + 0.25 + 0.45 + 0.34 * header.LedgerAddress.Count(Has)
                    + 0.3; // trailing paragraph spacing
            // Worked example: with two company address lines, CIN or PAN, an email and one ledger
            // address line, topCm = 0.55 + 1.36 + 0.25 + 0.45 + 0.34 + 0.3 = 3.25. That makes
            // firstCm = max(3.0, 0.5 + 3.25 + 0.2) = 3.95, where the 0.5 matches HeaderDistance,
            // and 3.0cm is the floor.
            double firstCm = Math.Max(3.0, 0.5 + topCm + 0.2);

            const double bottomMarginCm = 1.5;
            const double pageHeightCm = 29.7;
            // Continuing the example, (29.7 - 3.95 - 1.5) / 0.38 ≈ 63.8 lines. Page one loses 9.5
            // of them to the summary and tiles, leaving about 54.3. All pages share one section,
            // so every page has the same top margin.
            double bodyLines = (pageHeightCm - firstCm - bottomMarginCm) / CmPerLine;
            double firstLines = bodyLines - SummaryLines;
            double subsequentLines = bodyLines;

            // A single section holds every page, so the header table built here repeats on each
            // one and the page breaks below stay inside the section.
            Section section = NewSection(doc, firstCm);
            BuildHeader(section, companyName, header, ledgerName, period);
            AddSummaryBar(section, period);
            // Gap's height comes from the point size of an empty paragraph.
            Gap(section, 4);
            AddTiles(section, openingDr, salesStat, salesStatCount, receiptStat, receiptStatCount, advanceStat, reversalStat, reversalStatCount, closing);
            Gap(section, 6);

            // ── pages ──────────────────────────────────────────────────────────────────
            decimal runDr = 0, runCr = 0, runBal = 0;
            // idx walks the items across pages. page only decides whether to break and which
            // budget to use.
            int page = 0, idx = 0;
            while (idx < items.Count)
            {
                // Each page starts a new table, which brings its own column heading row.
                if (page > 0) section.AddPageBreak();

                Table t = NewTable(section);
                double on = 0;
                // Repeats the previous page's Carried Over totals and balance, charged at 1.5
                // lines.
                if (page > 0) { AddBroughtForward(t, runDr, runCr, runBal); on += 1.5; }

                double budget = page == 0 ? firstLines : subsequentLines;
                bool any = false;

                while (idx < items.Count)
                {
                    Item it = items[idx];
                    // Reserve room for the "Carried Over" row, but only if something follows.
                    double carry = idx < items.Count - 1 ? PageEndReserve : 0;
                    // The any flag lets an oversized item sit alone on a page, so the loop always
                    // advances. For example, with on = 50, a 3-line item and a 3-line carry
                    // reserve, 56 > 54.3 breaks the page; for the last item the reserve is 0.
                    if (any && on + it.Lines + carry > budget) break;
                    it.Render(t);
                    // runBal is taken from the item's stored balance, not from runDr - runCr. For
                    // the footer Item that balance is the closing figure.
                    runDr += it.Dr; runCr += it.Cr; runBal = it.Bal;
                    on += it.Lines;
                    any = true;
                    idx++;
                }

                // Only a page that still has items after it gets a Carried Over row, so the last
                // page ends with the footer.
                if (idx < items.Count) AddCarriedOver(t, runDr, runCr, runBal);
                page++;
            }

            // Off Windows PDFsharp finds no fonts by itself; its failsafe resolver supplies them.
            GlobalFontSettings.FontResolver ??= new FailsafeFontResolver();
            // The line estimates only decide where the explicit page breaks fall. MigraDoc
            // measures the real text when it renders here.
            PdfDocumentRenderer r = new PdfDocumentRenderer { Document = doc };
            r.RenderDocument();
            r.PdfDocument.Save(outputPath);
        }

        // ── layout ────────────────────────────────────────────────────────────────────

        static Section NewSection(Document document, double topCm)
        {
            // The bottom margin must stay equal to bottomMarginCm in Generate, or the per-page
            // line budget there will no longer match the page.
            Section s = document.AddSection();
            s.PageSetup.PageFormat = PageFormat.A4;
            s.PageSetup.TopMargin = Unit.FromCentimeter(topCm);
            s.PageSetup.BottomMargin = "1.5cm";
            s.PageSetup.LeftMargin = "1.5cm";
            s.PageSetup.RightMargin = "1.5cm";
            s.PageSetup.HeaderDistance = "0.5cm";
            return s;
        }

        static void BuildHeader(Section s, string company, LedgerHeaderInfo info, string ledgerName, string period)
        {
            // Placed in the primary header, so it repeats on every page. The 12cm and 6cm columns
            // fill the 18cm between A4's 1.5cm side margins.
            Table t = s.Headers.Primary.AddTable();
            t.Borders.Width = 0; t.LeftPadding = 0; t.RightPadding = 0;
            t.AddColumn(Unit.FromCentimeter(12));
            t.AddColumn(Unit.FromCentimeter(6));

            Row r = t.AddRow();
            r.Borders.Bottom.Width = 0.75;

            Cell left = r.Cells[0];
            // p always ends up as the last paragraph in the left cell, whether that is the name,
            // an address line, CIN/PAN or email, so the 5pt space at the end lands under whichever
            // came last.
            Paragraph p = left.AddParagraph(company);
            p.Format.Font.Bold = true; p.Format.Font.Size = Unit.FromPoint(13); p.Format.Font.Color = Ink;

            foreach (string line in info.CompanyAddress) if (Has(line)) p = Small(left, line);
            // CIN and PAN share one labelled line.
            if (Has(info.Cin) || Has(info.Pan))
            {
                var bits = new List<string>();
                if (Has(info.Cin)) bits.Add("CIN: " + info.Cin);
                if (Has(info.Pan)) bits.Add("PAN: " + info.Pan);
                // When both are present, CIN and PAN are joined on one line with four spaces
                // between them.
                p = Small(left, string.Join("    ", bits));
            }
            if (Has(info.Email)) p = Small(left, "E-Mail : " + info.Email);
            p.Format.SpaceAfter = Unit.FromPoint(5);

            Cell right = r.Cells[1];
            Paragraph hd = right.AddParagraph("Ledger Account");
            hd.Format.Alignment = ParagraphAlignment.Right;
            hd.Format.Font.Bold = true; hd.Format.Font.Size = Unit.FromPoint(9); hd.Format.Font.Color = Ink;
            hd.Format.SpaceBefore = Unit.FromPoint(3);
            Paragraph pd = Small(right, period);
            pd.Format.Alignment = ParagraphAlignment.Right;
            pd.Format.Font.Size = Unit.FromPoint(7.5);
            pd.Format.SpaceBefore = Unit.FromPoint(2);

            // Second row: the ledger's name and address at the left, the page number at the right.
            Row pr = t.AddRow();
            Cell lc = pr.Cells[0];
            Paragraph ac = lc.AddParagraph(ledgerName);
            ac.Format.Font.Bold = true; ac.Format.Font.Size = Unit.FromPoint(9);
            ac.Format.SpaceBefore = Unit.FromPoint(5);
            // Blank lines are skipped here with the same Has filter that Generate uses to count
            // them for the top margin, so the margin matches what is drawn.
            foreach (string a in info.LedgerAddress) if (Has(a)) Small(lc, a);
            pr.Cells[1].VerticalAlignment = VerticalAlignment.Bottom;
            Paragraph fp = pr.Cells[1].AddParagraph("Page ");
            // The page field is filled in per page at render time.
            fp.AddPageField();
            fp.Format.Alignment = ParagraphAlignment.Right;
            fp.Format.Font.Size = Unit.FromPoint(7.5);
            fp.Format.Font.Color = Grey;
        }

        /// <summary>
        /// This bar is added to the section body before any ledger table, so it appears on page one
        /// only.
        /// </summary>
        static void AddSummaryBar(Section section, string period)
        {
            Table t = section.AddTable();
            t.Borders.Width = 0; t.LeftPadding = 0; t.RightPadding = 0;
            t.AddColumn(Unit.FromCentimeter(12));
            t.AddColumn(Unit.FromCentimeter(6));
            Row r = t.AddRow();
            r.Borders.Bottom.Width = 0.75;
            Paragraph p = r.Cells[0].AddParagraph("Account Summary");
            p.Format.Font.Bold = true; p.Format.Font.Size = Unit.FromPoint(8.5);
            p.Format.SpaceAfter = Unit.FromPoint(2);
            Paragraph pd = r.Cells[1].AddParagraph(period);
            pd.Format.Alignment = ParagraphAlignment.Right;
            pd.Format.Font.Size = Unit.FromPoint(7.5);
            pd.Format.Font.Color = Grey;
        }

        // Six boxes, three to a row.
        static void AddTiles(Section section, decimal openingDr, decimal sales, int salesCount,
            decimal receipts, int receiptCount, decimal advance, decimal reversed, int reversedCount, decimal closing)
        {
            // Three 5.8cm tiles with 0.3cm gutters make 18cm. The gutter columns 1 and 3 are left
            // empty.
            Table t = section.AddTable();
            t.Borders.Width = 0; t.LeftPadding = 0; t.RightPadding = 0;
            t.AddColumn(Unit.FromCentimeter(5.8)); t.AddColumn(Unit.FromCentimeter(0.3));
            t.AddColumn(Unit.FromCentimeter(5.8)); t.AddColumn(Unit.FromCentimeter(0.3));
            t.AddColumn(Unit.FromCentimeter(5.8));

            Row r1 = t.AddRow();
            // The tile shows the absolute value with a Dr or Cr suffix; a zero opening balance
            // gets no suffix.
            Tile(r1.Cells[0], "OPENING BALANCE", Rupee + Money(Math.Abs(openingDr)) + DrCr(openingDr), "", 0xF3F5F9, 0xD5DBE6, 0x5B6B82, 0x2B3A55, 0x5B6B82);
            Tile(r1.Cells[2], "TOTAL SALES", Rupee + Money(sales), salesCount + (salesCount == 1 ? " invoice" : " invoices") + " · incl. GST", 0xEAF3FD, 0xBCD6F2, 0x2F6DB5, 0x1C4E8C, 0x2F6DB5);
            Tile(r1.Cells[4], "TOTAL RECEIPTS", Rupee + Money(receipts), receiptCount + (receiptCount == 1 ? " receipt" : " receipts"), 0xEAF8EF, 0xB5E3C5, 0x2E8B57, 0x1B6B3A, 0x2E8B57);

            // A fixed 0.2cm empty row separates the two rows of tiles.
            Row g = t.AddRow();
            g.HeightRule = RowHeightRule.Exactly;
            g.Height = Unit.FromCentimeter(0.2);

            Row r2 = t.AddRow();
            Tile(r2.Cells[0], "ADVANCE RECEIVED", Rupee + Money(advance), "", 0xE8F7F4, 0xB3E2D9, 0x1A8A7A, 0x0E6E62, 0x1A8A7A);
            // With no returned cheques the subtitle is empty, and Tile fills it with a
            // non-breaking space.
            Tile(r2.Cells[2], "RECEIPT REVERSED", Rupee + Money(reversed), reversedCount == 0 ? "" : reversedCount + (reversedCount == 1 ? " cheque returned" : " cheques returned"), 0xFFF1EA, 0xF5CDB8, 0xC4561A, 0xB8460F, 0xC4561A);
            // The subtitle follows the sign: positive is "Amount due", negative "Advance / credit
            // balance", zero "Nil".
            Tile(r2.Cells[4], "CLOSING BALANCE", Rupee + Money(Math.Abs(closing)) + DrCr(closing),
                closing > 0 ? "Amount due" : (closing < 0 ? "Advance / credit balance" : "Nil"), 0x1B3A5C, 0x1B3A5C, 0xC3D0E2, 0xFFFFFF, 0xC3D0E2);
        }

        static void Tile(Cell c, string label, string value, string sub, int bg, int border, int labelCol, int valueCol, int subCol)
        {
            c.Shading.Color = Rgb(bg);
            c.Borders.Width = 0.5; c.Borders.Color = Rgb(border);
            Paragraph l = c.AddParagraph(label);
            l.Format.Font.Size = Unit.FromPoint(6.5); l.Format.Font.Bold = true; l.Format.Font.Color = Rgb(labelCol);
            l.Format.SpaceBefore = Unit.FromPoint(5);
            Paragraph v = c.AddParagraph(value);
            v.Format.Font.Size = Unit.FromPoint(11); v.Format.Font.Bold = true; v.Format.Font.Color = Rgb(valueCol);
            v.Format.SpaceBefore = Unit.FromPoint(2);
            // The non-breaking space keeps a third line in every tile even when no subtitle is
            // given.
            Paragraph s = c.AddParagraph(Has(sub) ? sub : "\u00A0");
            s.Format.Font.Size = Unit.FromPoint(6.5); s.Format.Font.Color = Rgb(subCol);
            s.Format.SpaceBefore = Unit.FromPoint(1); s.Format.SpaceAfter = Unit.FromPoint(5);
        }

        /// <summary>
        /// Spacing before and after is zeroed, so the only height is the line set by the given
        /// point size.
        /// </summary>
        static void Gap(Section section, double points) { Paragraph p = section.AddParagraph(); p.Format.Font.Size = Unit.FromPoint(points); p.Format.SpaceBefore = 0; p.Format.SpaceAfter = 0; }

        static Table NewTable(Section section)
        {
            // The seven columns add up to the 18cm text width. By index they are 0 Date, 1
            // Particulars, 2 Vch Type, 3 Vch No., 4 Debit, 5 Credit and 6 Balance, and every row
            // helper writes by these indexes.
            Table t = section.AddTable();
            t.Borders.Width = 0;
            t.AddColumn(Unit.FromCentimeter(1.8));
            t.AddColumn(Unit.FromCentimeter(4.6));
            t.AddColumn(Unit.FromCentimeter(2.6));
            t.AddColumn(Unit.FromCentimeter(2.6));
            t.AddColumn(Unit.FromCentimeter(2.1));
            t.AddColumn(Unit.FromCentimeter(2.1));
            t.AddColumn(Unit.FromCentimeter(2.2));
            Row h = t.AddRow();
            h.Borders.Top.Width = 0.5; h.Borders.Bottom.Width = 0.5;
            Put(h, 0, "Date", bold: true); Put(h, 1, "Particulars", bold: true); Put(h, 2, "Vch Type", bold: true);
            Put(h, 3, "Vch No.", bold: true); Put(h, 4, "Debit", bold: true, right: true); Put(h, 5, "Credit", bold: true, right: true); Put(h, 6, "Balance", bold: true, right: true);
            return t;
        }

        // ── rows ──────────────────────────────────────────────────────────────────────

        static void AddOpeningRow(Table t, DateTime date, bool dr, decimal amt, decimal bal)
        {
            Row r = t.AddRow();
            r.Format.SpaceBefore = Unit.FromPoint(3);
            Put(r, 0, DateText(date));
            // "To" marks the debit side and "By" the credit side, the same prefixes used for
            // vouchers and the closing row.
            PutLabel(r, 1, dr ? "To" : "By", "Opening Balance");
            // The amount goes in column 4 for Dr and column 5 for Cr.
            Put(r, dr ? 4 : 5, Money(amt), bold: true, right: true);
            PutBalance(r, 6, bal);
        }

        static void AddVoucher(Table t, LedgerVoucherBlock v, bool showDate, decimal balance)
        {
            Row r = t.AddRow();
            r.Format.SpaceBefore = Unit.FromPoint(3);

            // The date is printed only when it differs from the previous voucher's and the voucher
            // has one.
            if (showDate && v.Date.HasValue) Put(r, 0, DateText(v.Date.Value));
            PutLabel(r, 1, v.IsDebit ? "To" : "By", v.Particulars);
            // With no breakup, the narration sits inside the particulars cell beneath the name.
            if (v.Breakup.Count == 0 && Has(v.Narration)) PutNarration(r.Cells[1], v.Narration);
            PutType(r, 2, v.VchType);
            Put(r, 3, v.VoucherNumber);
            // The voucher amount is not bold, unlike the balance beside it.
            Put(r, v.IsDebit ? 4 : 5, Money(v.Amount), false, right: true);
            PutBalance(r, 6, balance);

            // GST breakup — one row each, with its own Dr/Cr side.
            foreach (var b in v.Breakup)
            {
                Row lr = t.AddRow();
                // Breakup rows are display only. The name is indented under the particulars and
                // the amount, with its own Dr/Cr, goes in the Vch Type column. They add nothing to
                // the page totals, which come from each Item's Dr and Cr.
                Paragraph nm = lr.Cells[1].AddParagraph(b.Name ?? "");
                nm.Format.Font.Bold = true; nm.Format.Font.Size = Unit.FromPoint(7.5);
                lr.Cells[1].Format.LeftIndent = Unit.FromCentimeter(0.5);
                Paragraph amt = lr.Cells[2].AddParagraph(Money(b.Amount) + (b.IsDebit ? " Dr" : " Cr"));
                amt.Format.Font.Bold = true; amt.Format.Font.Size = Unit.FromPoint(7.5);
                lr.Cells[2].Format.Alignment = ParagraphAlignment.Right;
            }

            // With a breakup, the narration goes on its own row below it.
            if (v.Breakup.Count > 0 && Has(v.Narration))
                PutNarration(t.AddRow().Cells[1], v.Narration);
        }

        /// <summary>
        /// The label sits in the Vch No. column, right-aligned, so it reads into the Debit and
        /// Credit totals beside it.
        /// </summary>
        static void AddBroughtForward(Table t, decimal dr, decimal cr, decimal bal)
        {
            Row r = t.AddRow();
            r.Format.SpaceBefore = Unit.FromPoint(2);
            r.Cells[3].AddParagraph("Brought Forward").Format.Font.Italic = true;
            r.Cells[3].Format.Alignment = ParagraphAlignment.Right;
            Put(r, 4, Money(dr), bold: true, right: true);
            Put(r, 5, Money(cr), bold: true, right: true);
            PutBalance(r, 6, bal);
        }

        /// <summary>
        /// Totals here are cumulative from the first item, not per page.
        /// </summary>
        static void AddCarriedOver(Table t, decimal dr, decimal cr, decimal bal)
        {
            Row r = t.AddRow();
            r.Borders.Top.Width = 0.5;
            r.Format.SpaceBefore = Unit.FromPoint(2);
            Paragraph c = r.Cells[3].AddParagraph("Carried Over");
            c.Format.Font.Italic = true; c.Format.Font.Bold = true;
            r.Cells[3].Format.Alignment = ParagraphAlignment.Right;
            Put(r, 4, Money(dr), bold: true, right: true);
            Put(r, 5, Money(cr), bold: true, right: true);
            PutBalance(r, 6, bal);
        }

        /// <summary>
        /// Worked example: totDr 12,000 and totCr 9,500 give closing 2,500. A "By Closing Balance"
        /// row puts 2,500.00 in Credit, so that side reaches 12,000 and the grand total shows
        /// 12,000.00 in both columns, with the balance cell showing 2,500.00 Dr.
        /// </summary>
        static void AddFooter(Table t, decimal totDr, decimal totCr)
        {
            // When the period doesn't balance, the totals are followed by a "Closing Balance" entry
            // on the opposite side, so that the grand totals below run equal.
            decimal closing = totDr - totCr;
            // When the period balances, the subtotal and Closing Balance rows are skipped, leaving
            // only the grand total and the closing strip.
            if (closing != 0)
            {
                Row c = t.AddRow();
                c.Borders.Top.Width = 0.5;
                c.Format.SpaceBefore = Unit.FromPoint(3);
                Put(c, 4, Money(totDr), bold: true, right: true);
                Put(c, 5, Money(totCr), bold: true, right: true);

                Row r = t.AddRow();
                r.Format.SpaceBefore = Unit.FromPoint(2);
                if (closing > 0) { PutLabel(r, 1, "By", "Closing Balance"); Put(r, 5, Money(closing), bold: true, right: true); }
                else             { PutLabel(r, 1, "To", "Closing Balance"); Put(r, 4, Money(-closing), bold: true, right: true); }
                PutBalance(r, 6, closing);
            }

            // The grand total: the larger side on both columns, with no balance of its own.
            decimal grand = Math.Max(totDr, totCr);
            // After the Closing Balance row the two sides are equal at the larger total, so the
            // same figure goes in both columns.
            Row g = t.AddRow();
            g.Borders.Top.Width = 0.5; g.Borders.Bottom.Width = 0.5;
            g.Format.SpaceBefore = Unit.FromPoint(2);
            Put(g, 4, Money(grand), bold: true, right: true);
            Put(g, 5, Money(grand), bold: true, right: true);

            // A thin closing strip gives the total its double rule.
            Row end = t.AddRow();
            // The exact 0.08cm height sets the bottom rule just under the grand total's bottom
            // border, drawing the double line.
            end.HeightRule = RowHeightRule.Exactly;
            end.Height = Unit.FromCentimeter(0.08);
            end.Borders.Bottom.Width = 0.5;
        }

        // ── cells ─────────────────────────────────────────────────────────────────────

        static void Put(Row row, int col, string text, bool bold = false, bool right = false)
        {
            // A null text still adds an empty paragraph, so the cell is never left without one.
            Paragraph p = row.Cells[col].AddParagraph(text ?? "");
            if (bold) p.Format.Font.Bold = true;
            // Alignment is set on the cell's format, so it applies to every paragraph in that
            // cell.
            if (right) row.Cells[col].Format.Alignment = ParagraphAlignment.Right;
        }

        static void PutLabel(Row row, int col, string prefix, string name)
        {
            // The prefix is plain text and the name is bold within the same paragraph; a null name
            // shows as just the prefix.
            Paragraph p = row.Cells[col].AddParagraph();
            p.AddText(prefix + " ");
            p.AddFormattedText(name ?? "", TextFormat.Bold);
        }

        // The voucher's narration, in small grey italics, right under the line it describes.
        static void PutNarration(Cell c, string text)
        {
            Paragraph p = c.AddParagraph(text);
            p.Format.Font.Italic = true; p.Format.Font.Size = Unit.FromPoint(6.5); p.Format.Font.Color = Grey;
            p.Format.SpaceBefore = Unit.FromPoint(1);
        }

        static Paragraph Small(Cell c, string text)
        {
            Paragraph p = c.AddParagraph(text);
            p.Format.Font.Size = Unit.FromPoint(7); p.Format.Font.Color = Grey;
            return p;
        }

        // "53,389.07 Dr" — the balance states its own direction.
        static void PutBalance(Row row, int col, decimal bal)
        {
            // A zero balance prints "0.00" with no side; -53,389.07 prints "53,389.07 Cr", with
            // the side in smaller coloured type.
            Cell c = row.Cells[col];
            c.Format.Alignment = ParagraphAlignment.Right;
            Paragraph p = c.AddParagraph();
            p.AddFormattedText(Money(Math.Abs(bal)), TextFormat.Bold);
            if (bal != 0) { p.AddText(" "); FormattedText side = p.AddFormattedText(bal > 0 ? "Dr" : "Cr", TextFormat.Bold); side.Font.Size = Unit.FromPoint(6.5); side.Font.Color = bal > 0 ? DrText : CrText; }
        }

        // The Vch Type column shows a coloured chip per voucher type.
        static void PutType(Row row, int col, string type)
        {
            // With no type, the cell is left blank.
            if (!Has(type)) return;
            int bg; int fg;
            string key = type.ToLowerInvariant();
            // The order of these tests matters, because matching is by substring. A type
            // containing both "sales" and "credit note" takes the credit note colours since that
            // test comes first. The journal branch uses the same colours as the fallback.
            if (key.Contains("credit note")){ bg = 0xEBDDF7; fg = 0x6B2FA0; }
            else if (key.Contains("debit note")){ bg = 0xFFE5CC; fg = 0xB35A00; }
            else if (key.Contains("sales")) { bg = 0xDCEBFA; fg = 0x1F5FA8; }
            else if (key.Contains("receipt")) { bg = 0xD6F2E0; fg = 0x1B7A3E; }
            else if (key.Contains("payment")) { bg = 0xFDE0E0; fg = 0xB02A2A; }
            else if (key.Contains("purchase")) { bg = 0xFFF3C4; fg = 0x8A6D00; }
            else if (key.Contains("journal")) { bg = 0xECEEF3; fg = 0x4A5568; }
            else { bg = 0xECEEF3; fg = 0x4A5568; }

            // A shaded paragraph padded with non-breaking spaces; the right indent narrows the
            // shading to roughly the width of the chip's text.
            string chip = (type ?? "").Trim();
            // The chip's width is estimated at 0.3cm plus 0.15cm per character, and the rest of
            // the 2.22cm column is taken up by the right indent. For example, a 5-character type
            // gives 1.05cm, so the indent is 1.17cm; any type of 13 characters or more gives no
            // indent and is shaded across the full width.
            double padCm = 0.3 + 0.15 * chip.Length;
            double colInner = 2.22;
            Paragraph p = row.Cells[col].AddParagraph("\u00A0" + chip + "\u00A0");
            p.Format.Font.Size = Unit.FromPoint(7); p.Format.Font.Bold = true;
            p.Format.Font.Color = Rgb(fg);
            p.Format.Shading.Color = Rgb(bg);
            p.Format.RightIndent = Unit.FromCentimeter(Math.Max(0, colInner - padCm));
        }

        // ── helpers ───────────────────────────────────────────────────────────────────

        static readonly Color Ink = Rgb(0x1B2A41);
        static readonly Color Grey = Rgb(0x6B7280);
        static readonly Color DrText = Rgb(0xB26A00);
        static readonly Color CrText = Rgb(0x1B7A3E);

        /// <summary>
        /// Splits a 0xRRGGBB integer into its red, green and blue bytes.
        /// </summary>
        static Color Rgb(int hex)
        {
            return Color.FromRgb(
                (byte)((hex >> 16) & 0xFF), (byte)((hex >> 8) & 0xFF), (byte)(hex & 0xFF));
        }

        /// <summary>
        /// Case-insensitive substring test; a null voucher type never matches.
        /// </summary>
        static bool IsType(LedgerVoucherBlock b, string word) => b.VchType != null && b.VchType.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// Returns the suffix with its leading space, or an empty string for zero.
        /// </summary>
        static string DrCr(decimal v) => v > 0 ? " Dr" : (v < 0 ? " Cr" : "");
        static bool Has(string s) => !string.IsNullOrWhiteSpace(s);
        static string Money(decimal v) => v.ToString("N2", Indian);                                   // 1,10,405.73
        /// <summary>
        /// The invariant culture keeps month abbreviations the same whatever the machine's culture.
        /// </summary>
        static string DateText(DateTime d) => d.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);

        /// <summary>
        /// Lines is the estimated height used to fit items on a page. Dr and Cr add to the running
        /// page totals, Bal is the balance after this item, and Render draws its rows into the
        /// current page's table.
        /// </summary>
        class Item { public double Lines; public decimal Dr, Cr, Bal; public Action<Table> Render; }

        // How many lines a string needs at a given chars-per-line.
        static double Wrap(string s, int charsPerLine) { return string.IsNullOrEmpty(s) ? 1 : Math.Max(1, Math.Ceiling(s.Length / (double)charsPerLine)); }

        // Drops a trailing " - (from ...)" suffix from the company name.
        static string CleanCompanyName(string name)
        {
            // A null name gives an empty string. "X - (from Y)" at the very end becomes "X"; the
            // same text elsewhere in the name is left alone.
            return Regex.Replace(name ?? "", @"\s*-\s*\(from [^)]*\)\s*$", "", RegexOptions.IgnoreCase).Trim();
        }
    }
}
