/*
 * Loads a tokenized file with TokenFile.ReadFile, shows its Value tree in a TreeView, and lets the
 * user edit, rearrange, search and save it. Each TreeNode's Tag holds the Value it displays, so
 * every structural edit changes both the node collection and the matching ValueList at the same
 * index. After an edit the code calls tokenFile.Validate(true) and recolours the node and its
 * ancestors. Selecting a node fills one of three detail panels, and typing in a value box writes
 * back through TextBoxChanged. The searching flag switches colouring and navigation from token
 * Status to Value.Flag, and the compact-tree option folds a SingleToken with one child into a
 * single line.
 */
namespace GALDARA.MSTS.Archibald
{
    using GALDARA.MSTS.Tokens;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    public class MainForm : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox textBoxString;
        private System.Windows.Forms.TextBox textBoxValue;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label labelHeader;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label labelName;
        private System.Windows.Forms.MainMenu mainMenu;
        private System.Windows.Forms.MenuItem menuFile;
        private System.Windows.Forms.MenuItem menuOpen;
        private System.Windows.Forms.MenuItem menuSave;
        private System.Windows.Forms.MenuItem menuItem7;
        private System.Windows.Forms.MenuItem menuRefresh;
        private System.Windows.Forms.MenuItem menuRevert;
        private System.Windows.Forms.MenuItem menuEdit;
        private System.Windows.Forms.MenuItem menuCut;
        private System.Windows.Forms.MenuItem menuCopy;
        private System.Windows.Forms.MenuItem menuPaste;
        private System.Windows.Forms.MenuItem menuDelete;
        private System.Windows.Forms.MenuItem menuQuit;
        private System.Windows.Forms.MenuItem menuMove;
        private System.Windows.Forms.MenuItem menuUp;
        private System.Windows.Forms.MenuItem menuDown;
        private System.Windows.Forms.MenuItem menuIndent;
        private System.Windows.Forms.MenuItem menuOutdent;
        private System.Windows.Forms.MenuItem menuNavigate;
        private System.Windows.Forms.MenuItem menuFirstError;
        private System.Windows.Forms.MenuItem menuPreviousError;
        private System.Windows.Forms.MenuItem menuNextError;
        private System.Windows.Forms.MenuItem menuLastError;
        private System.Windows.Forms.MenuItem menuSep1;
        private System.Windows.Forms.MenuItem menuUndo;
        private System.Windows.Forms.MenuItem menuSep2;
        private System.Windows.Forms.MenuItem menuHelp;
        private System.Windows.Forms.MenuItem menuAbout;
        private System.Windows.Forms.MenuItem menuFind;
        private System.Windows.Forms.MenuItem menuCompactTree;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.StatusBar statusBar;
        private System.Windows.Forms.ToolBar toolBar;
        private System.Windows.Forms.ToolBarButton toolBarAbout;
        private System.Windows.Forms.ToolBarButton toolBarOpen;
        private System.Windows.Forms.ToolBarButton toolBarIndent;
        private System.Windows.Forms.ToolBarButton toolBarOutdent;
        private System.Windows.Forms.ToolBarButton toolBarQuit;
        private System.Windows.Forms.ToolBarButton toolBarSave;
        private System.Windows.Forms.ToolBarButton toolBarUp;
        private System.Windows.Forms.ToolBarButton toolBarDown;
        private System.Windows.Forms.ToolBarButton toolBarRefresh;
        private System.Windows.Forms.ToolBarButton toolBarCopy;
        private System.Windows.Forms.ToolBarButton toolBarCut;
        private System.Windows.Forms.ToolBarButton toolBarPaste;
        private System.Windows.Forms.ToolBarButton toolBarDelete;
        private System.Windows.Forms.ToolBarButton toolBarSep1;
        private System.Windows.Forms.ToolBarButton toolBarSep2;
        private System.Windows.Forms.ToolBarButton toolBarSep3;
        private System.Windows.Forms.ImageList toolbarImageList;
        private System.Windows.Forms.TreeView treeView;
        private System.Windows.Forms.Splitter splitter;
        private System.Windows.Forms.Panel panel;
        private System.Windows.Forms.Panel panelText;
        private System.Windows.Forms.Panel panelNumber;
        private System.Windows.Forms.Panel panelFile;
        private System.Windows.Forms.ComboBox comboBoxFormat;
        private System.Windows.Forms.ProgressBar progressBar;
        
        /// <summary>
        /// The loaded file and root of the Value tree. It stays null until the first successful
        /// read, and SaveFile, UpdateTree and MenuFindClick return early while it is null.
        /// </summary>
        private TokenFile tokenFile;
        /// <summary>
        /// Set from the first command-line argument or after a successful read. It is used for the
        /// window caption, the save dialog's default name and Revert.
        /// </summary>
        private string fileName;
        /// <summary>
        /// The tree's own clipboard, kept apart from the system clipboard that text boxes use. Copy
        /// stores Copy() of a value and Cut stores the removed value itself. Paste inserts a fresh
        /// Copy() each time, so one stored value can be pasted repeatedly.
        /// </summary>
        private Value clipboardValue = null;

        /// <summary>
        /// Lets MainFormActivated load the command-line file only on the first activation.
        /// </summary>
        private bool started = false;
        /// <summary>
        /// True after a search with matches, so colouring and error navigation test Flag instead of
        /// Status. Only ReadFile sets it back to false.
        /// </summary>
        private bool searching = false;

        /// <summary>
        /// MainForm constructor.
        /// </summary>
        public MainForm( string[] args )
        {
            // Must run first: it creates the dialogs whose filters are set next.
            InitializeComponent();

            // Replaces the filters set in InitializeComponent. The string holds description and
            // pattern pairs separated by "|", and "All files" comes first so it is the default.
            string filter = "All files (*.*)|*.*|Dat files (*.dat)|*.dat|Route files (*.trk)|*.trk|Shape Descriptions (*.sd)|*.sd|World files (*.w)|*.w";
            openFileDialog.Filter = filter;
            saveFileDialog.Filter = filter;

            // Only the first argument is used. The file is read later, on the first Activated
            // event, once the form exists on screen.
            if ( args.Length > 0 ) {
                fileName = args[ 0 ];
            }

        }

        /// <summary>
        /// Standard static main method to start the app.
        /// </summary>
        [STAThread] 
        public static void Main( string[] args )
        {
            // STAThread on Main is required for Windows Forms dialogs and drag and drop.
            Application.Run( new MainForm(args) );
        }

        /// <summary>
        /// Show the "about" form.
        /// </summary>
        private void About()
        {
            // Modal, with this form as owner.
            Form aboutForm = new AboutForm();
            aboutForm.ShowDialog( this );
        }

        /// <summary>
        /// Close all the panels and clear the label.
        /// </summary>
        private void PanelsUnselect()
        {
            // Called before TreeViewAfterSelect shows the one panel that suits the new node, and
            // when a read fails.
            labelName.ResetText();
            panelFile.Visible = false;
            panelNumber.Visible = false;
            panelText.Visible = false;
        }
			
        /// <summary>
        /// Start the status bar going.
        /// </summary>
        /// <param name="max">The progress bar max value.</param>
        private void StartStatusBar( int max )
        {
            // The progress bar and status bar share the bottom of the form, and only one is
            // visible at a time. max is the number of PerformStep calls expected.
            Cursor = Cursors.WaitCursor;
            progressBar.Maximum = max;
            progressBar.Value = 0;
            statusBar.Visible = false;
            progressBar.Visible = true;
        }

        /// <summary>
        /// Stop the status bar going.
        /// </summary>
        private void EndStatusBar()
        {
            statusBar.Visible = true;
            progressBar.Visible = false;
            // Undoes the WaitCursor set by StartStatusBar.
            ResetCursor();
        }

        /// <summary>
        /// Show the Open File Dialog.
        /// </summary>
        private void OpenFile()
        {
            // Only an OK result reads the file; cancelling keeps the current one.
            if ( DialogResult.OK == openFileDialog.ShowDialog() ) {
                ReadFile( openFileDialog.FileName );
            }
        }

