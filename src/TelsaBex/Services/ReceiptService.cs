using System.Net.Sockets;
using TelsaBex.Data;
using TelsaBex.Models;
using System.Drawing;
using System.Drawing.Printing;
using QRCoder;

namespace TelsaBex.Services;

public partial class ReceiptService
{
    private const int W = 42;

    private void PrintQuoteGdi(QuoteRecord quote, Models.AppSettings settings,
        string cashierName, string printerName)
    {
        string Cur(decimal v) => settings.CurrencySymbol + " " + v.ToString(
            $"N{settings.DecimalPlace}");

        var fBizName   = new Font("Arial",20,FontStyle.Bold);
        var fBizSub    = new Font("Arial",8.5f);
        var fDocTitle  = new Font("Arial",13,FontStyle.Bold);
        var fSection   = new Font("Arial",8,FontStyle.Bold);
        var fNorm      = new Font("Arial",8.5f);
        var fBold      = new Font("Arial",8.5f,FontStyle.Bold);
        var fSmall     = new Font("Arial",7.5f);
        var fTotLbl    = new Font("Arial",9,FontStyle.Bold);
        var fGrandTot  = new Font("Arial",11,FontStyle.Bold);

        var brNavy     = new SolidBrush(Color.FromArgb(15,40,80));
        var brNavySub  = new SolidBrush(Color.FromArgb(30,80,160));
        var brGold     = new SolidBrush(Color.FromArgb(196,160,0));
        var brWhite    = new SolidBrush(Color.White);
        var brAlt      = new SolidBrush(Color.FromArgb(242,246,252));
        var brLabel    = new SolidBrush(Color.FromArgb(90,100,120));
        var brDark     = new SolidBrush(Color.FromArgb(15,23,42));
        var brRed      = new SolidBrush(Color.FromArgb(180,30,30));

        var pNavy      = new Pen(Color.FromArgb(15,40,80), 1f);
        var pBorder    = new Pen(Color.FromArgb(190,210,235), 0.5f);
        var pGold      = new Pen(Color.FromArgb(196,160,0), 2.5f);

        var sfL = new StringFormat{ Alignment=StringAlignment.Near,  LineAlignment=StringAlignment.Center };
        var sfR = new StringFormat{ Alignment=StringAlignment.Far,   LineAlignment=StringAlignment.Center };
        var sfC = new StringFormat{ Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center };

        var doc = new PrintDocument();
        doc.PrinterSettings.PrinterName = printerName;
        doc.DefaultPageSettings.PaperSize = new PaperSize("A4",827,1169);
        doc.DefaultPageSettings.Margins = new Margins(50,50,45,45);
        doc.DefaultPageSettings.Landscape = false;

        doc.PrintPage += (_, e) =>
        {
            var dateFmt = settings.DateFormat switch
            {
                "DD/MM/YYYY" => "dd/MM/yyyy", "MM/DD/YYYY" => "MM/dd/yyyy",
                _ => "yyyy-MM-dd" };
            var g = e.Graphics!;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float x = e.MarginBounds.Left, r = e.MarginBounds.Right;
            float y = e.MarginBounds.Top, w = r - x;

            // ── BUSINESS HEADER ─────────────────────────────────────────
            float headerH = 72;
            g.FillRectangle(brNavy, x, y, w, headerH);
            g.FillRectangle(brGold, x, y + headerH, w, 4);

            g.DrawString(settings.BusinessName, fBizName, brWhite, new RectangleF(x+16, y+8, w*0.55f, 30), sfL);
            var bizMeta = Lines("•  "+settings.BusinessName,
                settings.Address, settings.Phone, settings.Email, settings.BRN, settings.GSTRegNo);
            g.DrawString(bizMeta, fBizSub, new SolidBrush(Color.FromArgb(190,210,240)),
                new RectangleF(x+16, y+38, w*0.55f, 52), sfL);

            // QUOTE label pill on right
            g.FillRectangle(brGold, r-150, y+18, 150, 36);
            g.DrawString("QUOTATION", fDocTitle, brNavy, new RectangleF(r-148, y+20, 146, 32), sfC);
            g.DrawString(quote.QuoteNumber, new Font("Segoe UI",9,FontStyle.Bold), brWhite,
                new RectangleF(r-148, y+56, 146, 16), sfC);

            y += headerH + 8;

            // ── INFO STRIP ────────────────────────────────────────────
            g.FillRectangle(brAlt, x, y, w, 56);
            g.DrawRectangle(pBorder, x, y, w, 56);

            // Left: Quote No + Date
            float leftW = w * 0.55f;
            g.DrawString("QUOTE NO:", fSmall, brLabel, new RectangleF(x+10, y+8, 80, 14), sfL);
            g.DrawString(quote.QuoteNumber, new Font("Segoe UI",9,FontStyle.Bold), brDark, new RectangleF(x+90, y+8, leftW-90, 14), sfL);
            g.DrawString("DATE:", fSmall, brLabel, new RectangleF(x+10, y+30, 80, 14), sfL);
            g.DrawString(quote.QuoteDate.ToString(dateFmt), fNorm, brDark, new RectangleF(x+90, y+30, leftW-90, 14), sfL);

            // Right: Valid Until + Sales Person
            g.DrawString("VALID UNTIL:", fSmall, brLabel, new RectangleF(x+leftW, y+8, 90, 14), sfL);
            g.DrawString(quote.ValidUntil?.ToString(dateFmt) ?? "—", fNorm, brDark, new RectangleF(x+leftW+92, y+8, w-leftW-100, 14), sfL);
            g.DrawString("SALES PERSON:", fSmall, brLabel, new RectangleF(x+leftW, y+30, 90, 14), sfL);
            var salesName = quote.SalesPerson == "Unknown" ? cashierName : quote.SalesPerson;
            g.DrawString(salesName, fNorm, brDark, new RectangleF(x+leftW+92, y+30, w-leftW-100, 14), sfL);

            y += 64;

            // ── CUSTOMER CARD ─────────────────────────────────────────
            g.FillRectangle(brNavy, x, y, w, 22);
            g.DrawString("CUSTOMER DETAILS", fSection, brWhite, new RectangleF(x+10, y+4, 200, 14), sfL);
            y += 22;

            g.FillRectangle(brWhite, x, y, w, 62);
            g.DrawRectangle(pBorder, x, y, w, 62);

            float h2 = w/2;
            var custLeft  = Lines(
                Rp("Name",       quote.CustomerName),
                Rp("Phone",      quote.CustPhone),
                Rp("Email",      quote.CustEmail),
                Rp("TIN No",     quote.CustTIN),
                Rp("Commission", quote.CustCommission));
            var custRight = Lines(
                Rp("Salesman",   cashierName),
                Rp("Valid Until",quote.ValidUntil?.ToString(dateFmt)??"-"));
            DrawMeta(g, x, x+h2, y+4, h2-12, 54, fSmall, fNorm, brLabel, brDark, sfL, custLeft);
            DrawMeta(g, x+h2+12, x+w, y+4, h2-12, 54, fSmall, fNorm, brLabel, brDark, sfL, custRight);
            y += 70;

            // ── ITEMS HEADER ─────────────────────────────────────────
            g.FillRectangle(brNavy, x, y, w, 24);
            float cX = x, cW = w;
            Hdr("#",          cX+8,        22);
            Hdr("Description",cX+36,       cW-322);
            Hdr("Qty",        cX+cW-272,   45);
            Hdr("Unit Price", cX+cW-224,   95);
            Hdr("Disc",       cX+cW-126,   55);
            Hdr("Subtotal",   cX+cW-68,    65);
            y += 24;

            // ── ITEM ROWS ─────────────────────────────────────────────
            int rowN = 0;
            foreach (var item in quote.Items)
            {
                float h = item.IsCustom ? 36f : 30f;
                g.FillRectangle(rowN%2==0 ? brWhite : brAlt, x, y, w, h);
                g.DrawRectangle(pBorder, x, y, w, h);

                g.DrawString((rowN+1).ToString(), fNorm, brLabel, new RectangleF(cX+8, y+4, 22, h), sfC);

                if (item.IsCustom)
                {
                    g.DrawString(item.Description, fBold, brDark, new RectangleF(cX+36, y+4, cW-322, 13), sfL);
                    g.DrawString(Cur(item.UnitPrice), new Font("Segoe UI",10,FontStyle.Bold), brRed, new RectangleF(cX+cW-224, y+18, 91,h-20), sfR);
                    g.DrawString(Cur(item.Subtotal),  new Font("Segoe UI",10,FontStyle.Bold), brRed, new RectangleF(cX+cW-66, y+18, 63,h-20), sfR);
                    y += 36; continue;
                }

                GdiCells(g, cX+36, y, cW-322, 30, 5, fNorm, brDark, sfC,
                    rowN,
                    item.ProductName,
                    item.CatName,
                    $"{item.Quantity:F3} {item.Unit}",
                    item.UnitPrice,
                    item.DiscountPct==0 ? "—" : $"{item.DiscountPct:0.#}%",
                    item.Subtotal, false);

                // outer blue bold text for Qty/Unit/Disc/Subtotal cols
                g.DrawString($"{item.Quantity:F3} {item.Unit}", fBold, brNavySub, new RectangleF(cX+cW-272, y+2, 45, 22), sfC);
                g.DrawString(Cur(item.UnitPrice),  fBold, brNavySub, new RectangleF(cX+cW-224, y+2, 91, 22), sfR);
                g.DrawString(item.DiscountPct==0?"—":$"{item.DiscountPct:0.#}%", fBold, brDark, new RectangleF(cX+cW-126, y+2, 51, 22), sfC);
                g.DrawString(Cur(item.Subtotal),   fBold, brNavySub, new RectangleF(cX+cW-68, y+2, 63, 22), sfR);
                y += 30;
            }
            g.DrawLine(pNavy, x, y, r, y); y += 8;

            // ── TOTALS BLOCK ─────────────────────────────────────────
            float totW = 280, totX = r - totW;
            g.FillRectangle(brAlt, totX, y, totW, 50);
            g.DrawRectangle(pBorder, totX, y, totW, 50);
            RowGdi(g, fSmall, brLabel, totX+6, y+4,           totW-12, "Subtotal",    Cur(quote.Subtotal), sfL, sfR);
            if (quote.DiscountAmt>0)
            RowGdi(g, fSmall, brLabel, totX+6, y+4+15,        totW-12, "Discount",    "-"+Cur(quote.DiscountAmt), sfL, sfR);
            RowGdi(g, fSmall, brLabel, totX+6, y+4+30,        totW-12, settings.TaxName+" ("+settings.TaxRate+"%)", Cur(quote.TaxAmount), sfL, sfR);
            y += 54;

            g.FillRectangle(brNavy, totX, y, totW, 28);
            g.DrawString("TOTAL", fGrandTot, brWhite, new RectangleF(totX+10, y+5, 120, 18), sfL);
            g.DrawString(Cur(quote.Total), fGrandTot, brGold, new RectangleF(totX+130, y+5, totW-140, 18), sfR);
            y += 36;

            // ── NOTES ─────────────────────────────────────────────────
            if (!string.IsNullOrWhiteSpace(quote.Notes))
            {
                g.FillRectangle(new SolidBrush(Color.FromArgb(255,253,240)), x, y, w, 32);
                g.DrawRectangle(new Pen(Color.FromArgb(220,190,60),0.5f), x, y, w, 32);
                g.DrawString("Notes: ", fBold, new SolidBrush(Color.FromArgb(100,80,20)), new RectangleF(x+8, y+5, 60, 12), sfL);
                g.DrawString(quote.Notes, fNorm, new SolidBrush(Color.FromArgb(80,70,40)), new RectangleF(x+68, y+5, w-80, 12), sfL);
                y += 40;
            }

            // ── TERMS & CONDITIONS ────────────────────────────────────
            g.DrawLine(pGold, x, y, x+w, y); y += 8;
            g.DrawString("TERMS & CONDITIONS", new Font("Arial",8f,FontStyle.Bold), brNavy, new RectangleF(x, y, w, 12), sfC);
            y += 20;
            var terms = DynamicContent.GetCombinedTerms("Quote", string.Empty);
            if (string.IsNullOrWhiteSpace(terms))
                terms = @"1. This is NOT a tax invoice. This is a Quotation only.
2. Prices are valid until the stated validity date.
3. Prices are subject to change without prior notice.
4. This quote does not constitute a sale contract.
5. Once confirmed and accepted, prices are locked. Any cancellation shall be subject to a 15% cancellation fee and applicable deductions.";
            foreach (var t in terms.Split('\n'))
            {
                g.DrawString("  "+t.Trim(), new Font("Arial",7,FontStyle.Regular), brLabel,
                    new RectangleF(x, y, w, 11), sfL);
                y += 10;
            }
            y += 10;

            // ── SIGNATURES ────────────────────────────────────────────
            float sigW = w/2-10, sigY = y+28;
            g.DrawLine(pNavy, x, sigY, x+sigW, sigY);
            g.DrawLine(pNavy, x+sigW+20, sigY, x+w, sigY);
            g.DrawString("Customer Signature / Stamp", fSmall, brLabel, new RectangleF(x, sigY+3, sigW, 12), sfL);
            g.DrawString("Authorised By",              fSmall, brLabel, new RectangleF(x+sigW+20, sigY+3, sigW, 12), sfL);
            g.DrawString("Date: ___________",          fSmall, brLabel, new RectangleF(x, sigY+3+15, sigW, 12), sfL);
            g.DrawString("Date: ___________",          fSmall, brLabel, new RectangleF(x+sigW+20, sigY+3+15, sigW, 12), sfL);
        };

        doc.Print();
        fBizName.Dispose(); fBizSub.Dispose(); fDocTitle.Dispose(); fSection.Dispose();
        fNorm.Dispose(); fBold.Dispose(); fSmall.Dispose(); fTotLbl.Dispose(); fGrandTot.Dispose();
        brNavy.Dispose(); brNavySub.Dispose(); brGold.Dispose(); brWhite.Dispose();
        brAlt.Dispose(); brLabel.Dispose(); brDark.Dispose(); brRed.Dispose();
        pNavy.Dispose(); pBorder.Dispose(); pGold.Dispose();
        sfL.Dispose(); sfR.Dispose(); sfC.Dispose();
    }

