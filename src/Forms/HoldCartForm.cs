/*
 * Shows a modal summary of the current cart and, on confirmation, stores it as a held transaction.
 * The constructor builds the whole dialog from the cart list it is given: a header, three summary
 * tiles made by MakeSummaryTile, a read-only grid with one row per cart line, and Hold and Cancel
 * buttons. Pressing Hold serialises the list to JSON with Newtonsoft.Json and passes it to
 * Program.Database.AddHeldCart, along with the cashier id, a time-based label, the line count and
 * the total. It then closes with DialogResult.OK. Cancel or Escape closes with DialogResult.Cancel
 * and saves nothing.
 */
using System.Drawing;
using System.Windows.Forms;
using TelsaBex.Models;
using Newtonsoft.Json;
namespace TelsaBex.Forms;
public class HoldCartForm : Form
{
    /// <summary>
    /// The cart list as passed in; the form reads it for the summary, the grid and the saved JSON,
    /// and never changes it.
    /// </summary>
    private List<CartItem> _cart;
    /// <summary>
    /// Used only as the owner passed to AddHeldCart; the Cashier tile shows the logged-in user's
    /// name instead.
    /// </summary>
    private string _cashierId;
    public HoldCartForm(List<CartItem> cart, string cashierId)
    {
        _cart=cart; _cashierId=cashierId;
        Text="Hold Transaction"; Size=new Size(480,420);
        StartPosition=FormStartPosition.CenterParent;
        BackColor=Color.White; FormBorderStyle=FormBorderStyle.FixedDialog;
        MaximizeBox=false; KeyPreview=true;
        // KeyPreview lets the form see Escape before the focused control does, and setting
        // DialogResult on a modal dialog closes it.
        KeyDown+=(s,e)=>{ if(e.KeyCode==Keys.Escape) DialogResult=DialogResult.Cancel; };

        // Header
        var hdr=new Panel{Dock=DockStyle.Top,Height=70,BackColor=Color.FromArgb(243,156,18)};
        hdr.Controls.Add(new Label{Text="⏸",Font=new Font("Segoe UI",22),ForeColor=Color.White,Location=new Point(20,12),AutoSize=true});
        hdr.Controls.Add(new Label{Text="Hold Transaction",Font=new Font("Segoe UI",16,FontStyle.Bold),ForeColor=Color.White,Location=new Point(65,10),AutoSize=true});
        hdr.Controls.Add(new Label{Text="Save current cart and start a new transaction",Font=new Font("Segoe UI",9),ForeColor=Color.FromArgb(255,230,180),Location=new Point(65,42),AutoSize=true});

        // Summary strip
        var summ=new Panel{Dock=DockStyle.Top,Height=100,BackColor=Color.FromArgb(255,248,235),Padding=new Padding(20,10,20,10)};
        // Count is the number of cart lines, not the sum of quantities: two lines with quantities
        // 3 and 1.5 show 2 items.
        decimal total=_cart.Sum(c=>c.LineTotal); int count=_cart.Count;
        var tbl=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,RowCount=1};
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,34));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33));
        tbl.Controls.Add(MakeSummaryTile("Items",count.ToString(),Color.FromArgb(52,152,219)),0,0);
        tbl.Controls.Add(MakeSummaryTile("Total",$"KES {total:N2}",Color.FromArgb(243,156,18)),1,0);
        tbl.Controls.Add(MakeSummaryTile("Cashier",Program.Auth.CurrentUser?.Username??"",Color.FromArgb(52,73,94)),2,0);
        summ.Controls.Add(tbl);

        // Items list
        var itemsPanel=new Panel{Dock=DockStyle.Fill,Padding=new Padding(15,10,15,10)};
        var dgv=new DataGridView{Dock=DockStyle.Fill,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,
            RowHeadersVisible=false,AllowUserToAddRows=false,ReadOnly=true,
            SelectionMode=DataGridViewSelectionMode.FullRowSelect,Font=new Font("Segoe UI",9),
            AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None,GridColor=Color.FromArgb(240,240,240),
            CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,TabStop=false};
        dgv.Columns.AddRange(new DataGridViewColumn[]{
            new DataGridViewTextBoxColumn{HeaderText="Item",AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,ReadOnly=true},
            new DataGridViewTextBoxColumn{HeaderText="Location",Width=110,ReadOnly=true,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleCenter}},
            new DataGridViewTextBoxColumn{HeaderText="Qty",Width=55,ReadOnly=true,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleCenter}},
            new DataGridViewTextBoxColumn{HeaderText="Total",Width=90,ReadOnly=true,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleRight,Font=new Font("Segoe UI",9,FontStyle.Bold)}}
        });
        dgv.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(243,156,18);dgv.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
        dgv.ColumnHeadersDefaultCellStyle.Font=new Font("Segoe UI",9,FontStyle.Bold);dgv.EnableHeadersVisualStyles=false;
        dgv.ColumnHeadersHeight=32;dgv.RowTemplate.Height=36;
        foreach(var item in _cart)
            dgv.Rows.Add(item.Name,item.LocationName,item.Quantity.ToString("0.##"),$"KES {item.LineTotal:N2}");
        itemsPanel.Controls.Add(dgv);

        // Buttons
        var btnPanel=new Panel{Dock=DockStyle.Bottom,Height=56,BackColor=Color.FromArgb(248,249,250),Padding=new Padding(15,8,15,8)};
        var btns=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};
        btns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,60));
        btns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40));
        var btnHold=new Button{Text="⏸  Hold Transaction",Dock=DockStyle.Fill,Font=new Font("Segoe UI",10,FontStyle.Bold),
            BackColor=Color.FromArgb(243,156,18),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,Margin=new Padding(0,0,6,0)};
        btnHold.FlatAppearance.BorderSize=0;
        btnHold.Click+=(s,e)=>
        {
            // The JSON, count and total are all taken from _cart at click time, so the stored
            // values match the rows shown.
            string json=JsonConvert.SerializeObject(_cart);
            decimal total=_cart.Sum(c=>c.LineTotal);
            // The label is local time to the minute, so a hold made at 14:05 is named Hold 14:05,
            // and two holds made in the same minute get the same label.
            string label=$"Hold {DateTime.Now:HH:mm}";
            Program.Database.AddHeldCart(_cashierId,label,json,_cart.Count,total);
            // OK is the only result that means a hold row was written.
            DialogResult=DialogResult.OK; Close();
        };
        var btnCancel=new Button{Text="Cancel (Esc)",Dock=DockStyle.Fill,Font=new Font("Segoe UI",10),
            BackColor=Color.FromArgb(189,195,199),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand};
        btnCancel.FlatAppearance.BorderSize=0;
        btnCancel.Click+=(s,e)=>{ DialogResult=DialogResult.Cancel; };
        btns.Controls.Add(btnHold,0,0); btns.Controls.Add(btnCancel,1,0);
        btnPanel.Controls.Add(btns);

        // WinForms docks the last added control first, so btnPanel takes the bottom, hdr the top,
        // summ the strip under hdr, and itemsPanel fills what is left; changing this order changes
        // the layout.
        Controls.Add(itemsPanel); Controls.Add(summ); Controls.Add(hdr); Controls.Add(btnPanel);

        // Focus is set once the form is shown, so Enter or Space triggers Hold straight away.
        Shown+=(s,e)=>btnHold.Focus();
    }    private Panel MakeSummaryTile(string label,string value,Color color)
    {
        var pnl=new Panel{Dock=DockStyle.Fill,Margin=new Padding(4),BackColor=Color.White};
        // The border is repainted on every Paint; drawing to Width-1 and Height-1 keeps the right
        // and bottom edges of the 2-pixel pen inside the panel.
        pnl.Paint+=(s,e)=>{ using var pen=new Pen(color,2); e.Graphics.DrawRectangle(pen,0,0,pnl.Width-1,pnl.Height-1); };
        pnl.Controls.Add(new Label{Text=label,Dock=DockStyle.Top,Height=22,Font=new Font("Segoe UI",8),ForeColor=Color.Gray,TextAlign=ContentAlignment.MiddleCenter});
        pnl.Controls.Add(new Label{Text=value,Dock=DockStyle.Fill,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=color,TextAlign=ContentAlignment.MiddleCenter});
        return pnl;
    }
}