        /// <summary>
        /// Open the given file and refresh the tree display.
        /// </summary>
        private void ReadFile( string fileName )
        {
            // UpdateTree restarts the bar with the real node count and ends it itself. The
            // EndStatusBar below also covers the failure path, where UpdateTree never runs.
            StartStatusBar( 2 );

			// A new file starts in validation mode, not search mode.
			searching = false;
            try {
                tokenFile = TokenFile.ReadFile( fileName );
                // Assigned only after TokenFile.ReadFile returns, so a read that throws leaves
                // fileName unchanged.
                this.fileName = fileName;
                UpdateTree();
            }
            catch ( Exception x ) {
                // On failure, the exception message goes to the status bar, the form caption
                // resets, and the tree and panels are emptied.
                statusBar.Text = x.Message;
                this.ResetText();
                treeView.Nodes.Clear();
                PanelsUnselect();
            }
        
            EndStatusBar();
        }

        /// <summary>
        /// Show the Save As File dialog and save after that.
        /// </summary>
        private void SaveFile()
        {
            if ( tokenFile == null )
                return;

            // Presets the dialog with the path that was read.
            saveFileDialog.FileName = fileName;
            
            if ( DialogResult.OK == saveFileDialog.ShowDialog() ) {
                Cursor = Cursors.WaitCursor;
                // fileName is not updated here, so the caption and Revert still refer to the file
                // that was read.
                tokenFile.WriteFile( saveFileDialog.FileName );
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Update the main tree view.
        /// </summary>
        private void UpdateTree()
        {
            // Rebuilds the whole tree from the in-memory tokenFile. It runs after a read, on
            // Refresh, when compact mode toggles and after a search.
            if ( tokenFile == null )
                return;

            // CountChildrenNodes counts every nested ValueList. In compact mode AddChildren does
            // not descend into a SingleToken, so the bar can stop short of its maximum.
            StartStatusBar( CountChildrenNodes( tokenFile ) );

            treeView.Nodes.Clear();

            // The caption is the text after the last backslash, so "C:\a\b.dat" gives "b.dat".
            // With no backslash, index is -1 and the whole name is kept.
            int index = fileName.LastIndexOf( @"\" );
            string caption = fileName.Substring( index+1 );
            Text = "Archibald - " + caption;

            TreeNode node = new TreeNode( caption );
            node.Tag = tokenFile;

            // Runs before colouring, so the Status and IsValid values read by ColorNode are
            // current.
            tokenFile.Validate( true );
            AddChildren( node.Nodes, tokenFile );
            ColorNode( node );
            treeView.Nodes.Add( node );
            treeView.SelectedNode = node;
            node.Expand();
            EndStatusBar();
        }

        /// <summary>
        /// Count children nodes...
        /// </summary>
        private int CountChildrenNodes( ValueList parent )
        {
            // Counts ValueList elements at every depth, not including parent. For example, a
            // parent holding lists A and B, with A holding one list, gives 1 + (1 + 0) for A plus
            // 1 for B, which is 3.
            int count = 0;
            foreach ( object value in parent ) {
                if ( value is ValueList ) {
                    count += 1 + CountChildrenNodes( (ValueList) value );
                }
            }

            return count;
        }

        /// <summary>
        /// Create tree nodes from the tokenized file data.
        /// </summary>
        private void AddChildren( TreeNodeCollection root, ValueList parent )
        {
            TreeNode node;
            foreach ( Value value in parent ) {
                // One node per Value, in list order, so tree indices match list indices. The Tag
                // is set before NodeName because NodeName reads it.
                node = new TreeNode();
                node.Tag = value;
                node.Text = NodeName( node );
                
                // If this node has children...
                if ( value is ValueList ) {
                    // One progress step per ValueList visited.
                    progressBar.PerformStep();
                    // In compact mode no SingleToken gets child nodes, whatever its count.
                    // NodeName folds the value into the text only when it holds exactly one.
                    if ( ! (value is SingleToken) || ! menuCompactTree.Checked ) {
                        AddChildren( node.Nodes, (ValueList) value ); 
                    }
                }

                // Children are added and coloured before their parent, so the tree is coloured
                // bottom up.
                ColorNode( node );
                root.Add( node );
            }
        }

        /// <summary>
        /// Color the node according to the validity of the data.
        /// </summary>
        private void ColorNode( TreeNode node )
        {
            // The first matching rule sets the colour. In search mode a flagged value is green and
            // anything else is black. Otherwise a bad own Status gives red, a comment gives blue,
            // a folded SingleToken is red or black by its child's Status, and IsValid false gives
            // orange.
            Value value = (Value) node.Tag;
            if ( searching ) {
				if ( value.Flag ) {
					node.ForeColor = Color.Green;
					return;
				}

                // A folded SingleToken has no child node of its own, so its one child's Flag is
                // tested here for it.
                if ( menuCompactTree.Checked && value is SingleToken && ((Token) value).Count == 1 ) {
                    value = (Value) ((ValueList) value)[0];
				    if ( value.Flag ) {
					    node.ForeColor = Color.Green;
					    return;
				    }
                    node.ForeColor = Color.Black;
					return;
                }

                node.ForeColor = Color.Black;
				return;
            }
			
            if ( value.Status != TokenStatus.OK ) {
				node.ForeColor = Color.Red;
				return;
			}

            if ( value is CommentToken ) {
				node.ForeColor = Color.Blue;
				return;
			}

			// For a folded SingleToken only the child's Status decides; the IsValid check below is
			// not reached.
			if ( menuCompactTree.Checked && value is SingleToken && ((Token) value).Count == 1 ) {
                value = (Value) ((ValueList) value)[0];
                if ( value.Status != TokenStatus.OK ) {
					node.ForeColor = Color.Red;
					return;
				}
                node.ForeColor = Color.Black;
				return;
			}

            // Orange marks a value whose own Status is OK but that fails IsValid.
            // TreeViewAfterSelect reports this case as errors in child nodes.
            if ( ! value.IsValid ) {
				node.ForeColor = Color.Orange;
				return;
			}

            node.ForeColor = Color.Black;
        }

        /// <summary>
        /// Recursively select a node according to its status.
        /// </summary>
        private bool SelectNode( TreeNode node, int step )
        {
            // Backwards, the children come before the node itself; forwards, after it.
            if ( step < 0 ) {
                // Runs a depth-first search that selects the first match and returns true. Only
                // the sign of step matters. Backwards, for a root with children A and B, the order
                // is B's subtree last-first, then B, then A's subtree, then A, then the root.
                for ( int i = node.Nodes.Count - 1; i >= 0; i-- )
                    if ( SelectNode( node.Nodes[ i ], step ) )
                        return true;
            }

            Value value = (Value) node.Tag;
            // A match is a set Flag in search mode or a non-OK Status otherwise. The same test
            // appears in ColorNode and the Previous and Next handlers.
            if ( searching && value.Flag || ! searching && value.Status != TokenStatus.OK ) {
                treeView.SelectedNode = node;
                node.EnsureVisible();
                return true;
            }

            // The folded child has no node of its own, so a match there selects the SingleToken's
            // node.
            if ( menuCompactTree.Checked && value is SingleToken && ((Token) value).Count == 1 ) {
                value = (Value) ((ValueList) value)[0];
                if ( searching && value.Flag || ! searching && value.Status != TokenStatus.OK ) {
                    treeView.SelectedNode = node;
                    node.EnsureVisible();
                    return true;
                }
            }

            // Forwards, the node itself has already been tested, so this is pre-order.
            if ( step > 0 ) {
                for ( int i = 0; i < node.Nodes.Count; i++ )
                    if ( SelectNode( node.Nodes[ i ], step ) )
                        return true;
            }

            // Nothing in this subtree matched.
            return false;
        }

        /// <summary>
        /// Make text from the tag in a tree node.
        /// </summary>
        private string NodeName( TreeNode node )
        {
            // Folded SingleTokens are tested first, so they display as "Name: value" like a
            // SimpleValue. A KeyedToken shows "Name [key]", a comment shows its text alone, and
            // any other value shows its name.
            Value value = (Value) node.Tag;
            if ( value is SimpleValue || 
                 menuCompactTree.Checked && value is SingleToken && ((Token) value).Count == 1 ) {
                return value.Name + ": " + value.ToString();
            }
            else if ( value is UnknownToken ) {
                return value.Name;
            }
            else if ( value is CommentToken ) {
                return value.ToString();
            }
            else if ( value is KeyedToken ) {
                return value.Name + " [" + ((KeyedToken) value).Key + "]";
            }
            else {
                return value.Name;
            }
        }

        /// <summary>
        /// Move the selected node in it's parent.
        /// </summary>
        private void NodeMove( int step )
        {
            // A step of -1 moves up and 1 moves down. With nothing selected or the root selected,
            // node or parent is null and the catch ends the move without a message.
            try {
                TreeNode node = treeView.SelectedNode;
                TreeNode parent = node.Parent;
                Value value = (Value) node.Tag;
                ValueList list = (ValueList) parent.Tag;

                // Move the token in the file; the first child can't go up, nor the last down.
                int index = list.IndexOf( value );
                // With 3 items, index 2 and step 1, the sum 3 reaches Count, so nothing moves.
                if ( index + step < 0 || index + step >= list.Count ) {
                    return;
                }
                // Remove, then insert at index + step. Moving up from index 2 puts the value at 1
                // and pushes the old item at 1 to 2.
                list.RemoveAt( index );
                list.Insert( index + step, value );

                // Move the node in the tree.
                index = parent.Nodes.IndexOf( node );
                parent.Nodes.RemoveAt( index );
                parent.Nodes.Insert( index + step, node );
                // Removing the node can move the selection, so it is set back to the node.
                treeView.SelectedNode = node;
                node.EnsureVisible();
            }
            catch {
            }
        }

        /// <summary>
        /// Indent the current node.
        /// </summary>
        private void NodeIndent()
        {
            // Moves the selected node to the end of its previous sibling's children. Both the
            // parent and the previous sibling must be ComplexToken; the casts come before any
            // removal, so a failed cast or a missing sibling changes nothing and the catch stays
            // silent.
            try {
                TreeNode node = treeView.SelectedNode;
                TreeNode parent = node.Parent;
                TreeNode prev = node.PrevNode;
                Value value = (Token) node.Tag;

                ComplexToken pToken = (ComplexToken) parent.Tag;
                ComplexToken prevToken = (ComplexToken) prev.Tag;
                parent.Nodes.Remove( node );
                pToken.Remove( value );
                
                // An UnknownToken is rebuilt under its new parent: LoadToken is asked for a token
                // of the same name and the old Val is copied into it. The node is then retagged,
                // renamed and given child nodes for the new token.
                if ( value is UnknownToken ) {
                    object sourceVal = value.Val;
                    value = prevToken.LoadToken( value.Name );
                    value.Val = sourceVal;
                    node.Tag = value;
                    node.Text = NodeName( node );
                    AddChildren( node.Nodes, (Token) value );
                }

                prev.Nodes.Add( node );
                prevToken.Add( value );
                
                treeView.SelectedNode = node;
                node.EnsureVisible();

                // Likely changed the state.
                tokenFile.Validate( true );
                // Validity can change at every level up to the root, so the node and each ancestor
                // are recoloured.
                for ( TreeNode temp = node; temp != null; temp = temp.Parent )
                    ColorNode( temp );
            }
            catch {
            }
        }

        /// <summary>
        /// Outdent the selected node.
        /// </summary>
        private void NodeOutdent()
        {
            // Moves the selected node up one level, placing it right after its former parent in
            // the grandparent. A node directly under the root has no grandparent, and the null
            // reference is caught silently.
            try {
                TreeNode node = treeView.SelectedNode;
                TreeNode parent = node.Parent;
                TreeNode grandParent = parent.Parent;
                Value value = (Token) node.Tag;

                ComplexToken pToken = (ComplexToken) parent.Tag;
                ComplexToken gpToken = (ComplexToken) grandParent.Tag;
                parent.Nodes.Remove( node );
                pToken.Remove( value );

                if ( value is UnknownToken ) {
                    object sourceVal = value.Val;
                    value = gpToken.LoadToken( value.Name );
                    value.Val = sourceVal;
                    node.Tag = value;
                    node.Text = NodeName( node );
                    AddChildren( node.Nodes, (Token) value );
                }

                // If the parent sits at index 0 of the grandparent, the node is inserted at 1. The
                // token is inserted after pToken's own index in the same way.
                grandParent.Nodes.Insert( grandParent.Nodes.IndexOf( parent ) + 1, node );
                gpToken.Insert( gpToken.IndexOf( pToken ) + 1, value );

                treeView.SelectedNode = node;
				node.EnsureVisible();
				
                // Likely changed the state.
                tokenFile.Validate( true );
                for ( TreeNode temp = node; temp != null; temp = temp.Parent )
                    ColorNode( temp );

                // We may have lost children.
                ColorNode( parent );
            }
            catch {
            }
        }

        /// <summary>
        /// Handle the copy command, uses the current focuse.
        /// </summary>
        private void EditCopy()
        {
            // The focused control picks the target. With the tree focused, the value goes to
            // clipboardValue; with a text box focused, the system clipboard is used.
            if ( ActiveControl is TreeView && treeView.SelectedNode != null ) {
                TreeNode node = treeView.SelectedNode;
                clipboardValue = ((Value) node.Tag).Copy();
            }
            else if ( ActiveControl is TextBox ) {
                ((TextBox) ActiveControl).Copy();
            }
        }

        /// <summary>
        /// Handle the cut command, uses the current focuse.
        /// </summary>
        private void EditCut()
        {
            if ( ActiveControl is TreeView && treeView.SelectedNode != null ) {
                TreeNode node = treeView.SelectedNode;
                TreeNode parent = node.Parent;
                // The root node holds the TokenFile itself, which has no parent list to be removed
                // from.
                if ( parent == null ) {
                    statusBar.Text = "Can't cut entire file!";
                    return;
                }

                parent.Nodes.Remove( node );

                Token token = (Token) parent.Tag;
                token.Remove( node.Tag );

                // The removed value itself is kept; EditPaste copies it on each paste.
                clipboardValue = (Value) node.Tag;
            }
            else if ( ActiveControl is TextBox ) {
                ((TextBox) ActiveControl).Cut();
            }
        }

        /// <summary>
        /// Handle the delete command, uses the current focuse.
        /// </summary>
        private void EditDelete()
        {
            // Works like EditCut, but the removed value is not kept.
            if ( ActiveControl is TreeView && treeView.SelectedNode != null ) {
                TreeNode node = treeView.SelectedNode;
                TreeNode parent = node.Parent;
                if ( parent == null ) {
                    statusBar.Text = "Can't delete entire file!";
                    return;
                }

                parent.Nodes.Remove( node );

                Token token = (Token) parent.Tag;
                token.Remove( node.Tag );
            }
            else if ( ActiveControl is TextBox ) {
                TextBox tb = (TextBox) ActiveControl;
                // Removes the selected text, or with no selection the character after the caret,
                // and keeps the caret where the selection began. For example, "abcdef" with start
                // 2 and length 3 becomes "abf" with the caret at 2.
                int pos = tb.SelectionStart;
                // With no selection and the caret at the end, length is 0 and nothing is removed.
                // Setting Text raises TextChanged, so the edit is written to the value through
                // TextBoxChanged.
                int length = tb.SelectionLength == 0 && pos < tb.Text.Length ? 1 : tb.SelectionLength;
                tb.Text = tb.Text.Substring( 0, pos ) + tb.Text.Substring( pos + length );
                tb.SelectionStart = pos;
            }
        }

        /// <summary>
        /// Handle the paste command, uses the current focuse.
        /// </summary>
        private void EditPaste()
        {
            // Inserts before the selected node in that node's parent. If the root is selected, the
            // root becomes the parent and its Index of 0 puts the new value first in the file.
            if ( ActiveControl is TreeView && clipboardValue != null && treeView.SelectedNode != null ) {
                Value val = clipboardValue.Copy();
                TreeNode parent = treeView.SelectedNode.Parent;
				if ( parent == null )
					parent = treeView.SelectedNode;

                // Rebuilt for the target parent in the same way as in NodeIndent.
                if ( val is UnknownToken ) {
                    object sourceVal = val.Val;
                    val = ((Token) parent.Tag).LoadToken( val.Name );
                    val.Val = sourceVal;
                }

                TreeNode node = new TreeNode();
                node.Tag = val;
                node.Text = NodeName( node );
                if ( val is ValueList ) {
                    AddChildren( node.Nodes, (ValueList) val );
                }

                // Inserting at the selected node's index puts the new node before it, and the
                // selected node shifts one place later.
                int index = treeView.SelectedNode.Index;
                parent.Nodes.Insert( index, node );
                Token token = (Token) parent.Tag;
                token.Insert( index, val );

                // Likely changed the state.
                tokenFile.Validate( true );
                treeView.SelectedNode = node;
                node.EnsureVisible();
                // The pasted node and each ancestor are recoloured.
                for ( ; node != null; node = node.Parent )
                    ColorNode( node );
            }
            else if ( ActiveControl is TextBox ) {
                ((TextBox) ActiveControl).Paste();
            }
        }

        /// <summary>
        /// Handle the undo command, uses the current focuse.
        /// </summary>
        private void EditUndo()
        {
            // ClearUndo right after Undo means a second Ctrl+Z does not redo the change. Undo
            // changes Text, so TextChanged writes the restored text back to the value.
            if ( ActiveControl is TextBox ) {
                ((TextBox) ActiveControl).Undo();
                ((TextBox) ActiveControl).ClearUndo();
            }
        }

        /// <summary>
        /// Handle changes to a value text box.
        /// </summary>
        private void TextBoxChanged( TextBox tb )
        {
            // Writes the edited text into the selected value. Any exception from the Val setter
            // counts as a parse failure, and the box is then restored from the value.
            string s = tb.Text;
            TreeNode node = treeView.SelectedNode;
            Value value = (Value) node.Tag;
            // Boxes are shown only for a SimpleValue or a folded SingleToken, so a non-comment
            // Token here stands for its one child at index 0.
            if ( value is Token && ! (value is CommentToken) ) {
                value = (Value) ((Token) value)[0];
            }
            
			try {
				value.Val = s;
				statusBar.Text = "";

				// Well, reparse so that any changes...
                node.Text = NodeName( node );
				tokenFile.Validate( true );
				for ( ; node != null; node = node.Parent )
					ColorNode( node );
			}
			catch {
				// Restoring the text raises TextChanged again with the old, parseable text, which
				// clears the status bar, so the message is set after it. The caret is then put at
				// the end.
				tb.Text = value.ToString();
				tb.SelectionStart = tb.Text.Length;
				statusBar.Text = "Can't parse string!";
			}
        }


		/// <summary>
		/// Builds and lays out every control, menu and toolbar button. menuCompactTree starts
		/// checked. Each toolbar button's Tag string is what ToolBarButtonClick matches on. The
		/// dock order of the form's controls follows the order passed to Controls.AddRange.
		/// </summary>
		private void InitializeComponent() 
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = 
					new System.Resources.ResourceManager( typeof(MainForm) );
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.labelName = new System.Windows.Forms.Label();
			this.menuFind = new System.Windows.Forms.MenuItem();
			this.menuUndo = new System.Windows.Forms.MenuItem();
			this.menuIndent = new System.Windows.Forms.MenuItem();
			this.menuCompactTree = new System.Windows.Forms.MenuItem();
			this.toolBarPaste = new System.Windows.Forms.ToolBarButton();
			this.menuFirstError = new System.Windows.Forms.MenuItem();
			this.panelFile = new System.Windows.Forms.Panel();
			this.menuNavigate = new System.Windows.Forms.MenuItem();
			this.toolBarSep1 = new System.Windows.Forms.ToolBarButton();
			this.toolBarCopy = new System.Windows.Forms.ToolBarButton();
			this.toolBarSep3 = new System.Windows.Forms.ToolBarButton();
			this.toolBarQuit = new System.Windows.Forms.ToolBarButton();
			this.menuEdit = new System.Windows.Forms.MenuItem();
			this.menuQuit = new System.Windows.Forms.MenuItem();
			this.menuSep2 = new System.Windows.Forms.MenuItem();
			this.panelText = new System.Windows.Forms.Panel();
			this.textBoxValue = new System.Windows.Forms.TextBox();
			this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.toolBarCut = new System.Windows.Forms.ToolBarButton();
			this.menuCopy = new System.Windows.Forms.MenuItem();
			this.toolBarRefresh = new System.Windows.Forms.ToolBarButton();
			this.toolBar = new System.Windows.Forms.ToolBar();
			this.menuPreviousError = new System.Windows.Forms.MenuItem();
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.toolBarAbout = new System.Windows.Forms.ToolBarButton();
			this.menuSep1 = new System.Windows.Forms.MenuItem();
			this.menuLastError = new System.Windows.Forms.MenuItem();
			this.menuPaste = new System.Windows.Forms.MenuItem();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.toolBarOpen = new System.Windows.Forms.ToolBarButton();
			this.menuOutdent = new System.Windows.Forms.MenuItem();
			this.toolBarDelete = new System.Windows.Forms.ToolBarButton();
			this.panel = new System.Windows.Forms.Panel();
			this.label5 = new System.Windows.Forms.Label();
			this.menuUp = new System.Windows.Forms.MenuItem();
			this.splitter = new System.Windows.Forms.Splitter();
			this.menuHelp = new System.Windows.Forms.MenuItem();
			this.label1 = new System.Windows.Forms.Label();
			this.menuSave = new System.Windows.Forms.MenuItem();
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.menuMove = new System.Windows.Forms.MenuItem();
			this.toolBarIndent = new System.Windows.Forms.ToolBarButton();
			this.menuRevert = new System.Windows.Forms.MenuItem();
			this.toolBarDown = new System.Windows.Forms.ToolBarButton();
			this.menuCut = new System.Windows.Forms.MenuItem();
			this.toolBarSave = new System.Windows.Forms.ToolBarButton();
			this.menuDelete = new System.Windows.Forms.MenuItem();
			this.panelNumber = new System.Windows.Forms.Panel();
			this.comboBoxFormat = new System.Windows.Forms.ComboBox();
			this.toolBarOutdent = new System.Windows.Forms.ToolBarButton();
			this.labelHeader = new System.Windows.Forms.Label();
			this.menuAbout = new System.Windows.Forms.MenuItem();
			this.toolBarUp = new System.Windows.Forms.ToolBarButton();
			this.menuNextError = new System.Windows.Forms.MenuItem();
			this.textBoxString = new System.Windows.Forms.TextBox();
			this.menuFile = new System.Windows.Forms.MenuItem();
			this.menuRefresh = new System.Windows.Forms.MenuItem();
			this.treeView = new System.Windows.Forms.TreeView();
			this.toolBarSep2 = new System.Windows.Forms.ToolBarButton();
			this.toolbarImageList = new System.Windows.Forms.ImageList(this.components);
			this.menuDown = new System.Windows.Forms.MenuItem();
			this.menuOpen = new System.Windows.Forms.MenuItem();
			this.panelFile.SuspendLayout();
			this.panelText.SuspendLayout();
			this.panel.SuspendLayout();
			this.panelNumber.SuspendLayout();
			this.SuspendLayout();
			// 
			// progressBar
			// 
			this.progressBar.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.progressBar.Location = new System.Drawing.Point(0, 408);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(632, 23);
			this.progressBar.Step = 1;
			this.progressBar.TabIndex = 2;
			this.progressBar.Visible = false;
			// 
			// labelName
			// 
			this.labelName.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelName.Location = new System.Drawing.Point(8, 8);
			this.labelName.Name = "labelName";
			this.labelName.Size = new System.Drawing.Size(300, 32);
			this.labelName.TabIndex = 1;
			// 
			// menuFind
			// 
			this.menuFind.Index = 6;
			this.menuFind.Shortcut = System.Windows.Forms.Shortcut.CtrlF;
			this.menuFind.Text = "&Find";
			this.menuFind.Click += new System.EventHandler(this.MenuFindClick);
			// 
			// menuUndo
			// 
			this.menuUndo.Index = 0;
			this.menuUndo.Shortcut = System.Windows.Forms.Shortcut.CtrlZ;
			this.menuUndo.Text = "&Undo";
			this.menuUndo.Click += new System.EventHandler(this.MenuUndoClick);
			// 
			// menuIndent
			// 
			this.menuIndent.Index = 2;
			this.menuIndent.Text = "&Indent";
			this.menuIndent.Click += new System.EventHandler(this.MenuIndentClick);
			// 
			// menuCompactTree
			// 
			this.menuCompactTree.Checked = true;
			this.menuCompactTree.Index = 1;
			this.menuCompactTree.Shortcut = System.Windows.Forms.Shortcut.F2;
			this.menuCompactTree.Text = "&Compact Tree";
			this.menuCompactTree.Click += new System.EventHandler(this.MenuCompactTreeClick);
			// 
			// toolBarPaste
			// 
			this.toolBarPaste.ImageIndex = 5;
			this.toolBarPaste.Tag = "Paste";
			this.toolBarPaste.ToolTipText = "Paste";
			// 
			// menuFirstError
			// 
			this.menuFirstError.Index = 0;
			this.menuFirstError.Text = "&First";
			this.menuFirstError.Click += new System.EventHandler(this.MenuFirstErrorClick);
			// 
			// panelFile
			// 
			this.panelFile.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.labelHeader,
																					this.label1,
																					this.comboBoxFormat,
																					this.label5});
			this.panelFile.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelFile.Location = new System.Drawing.Point(317, 92);
			this.panelFile.Name = "panelFile";
			this.panelFile.Size = new System.Drawing.Size(315, 64);
			this.panelFile.TabIndex = 8;
			this.panelFile.Visible = false;
			// 
			// menuNavigate
			// 
			this.menuNavigate.Index = 3;
			this.menuNavigate.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuFirstError,
																						 this.menuPreviousError,
																						 this.menuNextError,
																						 this.menuLastError});
			this.menuNavigate.Text = "&Navigate";
			// 
			// toolBarSep1
			// 
			this.toolBarSep1.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// toolBarCopy
			// 
			this.toolBarCopy.ImageIndex = 4;
			this.toolBarCopy.Tag = "Copy";
			this.toolBarCopy.ToolTipText = "Copy";
			// 
			// toolBarSep3
			// 
			this.toolBarSep3.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// toolBarQuit
			// 
			this.toolBarQuit.ImageIndex = 12;
			this.toolBarQuit.Tag = "Quit";
			this.toolBarQuit.ToolTipText = "Quit";
			// 
			// menuEdit
			// 
			this.menuEdit.Index = 1;
			this.menuEdit.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuUndo,
																					 this.menuCut,
																					 this.menuCopy,
																					 this.menuPaste,
																					 this.menuDelete,
																					 this.menuSep2,
																					 this.menuFind});
			this.menuEdit.Text = "&Edit";
			// 
			// menuQuit
			// 
			this.menuQuit.Index = 5;
			this.menuQuit.Shortcut = System.Windows.Forms.Shortcut.CtrlQ;
			this.menuQuit.Text = "&Quit";
			this.menuQuit.Click += new System.EventHandler(this.MenuQuitClick);
			// 
			// menuSep2
			// 
			this.menuSep2.Index = 5;
			this.menuSep2.Text = "-";
			// 
			// panelText
			// 
			this.panelText.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.textBoxString});
			this.panelText.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelText.DockPadding.Left = 8;
			this.panelText.DockPadding.Top = 8;
			this.panelText.Location = new System.Drawing.Point(317, 52);
			this.panelText.Name = "panelText";
			this.panelText.Size = new System.Drawing.Size(315, 356);
			this.panelText.TabIndex = 6;
			this.panelText.Visible = false;
			// 
			// textBoxValue
			// 
			this.textBoxValue.Location = new System.Drawing.Point(8, 8);
			this.textBoxValue.Name = "textBoxValue";
			this.textBoxValue.Size = new System.Drawing.Size(240, 20);
			this.textBoxValue.TabIndex = 4;
			this.textBoxValue.Text = "";
			this.textBoxValue.TextChanged += new System.EventHandler(this.TextBoxValueTextChanged);
			// 
			// saveFileDialog
			// 
			this.saveFileDialog.AddExtension = false;
			this.saveFileDialog.Filter = "All files|*.*";
			// 
			// openFileDialog
			// 
			this.openFileDialog.AddExtension = false;
			this.openFileDialog.Filter = "All files|*.*";
			// 
			// toolBarCut
			// 
			this.toolBarCut.ImageIndex = 3;
			this.toolBarCut.Tag = "Cut";
			this.toolBarCut.ToolTipText = "Cut";
			// 
			// menuCopy
			// 
			this.menuCopy.Index = 2;
			this.menuCopy.Shortcut = System.Windows.Forms.Shortcut.CtrlC;
			this.menuCopy.Text = "Cop&y";
			this.menuCopy.Click += new System.EventHandler(this.MenuCopyClick);
			// 
			// toolBarRefresh
			// 
			this.toolBarRefresh.ImageIndex = 2;
			this.toolBarRefresh.Tag = "Refresh";
			this.toolBarRefresh.ToolTipText = "Refresh";
			// 
			// toolBar
			// 
			this.toolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																						this.toolBarOpen,
																						this.toolBarSave,
																						this.toolBarRefresh,
																						this.toolBarSep1,
																						this.toolBarCut,
																						this.toolBarCopy,
																						this.toolBarPaste,
																						this.toolBarDelete,
																						this.toolBarSep2,
																						this.toolBarUp,
																						this.toolBarDown,
																						this.toolBarIndent,
																						this.toolBarOutdent,
																						this.toolBarSep3,
																						this.toolBarAbout,
																						this.toolBarQuit});
			this.toolBar.DropDownArrows = true;
			this.toolBar.ImageList = this.toolbarImageList;
			this.toolBar.Location = new System.Drawing.Point(0, 0);
			this.toolBar.Name = "toolBar";
			this.toolBar.ShowToolTips = true;
			this.toolBar.Size = new System.Drawing.Size(632, 28);
			this.toolBar.TabIndex = 1;
			this.toolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.ToolBarButtonClick);
			// 
			// menuPreviousError
			// 
			this.menuPreviousError.Index = 1;
			this.menuPreviousError.Shortcut = System.Windows.Forms.Shortcut.CtrlP;
			this.menuPreviousError.Text = "&Previous";
			this.menuPreviousError.Click += new System.EventHandler(this.MenuPreviousErrorClick);
			// 
			// statusBar
			// 
			this.statusBar.Location = new System.Drawing.Point(0, 431);
			this.statusBar.Name = "statusBar";
			this.statusBar.Size = new System.Drawing.Size(632, 22);
			this.statusBar.TabIndex = 1;
			this.statusBar.Text = "Drop file above to open.";
			// 
			// toolBarAbout
			// 
			this.toolBarAbout.ImageIndex = 11;
			this.toolBarAbout.Tag = "About";
			this.toolBarAbout.ToolTipText = "About...";
			// 
			// menuSep1
			// 
			this.menuSep1.Index = 4;
			this.menuSep1.Text = "-";
			// 
			// menuLastError
			// 
			this.menuLastError.Index = 3;
			this.menuLastError.Text = "&Last";
			this.menuLastError.Click += new System.EventHandler(this.MenuLastErrorClick);
			// 
			// menuPaste
			// 
			this.menuPaste.Index = 3;
			this.menuPaste.Shortcut = System.Windows.Forms.Shortcut.CtrlV;
			this.menuPaste.Text = "&Paste";
			this.menuPaste.Click += new System.EventHandler(this.MenuPasteClick);
			// 
			// menuItem7
			// 
			this.menuItem7.Index = -1;
			this.menuItem7.Text = "About...";
			// 
			// toolBarOpen
			// 
			this.toolBarOpen.ImageIndex = 0;
			this.toolBarOpen.Tag = "Open";
			this.toolBarOpen.ToolTipText = "Open...";
			// 
			// menuOutdent
			// 
			this.menuOutdent.Index = 3;
			this.menuOutdent.Text = "&Outdent";
			this.menuOutdent.Click += new System.EventHandler(this.MenuOutdentClick);
			// 
			// toolBarDelete
			// 
			this.toolBarDelete.ImageIndex = 6;
			this.toolBarDelete.Tag = "Delete";
			this.toolBarDelete.ToolTipText = "Delete";
			// 
			// panel
			// 
			this.panel.Controls.AddRange(new System.Windows.Forms.Control[] {
																				this.labelName});
			this.panel.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel.Location = new System.Drawing.Point(317, 28);
			this.panel.Name = "panel";
			this.panel.Size = new System.Drawing.Size(315, 24);
			this.panel.TabIndex = 5;
			// 
			// label5
			// 
			this.label5.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label5.Location = new System.Drawing.Point(8, 32);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(64, 23);
			this.label5.TabIndex = 5;
			this.label5.Text = "Format:";
			// 
			// menuUp
			// 
			this.menuUp.Index = 0;
			this.menuUp.Text = "&Up";
			this.menuUp.Click += new System.EventHandler(this.MenuUpClick);
			// 
			// splitter
			// 
			this.splitter.BackColor = System.Drawing.SystemColors.ControlDark;
			this.splitter.Location = new System.Drawing.Point(315, 28);
			this.splitter.MinExtra = 200;
			this.splitter.MinSize = 200;
			this.splitter.Name = "splitter";
			this.splitter.Size = new System.Drawing.Size(2, 380);
			this.splitter.TabIndex = 4;
			this.splitter.TabStop = false;
			// 
			// menuHelp
			// 
			this.menuHelp.Index = 4;
			this.menuHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuAbout,
																					 this.menuCompactTree});
			this.menuHelp.Text = "&Help";
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(64, 23);
			this.label1.TabIndex = 7;
			this.label1.Text = "Header:";
			// 
			// menuSave
			// 
			this.menuSave.Index = 1;
			this.menuSave.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
			this.menuSave.Text = "&Save...";
			this.menuSave.Click += new System.EventHandler(this.MenuSaveClick);
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuFile,
																					 this.menuEdit,
																					 this.menuMove,
																					 this.menuNavigate,
																					 this.menuHelp});
			// 
			// menuMove
			// 
			this.menuMove.Index = 2;
			this.menuMove.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuUp,
																					 this.menuDown,
																					 this.menuIndent,
																					 this.menuOutdent});
			this.menuMove.Text = "&Move";
			// 
			// toolBarIndent
			// 
			this.toolBarIndent.ImageIndex = 10;
			this.toolBarIndent.Tag = "Indent";
			this.toolBarIndent.ToolTipText = "Indent";
			// 
			// menuRevert
			// 
			this.menuRevert.Index = 3;
			this.menuRevert.Shortcut = System.Windows.Forms.Shortcut.CtrlR;
			this.menuRevert.Text = "&Revert";
			this.menuRevert.Click += new System.EventHandler(this.MenuRevertClick);
			// 
			// toolBarDown
			// 
			this.toolBarDown.ImageIndex = 8;
			this.toolBarDown.Tag = "Down";
			this.toolBarDown.ToolTipText = "Down";
			// 
			// menuCut
			// 
			this.menuCut.Index = 1;
			this.menuCut.Shortcut = System.Windows.Forms.Shortcut.CtrlX;
			this.menuCut.Text = "&Cut";
			this.menuCut.Click += new System.EventHandler(this.MenuCutClick);
			// 
			// toolBarSave
			// 
			this.toolBarSave.ImageIndex = 1;
			this.toolBarSave.Tag = "Save";
			this.toolBarSave.ToolTipText = "Save...";
			// 
			// menuDelete
			// 
			this.menuDelete.Index = 4;
			this.menuDelete.Shortcut = System.Windows.Forms.Shortcut.Del;
			this.menuDelete.Text = "&Delete";
			this.menuDelete.Click += new System.EventHandler(this.MenuDeleteClick);
			// 
			// panelNumber
			// 
			this.panelNumber.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.textBoxValue});
			this.panelNumber.Dock = System.Windows.Forms.DockStyle.Top;
			this.panelNumber.Location = new System.Drawing.Point(317, 52);
			this.panelNumber.Name = "panelNumber";
			this.panelNumber.Size = new System.Drawing.Size(315, 40);
			this.panelNumber.TabIndex = 7;
			this.panelNumber.Visible = false;
			// 
			// comboBoxFormat
			// 
			this.comboBoxFormat.Items.AddRange(new object[] {
																"Binary",
																"Compressed",
																"Unicode"});
			this.comboBoxFormat.Location = new System.Drawing.Point(64, 32);
			this.comboBoxFormat.Name = "comboBoxFormat";
			this.comboBoxFormat.Size = new System.Drawing.Size(152, 21);
			this.comboBoxFormat.TabIndex = 6;
			this.comboBoxFormat.SelectedIndexChanged += new System.EventHandler(this.ComboBoxFormatSelectedIndexChanged);
			// 
			// toolBarOutdent
			// 
			this.toolBarOutdent.ImageIndex = 9;
			this.toolBarOutdent.Tag = "Outdent";
			this.toolBarOutdent.ToolTipText = "Outdent";
			// 
			// labelHeader
			// 
			this.labelHeader.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labelHeader.Location = new System.Drawing.Point(64, 8);
			this.labelHeader.Name = "labelHeader";
			this.labelHeader.Size = new System.Drawing.Size(232, 25);
			this.labelHeader.TabIndex = 8;
			// 
			// menuAbout
			// 
			this.menuAbout.Index = 0;
			this.menuAbout.Shortcut = System.Windows.Forms.Shortcut.F1;
			this.menuAbout.Text = "&About...";
			this.menuAbout.Click += new System.EventHandler(this.MenuAboutClick);
			// 
			// toolBarUp
			// 
			this.toolBarUp.ImageIndex = 7;
			this.toolBarUp.Tag = "Up";
			this.toolBarUp.ToolTipText = "Up";
			// 
			// menuNextError
			// 
			this.menuNextError.Index = 2;
			this.menuNextError.Shortcut = System.Windows.Forms.Shortcut.CtrlN;
			this.menuNextError.Text = "&Next";
			this.menuNextError.Click += new System.EventHandler(this.MenuNextErrorClick);
			// 
			// textBoxString
			// 
			this.textBoxString.AcceptsReturn = true;
			this.textBoxString.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBoxString.Location = new System.Drawing.Point(8, 8);
			this.textBoxString.Multiline = true;
			this.textBoxString.Name = "textBoxString";
			this.textBoxString.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBoxString.Size = new System.Drawing.Size(307, 348);
			this.textBoxString.TabIndex = 4;
			this.textBoxString.Text = "";
			this.textBoxString.WordWrap = false;
			this.textBoxString.TextChanged += new System.EventHandler(this.TextBoxStringTextChanged);
			// 
			// menuFile
			// 
			this.menuFile.Index = 0;
			this.menuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuOpen,
																					 this.menuSave,
																					 this.menuRefresh,
																					 this.menuRevert,
																					 this.menuSep1,
																					 this.menuQuit});
			this.menuFile.Text = "&File";
			// 
			// menuRefresh
			// 
			this.menuRefresh.Index = 2;
			this.menuRefresh.Shortcut = System.Windows.Forms.Shortcut.F5;
			this.menuRefresh.Text = "Refresh";
			this.menuRefresh.Click += new System.EventHandler(this.MenuRefreshClick);
			// 
			// treeView
			// 
			this.treeView.AllowDrop = true;
			this.treeView.Dock = System.Windows.Forms.DockStyle.Left;
			this.treeView.FullRowSelect = true;
			this.treeView.ImageIndex = -1;
			this.treeView.Location = new System.Drawing.Point(0, 28);
			this.treeView.Name = "treeView";
			this.treeView.SelectedImageIndex = -1;
			this.treeView.Size = new System.Drawing.Size(315, 380);
			this.treeView.TabIndex = 3;
			this.treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.TreeViewAfterSelect);
			this.treeView.DragEnter += new System.Windows.Forms.DragEventHandler(this.TreeViewDragEnter);
			this.treeView.DragDrop += new System.Windows.Forms.DragEventHandler(this.TreeViewDragDrop);
			// 
			// toolBarSep2
			// 
			this.toolBarSep2.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// toolbarImageList
			// 
			this.toolbarImageList.ImageSize = new System.Drawing.Size(16, 16);
			this.toolbarImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("toolbarImageList.ImageStream")));
			this.toolbarImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// menuDown
			// 
			this.menuDown.Index = 1;
			this.menuDown.Text = "&Down";
			this.menuDown.Click += new System.EventHandler(this.MenuDownClick);
			// 
			// menuOpen
			// 
			this.menuOpen.Index = 0;
			this.menuOpen.Shortcut = System.Windows.Forms.Shortcut.CtrlO;
			this.menuOpen.Text = "&Open...";
			this.menuOpen.Click += new System.EventHandler(this.MenuOpenClick);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(632, 453);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.panelFile,
																		  this.panelNumber,
																		  this.panelText,
																		  this.panel,
																		  this.splitter,
																		  this.treeView,
																		  this.toolBar,
																		  this.progressBar,
																		  this.statusBar});
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Archibald";
			this.Activated += new System.EventHandler(this.MainFormActivated);
			this.panelFile.ResumeLayout(false);
			this.panelText.ResumeLayout(false);
			this.panel.ResumeLayout(false);
			this.panelNumber.ResumeLayout(false);
			this.ResumeLayout(false);

		}

        /// <summary>
        /// Ctrl + Q = Menu File > Quit
        /// </summary>
        private void MenuQuitClick(object sender, System.EventArgs e)
        {
            // Ends the message loop and closes the form.
            Application.Exit();
        }

        /// <summary>
        /// Ctrl + O = Menu File > Open
        /// </summary>
        private void MenuOpenClick(object sender, System.EventArgs e)
        {
            OpenFile();
        }

        /// <summary>
        /// Handle mouse clicks on Tool Bar icons.
        /// </summary>
        private void ToolBarButtonClick(object sender, ToolBarButtonClickEventArgs e)
        {
            // Dispatches on the Tag strings set in InitializeComponent, so changing a Tag there
            // means changing the matching string here.
            if ( e.Button.Tag.Equals("Open") ) {
                OpenFile();
            }
            else if ( e.Button.Tag.Equals("Save") ) {
                SaveFile();
            }
            else if ( e.Button.Tag.Equals("Refresh") ) {
                // Rebuilds from memory; Revert is the command that rereads the disk.
                UpdateTree();
            }
            else if ( e.Button.Tag.Equals("Cut") ) {
                EditCut();
            }
            else if ( e.Button.Tag.Equals("Copy") ) {
                EditCopy();
            }
            else if ( e.Button.Tag.Equals("Paste") ) {
                EditPaste();
            }
            else if ( e.Button.Tag.Equals("Delete") ) {
                EditDelete();
            }
            else if ( e.Button.Tag.Equals("Up") ) {
                NodeMove( -1 );
            }
            else if ( e.Button.Tag.Equals("Down") ) {
                NodeMove( 1 );
            }
            else if ( e.Button.Tag.Equals("Indent") ) {
                NodeIndent();
            }
            else if ( e.Button.Tag.Equals("Outdent") ) {
                NodeOutdent();
            }
            else if ( e.Button.Tag.Equals("About") ) {
                About();
            }
            else if ( e.Button.Tag.Equals("Quit") ) {
                Application.Exit();
            }
        }

        /// <summary>
        /// Ctrl + S
        /// </summary>
        private void MenuSaveClick( object sender, EventArgs e )
        {
            SaveFile();
        }

        /// <summary>
        /// F5
        /// </summary>
        private void MenuRefreshClick(object sender, System.EventArgs e)
        {
            UpdateTree();
        }

        /// <summary>
        /// Item selected in tree.
        /// </summary>
        private void TreeViewAfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            // Shows at most one detail panel for the node, then sets the status line. Setting a
            // text box's Text can raise TextChanged, which runs TextBoxChanged for the new node.
            Value value = (Value) e.Node.Tag;
            PanelsUnselect();

            // Fill in File or Item details...
            if ( value is TokenFile ) {
                TokenFile tf = (TokenFile) value;
                
                int index = fileName.LastIndexOf( @"\" );
                string caption = fileName.Substring( index+1 );
                labelName.Text = caption;

                labelHeader.Text = tf.Header;
                // The combo items are added in the order Binary, Compressed, Unicode, and the cast
                // maps each format value to that index, so the two orders must agree. A changed
                // index raises SelectedIndexChanged, which writes the format back to the file.
                comboBoxFormat.SelectedIndex = (int) tf.Format;
                // The format can be changed only when the file supports both binary and Unicode.
                comboBoxFormat.Enabled = tf.DoesBinary && tf.DoesUnicode;
                panelFile.Visible = true;
            }
            else {
                if ( menuCompactTree.Checked ) {
                    labelName.Text = value.Name;
                }
                else {
                    // Outside compact mode, the type name is appended, as in "Name : SimpleValue".
                    labelName.Text = value.Name + " : " + value.GetType().Name;
                }
                if ( value is SimpleValue || 
                     menuCompactTree.Checked && value is SingleToken && ((Token) value).Count == 1 ) {
                    if ( value.Val is string ) {
                        string s = (string) value.Val;
                        // Short single-line strings go to the one-line box. For example, 39
                        // characters with no newline use textBoxValue, while 40 characters or any
                        // "\n" use the multiline textBoxString.
                        if ( s.Length < 40 && s.IndexOf( "\n" ) < 0 ) {
                            textBoxValue.Text = value.ToString();
                            // Clears undo so Ctrl+Z cannot bring back the previous node's text.
                            textBoxValue.ClearUndo();
                            panelNumber.Visible = true;
                        }
                        else {
                            textBoxString.Text = value.ToString();
                            textBoxString.ClearUndo();
                            panelText.Visible = true;
                        }
                    }
                    else if ( value is SimpleValue || value is SingleToken ) {
                        textBoxValue.Text = value.ToString();
                        textBoxValue.ClearUndo();
                        panelNumber.Visible = true;
                    }
                }
            }

            // Set up the status line...
            if ( value.Status != TokenStatus.OK ) {
                statusBar.Text = value.Status.ToString();
            }
            else if ( menuCompactTree.Checked && value is SingleToken && ((Token) value).Count == 1 ) {
                value = (Value) ((ValueList) value)[0];
                if ( value.Status != TokenStatus.OK ) {
                    statusBar.Text = value.Status.ToString();
                }
                else {
                    statusBar.Text = "";
                }
            }
            else if ( ! value.IsValid ) {
                statusBar.Text = "There are errors in child nodes!";
            }
            else {
                statusBar.Text = "";
            }
        }

        private void MenuIndentClick(object sender, System.EventArgs e)
        {
            NodeIndent();
        }

        private void MenuOutdentClick(object sender, System.EventArgs e)
        {
            NodeOutdent();
        }

        private void MenuUpClick(object sender, System.EventArgs e)
        {
            NodeMove( -1 );
        }

        private void MenuDownClick(object sender, System.EventArgs e)
        {
            NodeMove( 1 );
        }

        private void MenuFirstErrorClick(object sender, System.EventArgs e)
        {
            // Starts a forward pre-order search from the root, so the first match in display order
            // is selected.
            if ( treeView.Nodes.Count == 0 || ! SelectNode( treeView.Nodes[ 0 ], 1 ) ) {
                statusBar.Text = "No nodes found!";
            }
        }

        private void MenuPreviousErrorClick(object sender, System.EventArgs e)
        {
            TreeNode node = treeView.SelectedNode;
            if ( node == null )
                return;
            // The previous node in pre-order is the deepest last descendant of the previous
            // sibling, or the parent if there is none. This holds whether or not nodes are
            // expanded.
            if ( node.PrevNode != null ) {
                node = node.PrevNode;
                while ( node.Nodes.Count > 0 )
                    node = node.Nodes[ node.Nodes.Count - 1 ];
            }
            else
                node = node.Parent;

            while ( node != null ) {
                Value value = (Value) node.Tag;
                if ( searching && value.Flag || ! searching && value.Status != TokenStatus.OK ) {
                    treeView.SelectedNode = node;
                    node.EnsureVisible();
                    return;
                }

                if ( menuCompactTree.Checked && value is SingleToken && ((Token) value).Count == 1 ) {
                    value = (Value) ((ValueList) value)[0];
                    if ( searching && value.Flag || ! searching && value.Status != TokenStatus.OK ) {
                        treeView.SelectedNode = node;
                        node.EnsureVisible();
                        return;
                    }
                }

                if ( node.PrevNode != null ) {
                    node = node.PrevNode;
                    while ( node.Nodes.Count > 0 )
                        node = node.Nodes[ node.Nodes.Count - 1 ];
                }
                else
                    node = node.Parent;
            }

            // The search walked past the root without a match.
            statusBar.Text = "No earlier nodes!";
        }

        private void MenuNextErrorClick(object sender, System.EventArgs e)
        {
            TreeNode node = treeView.SelectedNode;
            if ( node == null )
                return;
            // The next node in pre-order is the first child, or else the next sibling of the
            // nearest ancestor (or self) that has one.
            if ( node.Nodes.Count > 0 )
                node = node.Nodes[ 0 ];
            else {
                while ( node != null && node.NextNode == null )
                    node = node.Parent;
                if ( node != null )
                    node = node.NextNode;
            }

            while ( node != null ) {
                Value value = (Value) node.Tag;
                if ( searching && value.Flag || ! searching && value.Status != TokenStatus.OK ) {
                    treeView.SelectedNode = node;
                    node.EnsureVisible();
                    return;
                }

                if ( menuCompactTree.Checked && value is SingleToken && ((Token) value).Count == 1 ) {
                    value = (Value) ((ValueList) value)[0];
                    if ( searching && value.Flag || ! searching && value.Status != TokenStatus.OK ) {
                        treeView.SelectedNode = node;
                        node.EnsureVisible();
                        return;
                    }
                }

                if ( node.Nodes.Count > 0 )
                    node = node.Nodes[ 0 ];
                else {
                    while ( node != null && node.NextNode == null )
                        node = node.Parent;
                    if ( node != null )
                        node = node.NextNode;
                }
            }

            // The walk ran off the end of the tree without a match.
            statusBar.Text = "No later nodes!";
        }

        private void MenuLastErrorClick(object sender, System.EventArgs e)
        {
            // A backward search from the root reaches the last match in display order first.
            if ( treeView.Nodes.Count == 0 || ! SelectNode( treeView.Nodes[ 0 ], -1 ) ) {
                statusBar.Text = "No nodes found!";
            }
        }

        private void TextBoxValueTextChanged(object sender, System.EventArgs e)
        {
            TextBoxChanged( textBoxValue );
        }

        private void TextBoxStringTextChanged(object sender, System.EventArgs e)
        {
            TextBoxChanged( textBoxString );
        }
        
        private void MenuCompactTreeClick(object sender, System.EventArgs e)
        {
            // Folding changes which nodes exist, so the tree is rebuilt.
            menuCompactTree.Checked = ! menuCompactTree.Checked;
            UpdateTree();
        }

        /// <summary>
        /// Ctrl + Z
        /// </summary>
        private void MenuUndoClick(object sender, System.EventArgs e)
        {
            EditUndo();
        }

        /// <summary>
        /// Ctrl + X
        /// </summary>
        private void MenuCutClick(object sender, System.EventArgs e)
        {
            EditCut();
        }

        /// <summary>
        /// Ctrl + C
        /// </summary>
        private void MenuCopyClick(object sender, System.EventArgs e)
        {
            EditCopy();
        }

        /// <summary>
        /// Ctrl + V
        /// </summary>
        private void MenuPasteClick(object sender, System.EventArgs e)
        {
            EditPaste();
        }

        /// <summary>
        /// Del
        /// </summary>
        private void MenuDeleteClick(object sender, System.EventArgs e)
        {
            EditDelete();
        }

        /// <summary>
        /// Ctrl + R
        /// </summary>
        private void MenuRevertClick( object sender, EventArgs e )
        {
            // Rereads the file from disk, dropping in-memory edits and search mode.
            ReadFile( fileName );
        }

        private void TreeViewDragEnter(object sender, System.Windows.Forms.DragEventArgs e)
        {
            // Only file drops are accepted, shown with the copy cursor.
            if ( e.Data.GetDataPresent( DataFormats.FileDrop ) ) {
                e.Effect = DragDropEffects.Copy;
            }
            else {
                e.Effect = DragDropEffects.None;
            }
        }

        private void TreeViewDragDrop(object sender, System.Windows.Forms.DragEventArgs e)
        {
            string[] files = (string[]) e.Data.GetData( DataFormats.FileDrop );
            // Only the first dropped file is read.
            this.ReadFile( files[ 0 ] );
        }
        
        private void ComboBoxFormatSelectedIndexChanged(object sender, System.EventArgs e)
        {
            // The header label is refreshed because tokenFile.Header is read again after the
            // format changes.
            tokenFile.Format = (TokenFile.FileFormat) comboBoxFormat.SelectedIndex;
            labelHeader.Text = tokenFile.Header;
        }

        private void MenuAboutClick(object sender, System.EventArgs e)
        {
            About();
        }

        private void MainFormActivated(object sender, System.EventArgs e)
        {
            // Activated fires each time the window regains focus; the flag limits loading to the
            // first time.
            if ( ! started ) {
                started = true;

                if ( fileName != null ) {
                    // Wait for the screen to repaint...
                    Application.DoEvents();
                    ReadFile( fileName );
                }
            }
        }

        private void MenuFindClick(object sender, EventArgs e)
        {
            if ( tokenFile == null )
                return;

            SearchDialog searchDialog = new SearchDialog( tokenFile );
            if ( DialogResult.OK == searchDialog.ShowDialog() ) {
                // Only a positive count switches to search mode. UpdateTree then colours flagged
                // nodes green, and SelectNode moves to the first one from the root, which
                // UpdateTree has just created.
                if ( searchDialog.count > 0 ) {
                    searching = true;
                    UpdateTree();
                    SelectNode( treeView.Nodes[ 0 ], 1 );
                    statusBar.Text = string.Format( "'{0}' found in {1} node(s)!", searchDialog.searchString, searchDialog.count );
                }
                else {
                    statusBar.Text = string.Format( "No nodes with '{0}' found!", searchDialog.searchString );
                }
            }
        }
    }
}