    private void PrintLayawayGdi(LayawayRecord lw, Models.AppSettings settings,
        string cashierName, string printerName)
    {
        string Cur(decimal v) => settings.CurrencySymbol + " " + v.ToString($"N{settings.DecimalPlace}");
        var doc = new PrintDocument
        {
            PrinterSettings = { PrinterName = printerName },
            DefaultPageSettings = { PaperSize = new PaperSize("A4",827,1169), Margins = new Margins(40,40,36,36) }
        };

        var fBiz    = new Font("Arial",13,FontStyle.Bold);
        var fNorm   = new Font("Arial",9);
        var fBold   = new Font("Arial",9,FontStyle.Bold);
        var fSmall  = new Font("Arial",8);
        var fMono   = new Font("Courier New",8.5f);
        var sfC = new StringFormat{Alignment=StringAlignment.Center};
        var sfL = new StringFormat{Alignment=StringAlignment.Near};
        var sfR = new StringFormat{Alignment=StringAlignment.Far};
        var cBlack = new SolidBrush(Color.FromArgb(15,23,42));
        var cGray  = new SolidBrush(Color.FromArgb(100,116,139));
        var cTeal  = new SolidBrush(Color.FromArgb(13,148,136));
        var cRed   = new SolidBrush(Color.FromArgb(220,38,38));
        var cGreen = new SolidBrush(Color.FromArgb(22,163,74));
        var pThin  = new Pen(Color.FromArgb(200,200,200),0.5f);
        var pTeal  = new Pen(Color.FromArgb(13,148,136),1.5f);

        doc.PrintPage += (_, e) =>
        {
            var dateFmt2 = settings.DateFormat switch { "DD/MM/YYYY" => "dd/MM/yyyy", "MM/DD/YYYY" => "MM/dd/yyyy", _ => "yyyy-MM-dd" };
            var g = e.Graphics!;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float y=e.MarginBounds.Top, x=e.MarginBounds.Left, w=e.MarginBounds.Width,
                  r=x+w;

            void line(float yy) => g.DrawLine(pThin,x,yy,r,yy);

            g.DrawString(settings.BusinessName, fBiz, cBlack, new RectangleF(x,y,w,20), sfC); y+=22;
            g.DrawString(settings.Address, fSmall, cGray, new RectangleF(x,y,w,12), sfC); y+=14;
            g.DrawString(Lines("Tel: "+settings.Phone, "BRN: "+settings.BRN), fSmall, cGray, new RectangleF(x,y,w,12), sfC); y+=18;
            g.DrawLine(pTeal,x,y,r,y); y+=8;

            // Title
            var statusColor = lw.Status==LayawayStatuses.Overdue ? cRed : lw.Status==LayawayStatuses.Completed ? cGreen : cTeal;
            g.DrawString("LAYAWAY RECEIPT", new Font("Arial",11,FontStyle.Bold), new SolidBrush(Color.FromArgb(13,148,136)), new RectangleF(x,y,w,18), sfC); y+=18;
            g.DrawString(lw.LayawayNumber, fBold, cBlack, new RectangleF(x,y,w,12), sfC); y+=14;
            g.DrawString(Rp("Status: ", lw.Status), new Font("Arial",9,FontStyle.Bold), new SolidBrush(statusColor), new RectangleF(x,y,w,12), sfC); y+=16;
            g.DrawLine(pThin,x,y,r,y); y+=8;

            // Meta 2-col
            float h = w/2;
            DrawMeta(g,x,x+h,y,h-6,0,fSmall,fNorm,cGray,cBlack,sfL,Lines(
                Rp("Date", lw.LayawayDate.ToString(dateFmt2)),
                Rp("Cashier", cashierName),
                Rp("Customer", lw.CustomerName)));
            DrawMeta(g,x+h+6,r,y,h-6,0,fSmall,fNorm,cGray,cBlack,sfL,Lines(
                Rp("Due Date", lw.DueDate.ToString(dateFmt2)),
                Rp("Deposit", Cur(lw.DepositPaid))));
            y+=56; line(y); y+=4;

            // Items
            g.FillRectangle(new SolidBrush(Color.FromArgb(240,253,250)),x,y,w,22);
            ColsGdi(g,x+2,y,w-4,fBold,cTeal,
                new[]{.45f,.10f,.22f,.22f},new[]{1,0,2,2},"ITEM","Qty","Price","Subtotal");
            y+=24;

            foreach (var item in lw.Items)
            {
                ColsGdi(g,x+2,y,w-4,fNorm,cBlack,
                    new[]{.45f,.10f,.22f,.22f},new[]{0,1,2,2},
                    item.ProductName, $"{item.Quantity:F2}", Cur(item.UnitPrice), Cur(item.Subtotal));
                y+=17;
            }
            line(y); y+=6;

            // Payment summary
            g.FillRectangle(new SolidBrush(Color.FromArgb(240,253,250)),x,y,w,20);
            g.DrawRectangle(new Pen(Color.FromArgb(13,148,136),0.5f),x,y,w,20);
            Row(x+6,y+5,w-12,"Total",Cur(lw.Total),true);
            Row(x+6,y+5+18,w-12,"Minimum Deposit Required",Cur(Math.Round(lw.Total*(lw.MinDepositPct/100m),2)),false,cTeal);
            Row(x+6,y+5+36,w-12,"Deposit Paid",Cur(lw.DepositPaid),false,cGreen);
            Row(x+6,y+5+54,w-12,"Balance Due",Cur(lw.BalanceRemaining),true,cRed);
            y+=76;

            if (!string.IsNullOrWhiteSpace(lw.Notes)){g.DrawString("Notes: "+lw.Notes,fSmall,cGray,new RectangleF(x,y,w,14),sfL);y+=16;}
            y+=6; line(y); y+=6;
            g.DrawString("Grace period: "+settings.GracePeriodDays+" day(s) after due date.", fSmall, cGray, new RectangleF(x,y,w,12), sfC);

        };

        doc.Print();
    }

    private List<string> _lines = new();
}
