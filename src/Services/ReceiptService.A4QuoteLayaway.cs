/*
 * Prints a quotation or a layaway record on A4 paper to a named printer through System.Drawing
 * printing. Each print method creates its fonts, brushes, pens and string formats, passes them to
 * a page object whose OnPrintPage handler does the drawing, and then calls Print.
 * UsePrinterPageUnits is called before that handler is attached, so on Mono its unit setup runs
 * first on every page. The print methods own every drawing object and release them only after
 * Print returns or throws.
 */
using System.Net.Sockets;
using TelsaBex.Models;
using System.Drawing;
using System.Drawing.Printing;
using QRCoder;

namespace TelsaBex.Services;

public partial class ReceiptService
{
    /// <summary>
    /// The page object only borrows the drawing objects created here, so they must stay alive until
    /// Print has rendered every page; the finally block then disposes all of them.
    /// </summary>
    private void PrintQuoteGdi(QuoteRecord quote, AppSettings settings,
        string cashierName, string printerName)
    {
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
        // PaperSize is measured in hundredths of an inch, so 827 by 1169 is 8.27 by 11.69 inches
        // (A4), and the margins are half an inch at the sides and 0.45 inch at top and bottom.
        doc.DefaultPageSettings.PaperSize = new PaperSize("A4",827,1169);
        doc.DefaultPageSettings.Margins = new Margins(50,50,45,45);
        doc.DefaultPageSettings.Landscape = false;

        var page = new QuotationPage{quote=quote,settings=settings,cashierName=cashierName,
            fBizName=fBizName,fBizSub=fBizSub,fDocTitle=fDocTitle,fSection=fSection,fNorm=fNorm,fBold=fBold,fSmall=fSmall,fTotLbl=fTotLbl,fGrandTot=fGrandTot,
            brNavy=brNavy,brNavySub=brNavySub,brGold=brGold,brWhite=brWhite,brAlt=brAlt,brLabel=brLabel,brDark=brDark,brRed=brRed,
            pNavy=pNavy,pBorder=pBorder,pGold=pGold,sfL=sfL,sfR=sfR,sfC=sfC};
        // Events run their handlers in the order they were added, so this call has to come before
        // the next line for the unit setup to run before the page draws.
        UsePrinterPageUnits(doc);
        doc.PrintPage += page.OnPrintPage;

        // Print renders all pages before it returns, which is why disposing in the finally block
        // cannot pull resources out from under the renderer.
        try { doc.Print(); }
        finally
        {
            fBizName.Dispose(); fBizSub.Dispose(); fDocTitle.Dispose(); fSection.Dispose();
            fNorm.Dispose(); fBold.Dispose(); fSmall.Dispose(); fTotLbl.Dispose(); fGrandTot.Dispose();
            brNavy.Dispose(); brNavySub.Dispose(); brGold.Dispose(); brWhite.Dispose();
            brAlt.Dispose(); brLabel.Dispose(); brDark.Dispose(); brRed.Dispose();
            pNavy.Dispose(); pBorder.Dispose(); pGold.Dispose();
            sfL.Dispose(); sfR.Dispose(); sfC.Dispose();
        }
    }

    private void PrintLayawayGdi(LayawayRecord lw, AppSettings settings,
        string cashierName, string printerName)
    {
        // These margins are tighter than the quote's: 0.4 inch at the sides and 0.36 inch at top
        // and bottom.
        var doc = new PrintDocument
        {
            PrinterSettings = { PrinterName = printerName },
            DefaultPageSettings = { PaperSize = new PaperSize("A4",827,1169), Margins = new Margins(40,40,36,36) }
        };

        // Using declarations dispose these objects when the method exits, after Print returns or
        // throws, so no try/finally is needed here.
        using var fBiz    = new Font("Arial",13,FontStyle.Bold);
        using var fNorm   = new Font("Arial",9);
        using var fBold   = new Font("Arial",9,FontStyle.Bold);
        using var fSmall  = new Font("Arial",8);
        using var fMono   = new Font("Courier New",8.5f);
        using var sfC = new StringFormat{Alignment=StringAlignment.Center};
        using var sfL = new StringFormat{Alignment=StringAlignment.Near};
        using var sfR = new StringFormat{Alignment=StringAlignment.Far};
        using var cBlack = new SolidBrush(Color.FromArgb(15,23,42));
        using var cGray  = new SolidBrush(Color.FromArgb(100,116,139));
        using var cTeal  = new SolidBrush(Color.FromArgb(13,148,136));
        using var cRed   = new SolidBrush(Color.FromArgb(220,38,38));
        using var cGreen = new SolidBrush(Color.FromArgb(22,163,74));
        using var pThin  = new Pen(Color.FromArgb(200,200,200),0.5f);
        using var pTeal  = new Pen(Color.FromArgb(13,148,136),1.5f);

        var page = new LayawayPage{lw=lw,settings=settings,cashierName=cashierName,fBiz=fBiz,fNorm=fNorm,fBold=fBold,fSmall=fSmall,
            sfC=sfC,sfL=sfL,sfR=sfR,cBlack=cBlack,cGray=cGray,cTeal=cTeal,cRed=cRed,cGreen=cGreen,pThin=pThin,pTeal=pTeal};
        UsePrinterPageUnits(doc);
        doc.PrintPage += page.OnPrintPage;

        doc.Print();
    }

    private List<string> _lines = new();

    // Called before each page renderer is hooked. Under Mono, libgdiplus converts shapes from the default page
    // unit (hundredths of an inch) to the PostScript page's points but draws text unconverted, at screen size, and
    // leaves out text laid out in a rectangle. At 72 dpi a pixel is a point, and pixels scaled to hundredths keep
    // text, shapes and font heights in step. The page keeps its Graphics from one page to the next there, so the
    // transform is set, not added to.
    internal static void UsePrinterPageUnits(PrintDocument doc)
    {
        // Type.GetType returns null unless the Mono runtime type exists, so on other runtimes the
        // document is left unchanged.
        if (Type.GetType("Mono.Runtime") == null) return;
        doc.DefaultPageSettings.PrinterResolution = new PrinterResolution { Kind = PrinterResolutionKind.Custom, X = 72, Y = 72 };
        doc.PrintPage += (s, e) =>
        {
            // With a 72 dpi resolution, one pixel is 1/72 inch.
            e.Graphics.PageUnit = GraphicsUnit.Pixel;
            e.Graphics.ResetTransform();
            // A 0.72 scale maps 100 units to 72 pixels, which is one inch, so drawing code can
            // keep using hundredths of an inch: the 827-unit page width becomes about 595 pixels.
            // Without the reset, the second page would be scaled by 0.72 × 0.72 = 0.5184.
            e.Graphics.ScaleTransform(0.72f, 0.72f);
        };
    }
}
