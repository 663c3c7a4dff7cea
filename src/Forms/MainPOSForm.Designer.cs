using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TelsaBex.Forms;
public partial class MainPOSForm : System.Windows.Forms.Form
{
    void InitializeComponent()
    {
        this.Text="SolroVia ERP - POS"; WindowState=System.Windows.Forms.FormWindowState.Maximized; BackColor=Color.FromArgb(240,242,245); MinimumSize=new Size(1100,650); KeyPreview=true; KeyDown+=MainForm_KeyDown;
        if (AppResources.AppIcon!=null) Icon=AppResources.AppIcon;

        var barGray=Color.FromArgb(236,236,236); var barBorder=Color.FromArgb(170,170,170);
        var blueTotal=Color.FromArgb(179,202,227); var blueText=Color.FromArgb(31,60,94);

        var menuBar=new Panel{Dock=System.Windows.Forms.DockStyle.Top,Height=26,BackColor=barGray};
        var menuTable=new TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=6,RowCount=1,Margin=new System.Windows.Forms.Padding(0),Padding=new System.Windows.Forms.Padding(0)};
        menuTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,190));
        menuTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,190));
        menuTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        menuTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,340));
        menuTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,130));
        menuTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,190));
        var menuLeft=MenuCell("Sales",ContentAlignment.MiddleCenter,true);
        var menuAdmin=MenuCell("Admin",ContentAlignment.MiddleCenter,true);
        menuAdmin.Click+=(s,e)=>ShowAdminMenu();
        foreach (Control ctl in menuAdmin.Controls) ctl.Click+=(s,e)=>ShowAdminMenu();
        var locInfo=new Panel{Dock=System.Windows.Forms.DockStyle.Fill,BackColor=barGray,Margin=new System.Windows.Forms.Padding(0)};

        lblDiscInfo=(Label)MenuCell("Discount: 0.00%",ContentAlignment.MiddleLeft,false).Controls[0];

        var statusLabel=MenuCell("1  1  1",ContentAlignment.MiddleRight,false);
        lblStatusTime=(Label)MenuCell(DateTime.Now.ToString("dd-MMM-yy  HH:mm:ss"),ContentAlignment.MiddleRight,false).Controls[0];

        menuTable.Controls.Add(menuLeft,0,0);menuTable.Controls.Add(menuAdmin,1,0);
        menuTable.Controls.Add(locInfo,2,0);menuTable.Controls.Add(lblDiscInfo.Parent!,3,0);
        menuTable.Controls.Add(statusLabel,4,0);menuTable.Controls.Add(lblStatusTime.Parent!,5,0);
        menuBar.Controls.Add(menuTable);

        // Receipts column header
        int qtyWidth=150,priceWidth=170,extWidth=190;
        var receiptHeader=new Panel{Dock=System.Windows.Forms.DockStyle.Top,Height=24,BackColor=Color.Black};
        var receiptHeaderRow=new TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=4,RowCount=1,Margin=new System.Windows.Forms.Padding(0)};
        receiptHeaderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));receiptHeaderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,qtyWidth));
        receiptHeaderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,priceWidth));receiptHeaderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,extWidth));
        Label ReceiptHeaderLabel(string t,ContentAlignment a)=>new Label{Text=t,Dock=System.Windows.Forms.DockStyle.Fill,ForeColor=Color.White,Font=new Font("Segoe UI",11,System.Drawing.FontStyle.Bold),TextAlign=a,Padding=new System.Windows.Forms.Padding(10,0,12,0)};
        Control MenuCell(string t,ContentAlignment a,bool bold)
        {
            var p=new Panel{Dock=System.Windows.Forms.DockStyle.Fill,BackColor=barGray,Margin=new System.Windows.Forms.Padding(0),Padding=new System.Windows.Forms.Padding(1)};
            p.Paint+=(s,pe)=>{using var pen=new Pen(barBorder);pe.Graphics.DrawRectangle(pen,0,0,p.Width-1,25);};
            p.Controls.Add(new Label{Text=t,Dock=System.Windows.Forms.DockStyle.Top,Height=24,TextAlign=a,ForeColor=Color.FromArgb(40,40,40),Font=new Font("Segoe UI",9,bold?FontStyle.Bold:FontStyle.Regular),Padding=new System.Windows.Forms.Padding(6,0,6,0)});
            return p;
        }
        Control SummaryCell(string cap,out Label v)
        {
            var p=new Panel{Height=82,Dock=System.Windows.Forms.DockStyle.Fill,BackColor=blueTotal,Margin=new System.Windows.Forms.Padding(2)};
            v=new Label{Text="Ksh0.00",Dock=System.Windows.Forms.DockStyle.Fill,ForeColor=blueText,Font=new Font("Segoe UI",22,FontStyle.Bold),TextAlign=ContentAlignment.MiddleRight,Padding=new System.Windows.Forms.Padding(0,0,12,0)};
            p.Controls.Add(v);
            p.Controls.Add(new Label{Text=cap,Dock=System.Windows.Forms.DockStyle.Top,Height=24,ForeColor=blueText,Font=new Font("Segoe UI",10,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft,Padding=new System.Windows.Forms.Padding(10,0,0,0)});
            return p;
        }
        receiptHeaderRow.Controls.Add(ReceiptHeaderLabel("Description",ContentAlignment.MiddleLeft),0,0);
        receiptHeaderRow.Controls.Add(ReceiptHeaderLabel("Quantity",ContentAlignment.MiddleRight),1,0);
        receiptHeaderRow.Controls.Add(ReceiptHeaderLabel("Price",ContentAlignment.MiddleRight),2,0);
        receiptHeaderRow.Controls.Add(ReceiptHeaderLabel("Extended",ContentAlignment.MiddleRight),3,0);
        receiptHeader.Controls.Add(receiptHeaderRow);

        // Receipt body
        var receiptBody=new Panel{Dock=System.Windows.Forms.DockStyle.Top,Height=150,BackColor=Color.Black};
        dgvReceipt=new DataGridView{Dock=System.Windows.Forms.DockStyle.Fill,BackgroundColor=Color.Black,BorderStyle=BorderStyle.None,RowHeadersVisible=false,ColumnHeadersVisible=false,
            AllowUserToAddRows=false,AllowUserToResizeRows=false,AllowUserToResizeColumns=false,ReadOnly=true,
            SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,ScrollBars=ScrollBars.Vertical,GridColor=Color.Black,
            CellBorderStyle=DataGridViewCellBorderStyle.None,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None,
            EnableHeadersVisualStyles=false};
        var recFont=new Font("Consolas",13,FontStyle.Regular);
        var greenTxt=Color.FromArgb(120,210,120);
        dgvReceipt.DefaultCellStyle.BackColor=Color.Black;dgvReceipt.DefaultCellStyle.ForeColor=greenTxt;
        dgvReceipt.DefaultCellStyle.SelectionBackColor=Color.Black;dgvReceipt.DefaultCellStyle.SelectionForeColor=greenTxt;dgvReceipt.DefaultCellStyle.Font=recFont;
        dgvReceipt.RowTemplate.Height=26;
        dgvReceipt.Columns.AddRange(new DataGridViewColumn[]{
            new DataGridViewTextBoxColumn{Name="rDesc",AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,FillWeight=100,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleLeft,Padding=new System.Windows.Forms.Padding(10,0,0,0)}},
            new DataGridViewTextBoxColumn{Name="rQty",Width=qtyWidth,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleRight}},
            new DataGridViewTextBoxColumn{Name="rPrice",Width=priceWidth,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleRight}},
            new DataGridViewTextBoxColumn{Name="rExt",Width=extWidth,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleRight,Padding=new System.Windows.Forms.Padding(0,0,12,0)}}
        });
        receiptBody.Controls.Add(dgvReceipt);

        // Search area
        var searchPanel=new Panel{Dock=System.Windows.Forms.DockStyle.Top,Height=54,BackColor=Color.White};
        var searchRow=new TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=new System.Windows.Forms.Padding(0),Padding=new System.Windows.Forms.Padding(10,9,10,9)};
        searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,130));
        txtSearch=new TextBox{Dock=System.Windows.Forms.DockStyle.Fill,Font=new Font("Segoe UI",13),BorderStyle=BorderStyle.FixedSingle,
            PlaceholderText="Scan Item Lookup Code or press F2 for product list...",BackColor=Color.FromArgb(248,249,250),Margin=new System.Windows.Forms.Padding(0,0,8,0)};
        txtSearch.TextChanged+=TxtSearch_TextChanged; txtSearch.KeyDown+=TxtSearch_KeyDown;
        var btnReceiptList=new Button{Text="🔍  Lookup",Dock=System.Windows.Forms.DockStyle.Fill,
            Font=new Font("Segoe UI",10,FontStyle.Bold),BackColor=Color.FromArgb(52,152,219),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,
            Cursor=Cursors.Hand,Margin=new System.Windows.Forms.Padding(0)};
        btnReceiptList.FlatAppearance.BorderSize=0;
        btnReceiptList.Click+=(s,e)=>{using var f=new Forms.ReportsForm();f.ShowDialog();if(f.ReconcileNeeded&&_currentTxnId==null)AutoReconcileEmptyTxns();FocusSearch();};
        searchRow.Controls.Add(txtSearch,0,0);searchRow.Controls.Add(btnReceiptList,1,0);
        searchPanel.Controls.Add(searchRow);

        // Main area: cart on the left, side panel on the right
        var mainArea=new Panel{Dock=System.Windows.Forms.DockStyle.Fill,BackColor=Color.White};
        var sidePanel=new Panel{Dock=System.Windows.Forms.DockStyle.Right,Width=330,BackColor=Color.White};

        // Location selector header
        var locHdr=new Panel{Dock=System.Windows.Forms.DockStyle.Top,Height=36,BackColor=Color.FromArgb(240,244,249)};
        var locDot=new Panel{Width=12,Height=12,BackColor=blueText,Location=new Point(12,12)};
        locDot.Paint+=(s,pe)=>
        {
            using var dotBrush=new SolidBrush(blueText);
            pe.Graphics.FillEllipse(dotBrush,0,0,11,11);
        };
        var locLbl=new Label{Text="Select Location",Font=new Font("Segoe UI",9,FontStyle.Bold),ForeColor=blueText,Location=new Point(30,10),AutoSize=true};
        var locReq=new Label{Text="REQUIRED",Font=new Font("Segoe UI",7,FontStyle.Bold),ForeColor=Color.White,BackColor=Color.FromArgb(84,110,145),Location=new Point(150,10),Size=new Size(70,18),TextAlign=ContentAlignment.MiddleCenter};
        locHdr.Controls.AddRange(new Control[]{locDot,locLbl,locReq});
        pnlLocations=new Panel{Dock=System.Windows.Forms.DockStyle.Top,Height=70,BackColor=Color.FromArgb(247,250,253),AutoScroll=false,Padding=new System.Windows.Forms.Padding(8,8,8,8)};
        var pnlLocSel=new Panel{Name="pnlLocSel",Dock=System.Windows.Forms.DockStyle.Top,Height=30,BackColor=Color.FromArgb(224,235,247),Visible=false,Padding=new System.Windows.Forms.Padding(10,5,10,5)};
        var lblLocSel=new Label{Name="lblLocSel",Text="",Font=new Font("Segoe UI",9,FontStyle.Bold),ForeColor=blueText,Dock=System.Windows.Forms.DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};
        pnlLocSel.Controls.Add(lblLocSel);

        // Totals block: column labels and amounts are separate columns
        var pnlTotals=new TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Top,Height=34,ColumnCount=2,RowCount=1,BackColor=Color.White,Padding=new System.Windows.Forms.Padding(12,6,12,0)};
        pnlTotals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,55));
        pnlTotals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,45));
        pnlTotals.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        void TotalsRow(int row,string cap,ref Label v,Color c)
        {
            pnlTotals.Controls.Add(new Label{Text=cap,Dock=System.Windows.Forms.DockStyle.Fill,ForeColor=c,Font=new Font("Segoe UI",9),TextAlign=ContentAlignment.MiddleLeft},0,row);
            v=new Label{Text="KES 0.00",Dock=System.Windows.Forms.DockStyle.Fill,ForeColor=c,Font=new Font("Segoe UI",9,FontStyle.Bold),TextAlign=ContentAlignment.MiddleRight};
            pnlTotals.Controls.Add(v,1,row);
        }

        lblSubtotalVal=new Label();lblVatVal=new Label();
        TotalsRow(0,"Discount:",ref lblDiscountVal,Color.FromArgb(84,110,145));

        // Divider above totals
        var divider=new Panel{Dock=System.Windows.Forms.DockStyle.Top,Height=1,BackColor=Color.FromArgb(220,228,236)};
        // Primary CTA
        var action=new Panel{Dock=System.Windows.Forms.DockStyle.Bottom,Height=110,BackColor=Color.White,Padding=new System.Windows.Forms.Padding(8,8,8,6)};
        var btnPay=new Button{Text="💳  PAYMENT (Enter)",Dock=System.Windows.Forms.DockStyle.Top,Height=44,Font=new Font("Segoe UI",11,FontStyle.Bold),BackColor=blueText,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand};
        btnPay.FlatAppearance.BorderSize=0;btnPay.Click+=BtnPay_Click;
        var actionGrid=new TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Top,Height=40,ColumnCount=2,RowCount=1,Margin=new System.Windows.Forms.Padding(0,6,0,0)};
        actionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,55));actionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,45));
        var btnQuickCash=new Button{Text="💵  QUICK CASH",Dock=System.Windows.Forms.DockStyle.Fill,Font=new Font("Segoe UI",9,FontStyle.Bold),BackColor=Color.FromArgb(84,110,145),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,Margin=new System.Windows.Forms.Padding(0,0,3,0)};
        btnQuickCash.FlatAppearance.BorderSize=0;btnQuickCash.Click+=BtnQuickCash_Click;
        var btnVoid=new Button{Text="🗑  VOID",Dock=System.Windows.Forms.DockStyle.Fill,Font=new Font("Segoe UI",9),BackColor=Color.FromArgb(226,232,238),ForeColor=blueText,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,Margin=new System.Windows.Forms.Padding(3,0,0,0)};
        btnVoid.FlatAppearance.BorderSize=0;btnVoid.Click+=BtnVoid_Click;
        actionGrid.Controls.Add(btnQuickCash,0,0);actionGrid.Controls.Add(btnVoid,1,0);
        action.Controls.Add(actionGrid);action.Controls.Add(btnPay);

        // Customer row
        var custRow=new TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Bottom,Height=38,ColumnCount=2,RowCount=1,BackColor=Color.FromArgb(248,249,250),Padding=new System.Windows.Forms.Padding(8,5,8,5)};
        custRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));custRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,90));
        var lblCustInfo=new Label{Name="lblCustInfo",Text="No customer selected",Font=new Font("Segoe UI",8),ForeColor=Color.FromArgb(127,140,141),Dock=System.Windows.Forms.DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};
        var btnAddCust=new Button{
            Text="+ Customer",Dock=System.Windows.Forms.DockStyle.Fill,Font=new Font("Segoe UI",8),
            BackColor=Color.FromArgb(84,110,145),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand};
        btnAddCust.FlatAppearance.BorderSize=0;
        btnAddCust.Click+=(s,e)=>{ SelectCustomer(); };
        custRow.Controls.Add(lblCustInfo,0,0);custRow.Controls.Add(btnAddCust,1,0);
        var custRegBar=new Panel{Dock=System.Windows.Forms.DockStyle.Bottom,Height=26,BackColor=Color.FromArgb(26,35,47)};
        lblRegInfo=new Label{Text=(_settings.RegisterName.Length>0?_settings.RegisterName:"Register 1")+"  •  "+_settings.BranchName,Dock=System.Windows.Forms.DockStyle.Left,AutoSize=true,ForeColor=Color.FromArgb(200,200,200),Font=new Font("Segoe UI",8),Padding=new System.Windows.Forms.Padding(8,5,0,0)};
        var userLbl=new Label{Text="👤 "+Program.Auth.CurrentUser?.FullName,Dock=System.Windows.Forms.DockStyle.Right,AutoSize=true,ForeColor=Color.FromArgb(200,200,200),Font=new Font("Segoe UI",8),Padding=new System.Windows.Forms.Padding(0,5,8,0)};
        custRegBar.Controls.Add(lblRegInfo);custRegBar.Controls.Add(userLbl);

        // Side panel dock stack: first added sits lowest
        sidePanel.Controls.Add(action);
        sidePanel.Controls.Add(custRegBar);
        sidePanel.Controls.Add(custRow);
        sidePanel.Controls.Add(divider);
        sidePanel.Controls.Add(pnlTotals);
        sidePanel.Controls.Add(pnlLocSel);
        sidePanel.Controls.Add(pnlLocations);
        sidePanel.Controls.Add(locHdr);

        // Cart grid
        var cartPanel=new Panel{Dock=System.Windows.Forms.DockStyle.Fill,BackColor=Color.White};
        dgvCart=new DataGridView{Dock=System.Windows.Forms.DockStyle.Fill,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,
            RowHeadersVisible=false,AllowUserToAddRows=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None,Font=new Font("Segoe UI",9),
            GridColor=Color.FromArgb(225,232,240),CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,Visible=false,ReadOnly=false};
        dgvCart.Columns.AddRange(new DataGridViewColumn[]{
            new DataGridViewTextBoxColumn{Name="Name",HeaderText="Item Lookup Code / Description",AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,FillWeight=100,ReadOnly=true,DefaultCellStyle=new DataGridViewCellStyle{Padding=new System.Windows.Forms.Padding(8,0,0,0),Font=new Font("Segoe UI",9,FontStyle.Bold)}},
            new DataGridViewTextBoxColumn{Name="Loc",HeaderText="Loc",Width=110,ReadOnly=true,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleCenter}},
            new DataGridViewTextBoxColumn{Name="Price",HeaderText="Price",Width=110,ReadOnly=true,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleRight}},
            new DataGridViewTextBoxColumn{Name="Qty",HeaderText="Quantity",Width=80,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleCenter}},
            new DataGridViewTextBoxColumn{Name="Total",HeaderText="Extended",Width=120,ReadOnly=true,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold)}},
            new DataGridViewButtonColumn{Name="Del",HeaderText="",Width=42,Text="✕",UseColumnTextForButtonValue=true}
        });
        dgvCart.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None;
        foreach(DataGridViewColumn c in dgvCart.Columns)c.SortMode=DataGridViewColumnSortMode.NotSortable; // rows stay in cart order: every handler indexes _cart by row
        dgvCart.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(230,235,242);
        dgvCart.ColumnHeadersDefaultCellStyle.ForeColor=Color.FromArgb(40,50,65);
        dgvCart.ColumnHeadersDefaultCellStyle.Font=new Font("Segoe UI",9,FontStyle.Bold);
        dgvCart.ColumnHeadersDefaultCellStyle.SelectionBackColor=Color.FromArgb(230,235,242);
        dgvCart.ColumnHeadersHeight=30;dgvCart.EnableHeadersVisualStyles=false;dgvCart.RowTemplate.Height=30;
        dgvCart.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(245,248,251);
        dgvCart.CellEndEdit+=DgvCart_CellEndEdit; dgvCart.CellClick+=DgvCart_CellClick;
        dgvCart.KeyDown+=(s,e)=>{ if(e.KeyCode==System.Windows.Forms.Keys.F2){e.Handled=true;e.SuppressKeyPress=true;ShowProductBrowser(null);} };
        var pnlEmpty=new Panel{Name="pnlEmpty",Dock=System.Windows.Forms.DockStyle.Fill,BackColor=Color.White};
        var lblEmpty=new Label{Text="🛒\r\n\r\nTransaction is empty.\r\nSelect a location and press F2 to browse products.",Font=new Font("Segoe UI",11),ForeColor=Color.FromArgb(189,195,199),Dock=System.Windows.Forms.DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter};
        pnlEmpty.Controls.Add(lblEmpty);
        cartPanel.Controls.Add(dgvCart);cartPanel.Controls.Add(pnlEmpty);
        mainArea.Controls.Add(cartPanel);mainArea.Controls.Add(sidePanel);

        // Summary row (Sub Total / VAT / Total)
        var summaryBar=new Panel{Dock=System.Windows.Forms.DockStyle.Bottom,Height=90,BackColor=Color.White};
        var summaryRow=new TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=3,RowCount=1,Margin=new System.Windows.Forms.Padding(0),Padding=new System.Windows.Forms.Padding(2,2,2,2)};
        summaryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.34f));summaryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.33f));summaryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.33f));
        var pSub=SummaryCell("Sub Total",out lblBlueSub);var pVat=SummaryCell("VAT",out lblBlueVat);
        var pTotal=SummaryCell("Total",out lblBlueTotal);lblTotalVal=lblBlueTotal;
        summaryRow.Controls.Add(pSub,0,0);summaryRow.Controls.Add(pVat,1,0);summaryRow.Controls.Add(pTotal,2,0);
        summaryBar.Controls.Add(summaryRow);

        // F-key keypad
        var fkeyPanel=new Panel{Dock=System.Windows.Forms.DockStyle.Bottom,Height=120,BackColor=Color.FromArgb(248,249,250)};
        var fkeyTable=new TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=6,RowCount=2,Padding=new System.Windows.Forms.Padding(2),Margin=new System.Windows.Forms.Padding(0)};
        for(int c=0;c<6;c++)fkeyTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,16.666666f));
        for(int r=0;r<2;r++)fkeyTable.RowStyles.Add(new RowStyle(SizeType.Percent,50f));
        // Base F1-F12, and shift extensions F10/F11
        fkeyDefs=new[]{("F1","Help",1),("F2","Products",2),("F3","Hold",3),("F4","Recall",4),
            ("F5","Close Shift",5),("F6","Disc",6),("F7","Cust",7),("F8","Return",8),
            ("F9","Logout",9),("F10","Drawer",10),("F11","Suspend",11),("F12","Total",12)};
        shiftFkeyDefs=new Dictionary<int,string>{{10,"Quote"},{11,"Layaway"}};
        bool shiftActive=false;
        fkPanels=new List<(Panel,int)>();
        foreach(var (_,desc,fnum)  in fkeyDefs)
        {
            var fText=desc;var fNum=fnum;
            var btn=new Panel{Dock=System.Windows.Forms.DockStyle.Fill,Margin=new System.Windows.Forms.Padding(2),BackColor=System.Drawing.Color.White,Cursor=Cursors.Hand,Tag=(fNum,fText,false)};
            btn.Paint+=(s,pe)=>{var p=(Panel)s!;var (fn,tx,active)=((int,string,bool))p.Tag!;
                pe.Graphics.Clear(p.BackColor);
                pe.Graphics.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAlias;
                using(var pen=new Pen(active?System.Drawing.Color.FromArgb(13,148,136):System.Drawing.Color.FromArgb(200,200,200),active?2:1))
                { pe.Graphics.DrawRectangle(pen,0,0,p.Width-1,p.Height-1);
                  string key=active?("⇧F"+fn):("F"+fn);
                  var col=active?Color.White:Color.FromArgb(40,40,40);
                  using var ft=active?new Font("Segoe UI",8.5f,System.Drawing.FontStyle.Bold):new Font("Segoe UI",8.5f,System.Drawing.FontStyle.Regular);
                  using var br=new SolidBrush(col);using var sf=new StringFormat{Alignment=StringAlignment.Near,LineAlignment=StringAlignment.Center};
                  pe.Graphics.DrawString(key+": "+tx,ft,br,new RectangleF(4,0,p.Width-4,p.Height),sf); }};
            btn.MouseEnter+=(s,e)=>{var p=(Panel)s!;if(!((( int,string,bool))p.Tag!).Item3)p.BackColor=Color.FromArgb(240,244,250);p.Invalidate();};
            btn.MouseLeave+=(s,e)=>{var p=(Panel)s!;if(!(((int,string,bool))p.Tag!).Item3)p.BackColor=Color.White;p.Invalidate();};
            btn.Click+=FKey_Click;
            fkPanels.Add((btn,fNum));
            fkeyTable.Controls.Add(btn);
        }

        // Shift+F10..F12 switch the keypad to the alternate labels
        KeyDown+=(s,e)=>
        {
            bool changed=false;
            if(e.KeyCode==Keys.F10&&e.Shift){shiftActive=true;changed=true;  ShowShiftLabels();}
            if((e.KeyCode==Keys.F11||e.KeyCode==Keys.F12)&&e.Shift){shiftActive=true;changed=true;  ShowShiftLabels();}
            if((e.KeyCode==Keys.F11||e.KeyCode==Keys.F12)&&!e.Shift){shiftActive=false;changed=true;}
            if(changed)foreach(var (p,fn)  in fkPanels)
            {
                bool active=(fn>=10&&shiftActive);
                p.BackColor=active?Color.FromArgb(13,148,136):Color.White;
                string label=active && shiftFkeyDefs.TryGetValue(fn,out var sd) ? sd : fkeyDefs.First(d=>d.Number==fn).Label;
                p.Tag=(fn,label,active);
                p.Invalidate();
            }
        };

        KeyUp+=(s,e)=>{ if(e.KeyCode==Keys.F10||e.KeyCode==Keys.F11||e.KeyCode==Keys.F12){if(!e.Shift){shiftActive=false;}}};
        fkeyPanel.Controls.Add(fkeyTable);

        // Status bar
        var statusBar=new Panel{Dock=System.Windows.Forms.DockStyle.Bottom,Height=26,BackColor=Color.FromArgb(26,35,47)};
        var stLayout=new TableLayoutPanel{Dock=System.Windows.Forms.DockStyle.Fill,ColumnCount=5,RowCount=1,Margin=new System.Windows.Forms.Padding(0),Padding=new System.Windows.Forms.Padding(5,0,5,0)};
        stLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,34));
        stLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,16));
        stLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,30));
        stLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,90));
        stLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,36));
        lblStatusTx=new Label{Text="No Transaction",Font=new Font("Segoe UI",8),ForeColor=Color.FromArgb(127,140,141),Dock=System.Windows.Forms.DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};
        lblStatusOnline=new Label{Text="● Online",Font=new Font("Segoe UI",8),ForeColor=Color.FromArgb(39,174,96),Dock=System.Windows.Forms.DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};
        var userStLbl=new Label{Text="👤 "+Program.Auth.CurrentUser?.Username,Font=new Font("Segoe UI",8),ForeColor=Color.FromArgb(127,140,141),Dock=System.Windows.Forms.DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter};
        var btnUnsynced=new Button{Name="btnUnsynced",Text="↺  Sync",Font=new Font("Segoe UI",8,FontStyle.Bold),ForeColor=Color.FromArgb(243,156,18),BackColor=Color.FromArgb(40,50,60),FlatStyle=FlatStyle.Flat,Dock=System.Windows.Forms.DockStyle.Fill,Cursor=Cursors.Hand,Margin=new System.Windows.Forms.Padding(2,3,2,3)};
        btnUnsynced.FlatAppearance.BorderColor=Color.FromArgb(243,156,18);btnUnsynced.FlatAppearance.BorderSize=1;
        btnUnsynced.Click+=async delegate{ try{await SyncAndShowUnsyncedAsync(btnUnsynced);RefreshUnsyncedButton();}catch{} };
        var btnConfig=new Button{Text="⚙",Font=new Font("Segoe UI",11),ForeColor=Color.FromArgb(127,140,141),BackColor=Color.Transparent,FlatStyle=FlatStyle.Flat,Dock=System.Windows.Forms.DockStyle.Fill,Cursor=Cursors.Hand,Margin=new System.Windows.Forms.Padding(2,2,2,2)};
        btnConfig.FlatAppearance.BorderSize=0;
        btnConfig.Click+=OnSettingsClick;

        stLayout.Controls.Add(lblStatusTx,0,0);
        stLayout.Controls.Add(lblStatusOnline,1,0);
        stLayout.Controls.Add(userStLbl,2,0);
        stLayout.Controls.Add(btnUnsynced,3,0);
        stLayout.Controls.Add(btnConfig,4,0);
        statusBar.Controls.Add(stLayout);

        // Form dock stack: first added is laid out last
        Controls.Add(mainArea);
        Controls.Add(summaryBar);
        Controls.Add(fkeyPanel);
        Controls.Add(searchPanel);
        Controls.Add(receiptBody);
        Controls.Add(receiptHeader);
        Controls.Add(statusBar);
        Controls.Add(menuBar);

        tmrClock=new System.Windows.Forms.Timer{Interval=1000}; tmrClock.Tick+=(s,e)=>lblStatusTime.Text=DateTime.Now.ToString("dd-MMM-yy  HH:mm:ss"); tmrClock.Start();
        tmrStatus=new System.Windows.Forms.Timer{Interval=20000};tmrStatus.Tick+=(s,e)=>{_=UpdateOnlineStatus();RefreshCustBar();}; tmrStatus.Tick+=(s,e)=> RefreshUnsyncedButton(); tmrStatus.Start();
    }
}
