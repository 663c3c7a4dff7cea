/*
 * Builds a fixed-size dialog that lists keyboard shortcuts in a read-only, two-column grid, with a
 * dark header above and a footer holding one Close button. The shortcut table is fixed text, and
 * nothing here binds those keys to any action. Escape, F1 or the Close button set DialogResult to
 * OK, which ends the dialog when it is shown modally.
 */
using System.Drawing;
using System.Windows.Forms;
namespace TelsaBex.Forms;
public class HelpForm : Form
{
    public HelpForm()
    {
        Text="Help — Keyboard Shortcuts"; Size=new Size(460,560);
        StartPosition=FormStartPosition.CenterParent;
        BackColor=Color.White; FormBorderStyle=FormBorderStyle.FixedDialog;
        MaximizeBox=false; MinimizeBox=false; KeyPreview=true;
        // KeyPreview lets the form see these keys before the grid or button does, and setting
        // DialogResult on a modally shown form closes it.
        KeyDown+=(s,e)=>{ if(e.KeyCode==Keys.Escape||e.KeyCode==Keys.F1) DialogResult=DialogResult.OK; };

        // Header
        var hdr=new Panel{Dock=DockStyle.Top,Height=60,BackColor=Color.FromArgb(44,62,80)};
        hdr.Controls.Add(new Label{Text="❓  Keyboard Shortcuts",Font=new Font("Segoe UI",14,FontStyle.Bold),ForeColor=Color.White,Location=new Point(18,15),AutoSize=true});

        // Key list
        var keys=new[]{("F1","Help"),("F2","Product list"),("F3","Hold transaction"),("F4","Recall held transaction"),
            ("F5","Close shift (X / Z report)"),("F6","Discount"),("F7","Select customer"),("F8","Return / refund"),
            ("F9","Logout"),("F10","Cash drawer (in / out / float)"),("F11","Suspend (hold) transaction"),("F12","Payment"),
            ("⇧ F10","Quotation"),("⇧ F11","Layaway"),("Enter","Add scanned item, or pay when the search box is empty"),("Esc","Clear the cart")};
        // With no headers, read-only cells and no tab stop, the grid is display-only and keyboard
        // focus stays on the Close button.
        var dgv=new DataGridView{Dock=DockStyle.Fill,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,
            RowHeadersVisible=false,ColumnHeadersVisible=false,AllowUserToAddRows=false,ReadOnly=true,
            SelectionMode=DataGridViewSelectionMode.FullRowSelect,Font=new Font("Segoe UI",10),
            GridColor=Color.FromArgb(240,240,240),CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal,TabStop=false};
        dgv.Columns.AddRange(new DataGridViewColumn[]{
            new DataGridViewTextBoxColumn{Width=80,DefaultCellStyle=new DataGridViewCellStyle{Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=Color.FromArgb(31,60,94),Alignment=DataGridViewContentAlignment.MiddleCenter}},
            new DataGridViewTextBoxColumn{AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill}
        });
        dgv.RowTemplate.Height=26;
        // Each tuple becomes one row, with the key in the narrow bold centred column and the
        // description in the fill column.
        foreach(var (k,d) in keys) dgv.Rows.Add(k,d);
        var listPanel=new Panel{Dock=DockStyle.Fill,Padding=new Padding(15,10,15,10)};
        listPanel.Controls.Add(dgv);

        // Buttons
        var btnPanel=new Panel{Dock=DockStyle.Bottom,Height=56,BackColor=Color.FromArgb(248,249,250),Padding=new Padding(15,8,15,8)};
        var btnClose=new Button{Text="Close",Dock=DockStyle.Right,Width=130,Font=new Font("Segoe UI",10,FontStyle.Bold),
            BackColor=Color.FromArgb(44,62,80),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand};
        btnClose.FlatAppearance.BorderSize=0;
        btnClose.Click+=(s,e)=>{ DialogResult=DialogResult.OK; };
        btnPanel.Controls.Add(btnClose);

        // Docking is resolved from the last-added control backwards, so the header and footer
        // claim their edges first and the fill panel takes the middle that remains.
        Controls.Add(listPanel); Controls.Add(hdr); Controls.Add(btnPanel);
        // With Close focused once the dialog appears, pressing Enter closes it.
        Shown+=(s,e)=>btnClose.Focus();
    }
}
