/*
 * Lists the held transactions that Program.Database returns for one cashier id and lets the user
 * restore or discard one. LoadHolds fills _holds and the grid together, tags each row with its
 * hold id, and switches between the grid and an empty-list label. RecallSelected and the Discard
 * handler both map the selected row back to _holds through that tag before touching the database.
 * A successful recall reads the stored JSON, deserialises it into RecalledCart, deletes the hold
 * and closes with DialogResult.OK; every other way out leaves RecalledCart null.
 */
using System.Drawing;
using System.Windows.Forms;
using TelsaBex.Models;
using Newtonsoft.Json;
namespace TelsaBex.Forms;
public class RecallCartForm : Form
{
    private string _cashierId;
    private DataGridView _dgvHolds=new DataGridView();
    /// <summary>
    /// Rows as returned by GetHeldCarts, replaced wholesale on each LoadHolds; grid rows refer to
    /// entries here only by Id.
    /// </summary>
    private List<(long Id, string Label, int Items, decimal Total, DateTime HeldAt)> _holds=new();
    /// <summary>
    /// Null until a recall succeeds; after that it holds the restored cart, or an empty list if the
    /// JSON deserialises to null.
    /// </summary>
    public List<CartItem>? RecalledCart { get; private set; }
    public RecallCartForm(string cashierId)
    {
        _cashierId=cashierId;
        Text="Recall Held Transaction"; Size=new Size(560,460);
        StartPosition=FormStartPosition.CenterParent;
        BackColor=Color.White; FormBorderStyle=FormBorderStyle.FixedDialog;
        MaximizeBox=false; KeyPreview=true;
        // Closing a modal form with no DialogResult set returns Cancel to the caller, so Escape
        // never reports a recall.
        KeyDown+=(s,e)=>{ if(e.KeyCode==Keys.Escape) Close(); };

        // Header
        var hdr=new Panel{Dock=DockStyle.Top,Height=70,BackColor=Color.FromArgb(52,152,219)};
        hdr.Controls.Add(new Label{Text="↩",Font=new Font("Segoe UI",22),ForeColor=Color.White,Location=new Point(20,12),AutoSize=true});
        hdr.Controls.Add(new Label{Text="Recall Held Transaction",Font=new Font("Segoe UI",16,FontStyle.Bold),ForeColor=Color.White,Location=new Point(65,10),AutoSize=true});
        hdr.Controls.Add(new Label{Text="Pick a held transaction to restore",Font=new Font("Segoe UI",9),ForeColor=Color.FromArgb(180,220,255),Location=new Point(65,42),AutoSize=true});

        // Holds list
        var listPanel=new Panel{Dock=DockStyle.Fill,Padding=new Padding(15,12,15,12)};
        _dgvHolds=new DataGridView{Dock=DockStyle.Fill,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,
            RowHeadersVisible=false,AllowUserToAddRows=false,ReadOnly=true,
            SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,
            Font=new Font("Segoe UI",10),AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None,
            GridColor=Color.FromArgb(235,240,245),CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal};
        _dgvHolds.Columns.AddRange(new DataGridViewColumn[]{
            new DataGridViewTextBoxColumn{HeaderText="Held",Width=90,DefaultCellStyle=new DataGridViewCellStyle{Font=new Font("Segoe UI",9,FontStyle.Bold)}},
            new DataGridViewTextBoxColumn{HeaderText="Label",AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill},
            new DataGridViewTextBoxColumn{HeaderText="Items",Width=60,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleCenter}},
            new DataGridViewTextBoxColumn{HeaderText="Total",Width=110,DefaultCellStyle=new DataGridViewCellStyle{Alignment=DataGridViewContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold)}}
        });
        _dgvHolds.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(52,152,219);_dgvHolds.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
        _dgvHolds.ColumnHeadersDefaultCellStyle.Font=new Font("Segoe UI",9,FontStyle.Bold);_dgvHolds.EnableHeadersVisualStyles=false;
        _dgvHolds.ColumnHeadersHeight=32;_dgvHolds.RowTemplate.Height=38;
        // RowIndex is -1 for a header double-click, which is ignored.
        _dgvHolds.CellDoubleClick+=(s,e)=>{ if(e.RowIndex>=0) RecallSelected(); };
        listPanel.Controls.Add(_dgvHolds);

        // Empty label
        var lblEmpty=new Label{Name="lblEmpty",Text="📭  No held transactions.\r\nUse F3 to hold one first.",
            Font=new Font("Segoe UI",12),ForeColor=Color.FromArgb(150,160,170),Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Visible=false};
        listPanel.Controls.Add(lblEmpty);

        // Buttons
        var btnPanel=new Panel{Dock=DockStyle.Bottom,Height=56,BackColor=Color.FromArgb(248,249,250),Padding=new Padding(15,8,15,8)};
        var btns=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3};
        btns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        btns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));
        btns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));
        var btnRecall=new Button{Text="↩  Recall to Cart",Dock=DockStyle.Fill,Font=new Font("Segoe UI",10,FontStyle.Bold),
            BackColor=Color.FromArgb(39,174,96),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,Margin=new Padding(0,0,4,0)};
        btnRecall.FlatAppearance.BorderSize=0;
        btnRecall.Click+=(s,e)=>RecallSelected();
        var btnDiscard=new Button{Text="🗑 Discard",Dock=DockStyle.Fill,Font=new Font("Segoe UI",9),
            BackColor=Color.FromArgb(231,76,60),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,Margin=new Padding(2,0,2,0)};
        btnDiscard.FlatAppearance.BorderSize=0;
        btnDiscard.Click+=(s,e)=>
        {
            if(_dgvHolds.SelectedRows.Count==0) return;
            // Resolves the selected row to its _holds entry by the id stored in its Tag; with no
            // selection or no match it returns without asking.
            int idx=_holds.FindIndex(h=>h.Id==(long)_dgvHolds.SelectedRows[0].Tag);
            if(idx<0||idx>=_holds.Count) return;
            var r=MessageBox.Show("Discard this held transaction?","Confirm",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);
            // The hold is deleted only after a Yes, and LoadHolds then reloads from the database
            // so the grid, _holds and the empty label stay in step.
            if(r==DialogResult.Yes){ Program.Database.DeleteHeldCart(_holds[idx].Id); LoadHolds(); }
        };
        var btnClose=new Button{Text="Cancel",Dock=DockStyle.Fill,Font=new Font("Segoe UI",9),
            BackColor=Color.FromArgb(189,195,199),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,Margin=new Padding(2,0,0,0)};
        btnClose.FlatAppearance.BorderSize=0;
        btnClose.Click+=(s,e)=>Close();
        btns.Controls.Add(btnRecall,0,0); btns.Controls.Add(btnDiscard,1,0); btns.Controls.Add(btnClose,2,0);
        btnPanel.Controls.Add(btns);

        Controls.Add(listPanel); Controls.Add(hdr); Controls.Add(btnPanel);

        // Loaded in the constructor so the grid or the empty label is already set when the form is
        // first shown.
        LoadHolds();
        // With at least one hold, the first row is selected and Recall is focused, so Enter or
        // Space restores the top entry; with none, nothing is selected and Recall and Discard
        // return early.
        Shown+=(s,e)=>{ if(_dgvHolds.Rows.Count>0){ _dgvHolds.Rows[0].Selected=true; btnRecall.Focus(); } };
    }
    private void LoadHolds()
    {
        _holds=Program.Database.GetHeldCarts(_cashierId);
        _dgvHolds.Rows.Clear();
        // The label is found by name through a recursive search because it is not kept in a field;
        // a null result just skips the toggle.
        var lblEmpty=Controls.Find("lblEmpty",true).FirstOrDefault();
        foreach(var h in _holds)
            _dgvHolds.Rows[_dgvHolds.Rows.Add(h.HeldAt.ToString("HH:mm"),h.Label,h.Items.ToString(),$"KES {h.Total:N2}")].Tag=h.Id; // a sort by header moves rows, not ids
        bool has=_holds.Count>0;
        // The grid and the label share listPanel with Fill docking, so only one of them is visible
        // at a time.
        _dgvHolds.Visible=has;
        if(lblEmpty!=null) lblEmpty.Visible=!has;
    }
    private void RecallSelected()
    {
        if(_dgvHolds.SelectedRows.Count==0) return;
        int idx=_holds.FindIndex(h=>h.Id==(long)_dgvHolds.SelectedRows[0].Tag);
        if(idx<0||idx>=_holds.Count) return;
        long id=_holds[idx].Id;
        string? json=Program.Database.GetHeldCartJson(id);
        // Null or empty JSON leaves the hold in place and the dialog open.
        if(string.IsNullOrEmpty(json)) return;
        RecalledCart=JsonConvert.DeserializeObject<List<CartItem>>(json)??new();
        // The hold is deleted only after its JSON has been read and parsed, so a restored cart
        // leaves the held list and cannot be recalled twice.
        Program.Database.DeleteHeldCart(id);
        DialogResult=DialogResult.OK; Close();
    }
}
