/*
 * A modal dialog that marks each value in a token file whose name or text contains the typed
 * string, ignoring case. Find trims and upper-cases the input, then walks the whole tree, setting
 * Flag and counting matches before it closes with OK.
 */
using System;
using GALDARA.MSTS.Tokens;
using System.Windows.Forms;

namespace GALDARA.MSTS.Archibald;
  public class SearchDialog : System.Windows.Forms.Form
  {
    private System.Windows.Forms.Button Find;
    private System.Windows.Forms.Button Cancel;
    private System.Windows.Forms.TextBox SearchString;
    private System.Windows.Forms.Label label1;

    internal string searchString;
    private TokenFile tokenFile;
    internal int count=0;

    public SearchDialog(TokenFile tokenFile)
    {
	    InitializeComponent();
      this.tokenFile = tokenFile;
    }
    private void InitializeComponent()
    {
	      this.label1 = new System.Windows.Forms.Label();
	      this.SearchString = new System.Windows.Forms.TextBox();
	      this.Cancel = new System.Windows.Forms.Button();
        this.Find = new System.Windows.Forms.Button();
		    this.SuspendLayout();
	      // 
	      // label1
	      // 
	      this.label1.Location = new System.Drawing.Point(8, 12);
	      this.label1.Name = "label1";
	      this.label1.TabIndex = 0;
	      this.label1.Text = "Look for:";
	      // 
	      // SearchString
	      // 
	      this.SearchString.Location = new System.Drawing.Point(56, 8);
	      this.SearchString.Name = "SearchString";
	      this.SearchString.Size = new System.Drawing.Size(128, 21);
	      this.SearchString.TabIndex = 1;
	      this.SearchString.Text = "";
	      // 
	      // Cancel
	      // 
	      this.Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
	      this.Cancel.Location = new System.Drawing.Point(104, 40);
	      this.Cancel.Name = "Cancel";
	      this.Cancel.TabIndex = 3;
	      this.Cancel.Text = "&Cancel";
	      this.Cancel.Click += new System.EventHandler(this.CancelClick);
	      // 
	      // Find
	      // 
	      this.Find.Location = new System.Drawing.Point(16, 40);
	      this.Find.Name = "Find";
	      this.Find.TabIndex = 2;
	      this.Find.Text = "&Find";
	      this.Find.Click += new System.EventHandler(this.FindClick);
	      // 
	      // SearchDialog
	      // 
	      this.AcceptButton = this.Find;
	      this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
	      this.CancelButton = this.Cancel;
	      this.ClientSize = new System.Drawing.Size(194, 71);
	      this.ControlBox = false;
	      this.Controls.AddRange(new System.Windows.Forms.Control[] {
	                                                                  this.Cancel,
	                                                                  this.Find,
	                                                                  this.SearchString,
	                                                                  this.label1});
	      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
	      this.MaximizeBox = false;
	      this.MinimizeBox = false;
	      this.Name = "SearchDialog";
	      this.ShowInTaskbar = false;
	      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
	      this.Text = "Find...";
	      this.ResumeLayout(false);
    }
    private void FindString(ValueList list)
    {
      foreach(Value value in list)
      {
        // Any other value that does not match has its flag cleared, so marks left by an earlier
        // search are removed.
        if (-1 < value.Name.ToUpper().IndexOf(searchString))
        {
          count++;
          value.Flag=true;
        }
        else if (value is SimpleValue || value is CommentToken)
        {
          if (-1 < value.ToString().ToUpper().IndexOf(searchString))
          {
            count++;
            value.Flag=true;
          }
					else
            value.Flag=false;
				}
				else
          value.Flag=false;

        // Children are searched even when their parent list matched.
        if (value is ValueList)
					FindString((ValueList)value);
      }
    }
    private void FindClick(object sender, System.EventArgs e)
    {
      searchString = SearchString.Text.Trim().ToUpper();
      // An empty or blank entry leaves the dialog open and changes no flags.
      if (searchString == "")
      {
	      return;
      }
      FindString(tokenFile);
      DialogResult = System.Windows.Forms.DialogResult.OK;
      Close();
    }
    private void CancelClick(object sender, System.EventArgs e)
    {
	    DialogResult = System.Windows.Forms.DialogResult.Cancel;
      Close();
    }
  }
