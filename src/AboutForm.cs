/*
 * Shows a fixed-size About dialog, centered on its owner, with an icon, credits and a read-only
 * help text, and adds the running version to its title.
 */
using System.Windows.Forms;

namespace GALDARA.MSTS.Archibald;
public class AboutForm : Form
    {
		private System.Windows.Forms.RichTextBox richTextBox1;
		private System.Windows.Forms.TextBox textBox2;
		private System.Windows.Forms.RichTextBox richTextBox2;
		private System.Windows.Forms.PictureBox pictureBox1;

		public AboutForm()
	    {
	      InitializeComponent();								// required
	      // InitializeComponent sets the title first, so the version is appended to that title.
	      Text = Text + " " + Application.ProductVersion;
	    }
		private void InitializeComponent()
		{			// required
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(AboutForm));
			pictureBox1 = new System.Windows.Forms.PictureBox();
			richTextBox2 = new System.Windows.Forms.RichTextBox();
			textBox2 = new System.Windows.Forms.TextBox();
			richTextBox1 = new System.Windows.Forms.RichTextBox();
			SuspendLayout();
			// 
			// pictureBox1
			// 
			pictureBox1.BackColor = System.Drawing.SystemColors.Control;
			pictureBox1.Image = (System.Drawing.Image)resources.GetObject("pictureBox1.Image");
			pictureBox1.Location = new System.Drawing.Point(12, 16);
			pictureBox1.Name = "pictureBox1";
			pictureBox1.Size = new System.Drawing.Size(32, 32);
			pictureBox1.TabIndex = 4;
			pictureBox1.TabStop = false;
			// 
			// richTextBox2
			// 
			richTextBox2.BackColor = System.Drawing.SystemColors.Control;
			richTextBox2.Font = new System.Drawing.Font("Tahoma", 8.2f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			richTextBox2.Location = new System.Drawing.Point(56, 8);
			richTextBox2.Name = "richTextBox2";
			richTextBox2.Size = new System.Drawing.Size(216, 48);
			richTextBox2.TabIndex = 3;
			richTextBox2.TabStop = false;
			richTextBox2.Text = " By Jane Doe using #develop and\n #ziplib from www.icsharpcode.net.\n Based on work by John Smith.";
			// 
			// textBox2
			// 
			textBox2.Location = new System.Drawing.Point(104, 24);
			textBox2.Name = "textBox2";
			textBox2.ReadOnly = true;
			textBox2.TabIndex = 0;
			textBox2.TabStop = false;
			textBox2.Text = "";
			// 
			// richTextBox1
			// 
			richTextBox1.Location = new System.Drawing.Point(8, 64);
			richTextBox1.Name = "richTextBox1";
			richTextBox1.ReadOnly = true;
			richTextBox1.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
			richTextBox1.Size = new System.Drawing.Size(264, 264);
			richTextBox1.TabIndex = 2;
			richTextBox1.TabStop = false;
			richTextBox1.Text = "Reads and writes MSTS token files in binary, \r\ncompressed and unicode text formats.\r\nSyntax checking and editing of read files.\r\nChange format of saved file by selecting top \r\nnode in tree. Drop file in tree view to open.\r\n\r\nNodes are color coded accordingly;\r\nblack\tnormal data node\r\nblue\tcomment node\r\norange\tindicates errors in child nodes\r\nred\tindicates error in node\r\ngreen\tnode containing searched value\r\n____________________________________\r\n\r\nFile\r\nOpen\tOpen an MSTS token file.\r\nSave\tSave the open file.\r\nRefresh\tRefresh the tree.\r\nRevert\tRe-read the file from disk.\r\nQuit\tExit Archibald.\r\n\r\nEdit\r\nUndo\tUndo last change (not in tree).\r\nCut\tCut selected node/text.\r\nCopy\tCopy selected node/text.\r\nPaste\tPaste node/text.\r\nDelete\tRemove selected node/text.\r\nFind\tSearch for a value in nodes.\r\n\r\nMove\r\nUp\tMove selected node up one sibbling.\r\nDown\tMove selected node down one sibbling.\r\nIndent\tIndent selected node.\r\nOutdent\tOutdent selected node.\r\n\r\nNavigation\r\nFirst\tSelect first node with error/search.\r\nPrevious\tSelect previous node with error/search.\r\nNext\tSelect next node with error/search.\r\nLast\tSelect last node with error/search.\r\n\r\nHelp\r\nAbout\tShow this dialog.\r\nCompact\tToggle display format of tree.\r\n____________________________________\r\n\r\nBy Jane Doe, jane.doe@mail.example.\r\nFree to use and share, don't sell!";
			// 
			// AboutForm
			// 
			AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			ClientSize = new System.Drawing.Size(280, 335);
			Controls.Add(pictureBox1);
			Controls.Add(richTextBox2);
			Controls.Add(richTextBox1);
			Controls.Add(textBox2);
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "AboutForm";
			ShowInTaskbar = false;
			StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			Text = "About Archibald";
			ResumeLayout(false);
		}// required

	}
