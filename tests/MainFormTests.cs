/*
 * Drives the editor's MainForm end to end, through its private menu items, controls and handlers
 * reached by reflection, against small token files written into a fresh temporary folder for each
 * test. Each test starts a form with Start, selects tree nodes by index path, clicks menus and
 * then checks the tree's texts, colours and tags, the status bar, or the bytes saved to disk.
 * Modal dialogs block the click that opens them, so a test queues its answer with OnDialog before
 * clicking. The constants World, Route and Clean are also read by TokensTests.
 */
namespace GALDARA.MSTS.Archibald.Tests
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Windows.Forms;
    using GALDARA.MSTS.Tokens;
    using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
    using Xunit;

    /// <summary>
    /// Each job of the editor, driven through MainForm as the program joins it.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        // A comment, an unknown SectionIdx in Static and an Elevation with one value too many.
        internal const string World = @"SIMISA@@@@@@@@@@JINX0w0t______
Tr_Worldfile (
    comment ( Built by hand )
    Tr_Watermark ( -2 )
    VDbIdCount ( 1 )
    Static lbl (
        UiD ( 1 )
        SectionIdx ( 33 )
        FileName ( ""tree one.s"" )
        StaticFlags ( 00100000 )
        Position ( 1.5 -2 3 )
    )
    TrackObj (
        UiD ( 2 )
        Elevation ( 0.25 1 )
    )
)";
        /// <summary>
        /// Name joins two quoted strings with +, Electrified is a hexadecimal value, RouteStart
        /// mixes integer and float values, and MilepostUnitsMiles has no values.
        /// </summary>
        internal const string Route = @"SIMISA@@@@@@@@@@JINX0r1t______
Tr_RouteFile (
    RouteID ( test )
    Name ( ""Test "" + ""Route"" )
    Electrified ( 00000001 )
    RouteStart ( -1 2 3.5 4 )
    Era ( 1950 )
    MilepostUnitsMiles ( )
    Environment ( SpringClear ( sc.env ) )
)";
        /// <summary>
        /// Dropping the SectionIdx line and the second Elevation value leaves a file that validates
        /// with no faults, as TokensTests checks.
        /// </summary>
        internal static readonly string Clean = World.Replace( "SectionIdx ( 33 )", "" ).Replace( "0.25 1", "0.25" );

        /// <summary>
        /// A random folder per test instance, so tests that write the same file names never share
        /// files.
        /// </summary>
        private readonly string dir = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
        private MainForm form;

        public MainFormTests()
        {
            Directory.CreateDirectory( dir );
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete( dir, true );
        }

        /// <summary>
        /// Write a Unicode token file into the test's folder.
        /// </summary>
        internal static string Write( string dir, string name, string text )
        {
            string path = Path.Combine( dir, name );
            File.WriteAllText( path, text, Encoding.Unicode );
            return path;
        }

        private T Field<T>( string name )
        {
            // Reads a private instance field of the current form, so the name must match a field
            // of MainForm exactly, or GetField returns null and the call throws.
            return (T) typeof( MainForm ).GetField( name, BindingFlags.NonPublic | BindingFlags.Instance ).GetValue( form );
        }

        private void Call( string name, params object[] args )
        {
            // Invokes a private handler directly; the arguments must match its parameters in count
            // and type.
            typeof( MainForm ).GetMethod( name, BindingFlags.NonPublic | BindingFlags.Instance ).Invoke( form, args );
        }

        private void Click( string menu )
        {
            Field<MenuItem>( menu ).PerformClick();
        }

        private TreeView Tree
        {
            get { return Field<TreeView>( "treeView" ); }
        }

        private string StatusText
        {
            get { return Field<StatusBar>( "statusBar" ).Text; }
        }

        /// <summary>
        /// The tree node at the path of indexes below the file's node.
        /// </summary>
        private TreeNode Node( params int[] path )
        {
            // Walks from the file's node through one child index per step; for example Node( 0, 3,
            // 1 ) is the file's first token, its fourth child and that child's second child, which
            // in World is Static's SectionIdx.
            return path.Aggregate( Tree.Nodes[ 0 ], ( node, index ) => node.Nodes[ index ] );
        }

        private void Select( params int[] path )
        {
            Tree.SelectedNode = Node( path );
        }

        /// <summary>
        /// Start the program as its Main does, with the arguments, and raise its first activation.
        /// </summary>
        private void Start( params string[] args )
        {
            // Each Start replaces the form, so one test can reopen the program with another file.
            if ( form != null ) {
                form.Dispose();
            }
            form = new MainForm( args );
            form.Show();
            typeof( Form ).GetMethod( "OnActivated", BindingFlags.NonPublic | BindingFlags.Instance ).Invoke( form, new object[] { EventArgs.Empty } );
        }

        /// <summary>
        /// Act on the next modal dialog once it is open.
        /// </summary>
        private static Timer OnDialog( Action<Form> act )
        {
            // A Windows Forms timer ticks through the message loop, and the modal dialog's own
            // loop keeps it ticking while the clicking code waits.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += ( sender, e ) => {
                // Takes the first open form shown modally, which is the dialog that the pending
                // click opened.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault( open => open.Modal );
                if ( dialog != null ) {
                    // The timer is disposed before acting, so it handles one dialog only and
                    // cannot fire again while act runs.
                    timer.Dispose();
                    act( dialog );
                }
            };
            timer.Start();
            // Returned so a test that expects no dialog can stop the timer itself.
            return timer;
        }

        private static void Accept( Form dialog )
        {
            ((Button) dialog.AcceptButton).PerformClick();
        }

        private static string Dump( TreeNodeCollection nodes )
        {
            // Flattens the tree into nested "Text(children)" strings, so two trees compare equal
            // only if every node has the same text in the same place.
            return string.Concat( nodes.Cast<TreeNode>().Select( node => node.Text + "(" + Dump( node.Nodes ) + ")" ) );
        }

        [Fact]
        public void StartReadsTheCommandLineFileAndColoursTheTree()
        {
            // With no file yet, the commands do nothing, and Save and Find show no dialog.
            Start();
            // With the tree as active control, Cut, Copy and Delete act on nodes rather than on
            // text in the value box.
            form.ActiveControl = Tree;
            bool shown = false;
            Timer timer = OnDialog( dialog => {
                shown = true;
                dialog.Close();
            } );
            foreach ( string menu in new[] { "menuSave", "menuRefresh", "menuCompactTree", "menuFind", "menuFirstError",
                                              "menuNextError", "menuPreviousError", "menuLastError", "menuCut", "menuCopy", "menuDelete" } )
                Click( menu );
            // No dialog appeared, so the timer is stopped here instead of lingering into the rest
            // of the test.
            timer.Dispose();
            Assert.False( shown );

            string path = Write( dir, "a.w", World );
            Start( path );
            Assert.Equal( "Archibald - " + path, form.Text );
            Assert.Equal( "Tr_Worldfile", Node( 0 ).Text );
            // Colours by status: the comment is blue, a valid token black, Static orange because
            // it holds a fault, and its unknown SectionIdx red.
            Assert.Equal( Color.Blue, Node( 0, 0 ).ForeColor );
            Assert.Equal( Color.Black, Node( 0, 1 ).ForeColor );
            Assert.Equal( Color.Orange, Node( 0, 3 ).ForeColor );
            Assert.Equal( Color.Red, Node( 0, 3, 1 ).ForeColor );
        }

        [Fact]
        public void OpenReadsTheChosenOrDroppedFile()
        {
            Start();
            // The file name is set before the dialog opens, so accepting it opens this file.
            Field<OpenFileDialog>( "openFileDialog" ).FileName = Write( dir, "b.trk", Route );
            OnDialog( Accept );
            Click( "menuOpen" );
            Assert.Equal( "Tr_RouteFile", Node( 0 ).Text );
            DataObject data = new DataObject( DataFormats.FileDrop, new[] { Write( dir, "a.w", World ) } );
            // A file drop carrying one path replaces the open route file with the world file.
            Call( "TreeViewDragDrop", Tree, new DragEventArgs( data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy ) );
            Assert.Equal( "Tr_Worldfile", Node( 0 ).Text );
        }

        [Fact]
        public void OpenOfAFileThatIsNoTokenFileShowsWhyAndClearsTheTree()
        {
            Start( Write( dir, "a.w", World ) );
            form.ActiveControl = Tree;
            // A node is copied first, so the Paste after the failed read has something to paste
            // into a tree that is now empty; the test only needs it not to throw.
            Click( "menuCopy" );
            string path = Path.Combine( dir, "bad.w" );
            // Plain text with no token header, written in the default encoding.
            File.WriteAllText( path, "hello" );
            Call( "ReadFile", path );
            Assert.Equal( "Not an MSTS token file!", StatusText );
            Assert.Empty( Tree.Nodes );
            Click( "menuPaste" );
        }

        [Fact]
        public void SaveWritesTheEditedFile()
        {
            string path = Write( dir, "a.w", World );
            Start( path );
            // Node( 0, 4, 0 ) is the UiD of TrackObj.
            Select( 0, 4, 0 );
            Field<TextBox>( "textBoxValue" ).Text = "9";
            // Deleting the file first means the check below can only pass on a newly written file.
            File.Delete( path );
            OnDialog( Accept );
            Click( "menuSave" );
            // The saved text indents tokens with tabs.
            Assert.Contains( "\tUiD ( 9 )", File.ReadAllText( path ) );
        }

        [Fact]
        public void FormatChangeSavesCompressedAndBinaryFiles()
        {
            // This file's header makes the format box disabled, while the world file below makes
            // it enabled.
            Start( Write( dir, "c.sd", "SIMISA@@@@@@@@@@JINX0t1t______ shape ( tree.s ESD_Detail_Level ( 0 ) )" ) );
            Assert.False( Field<ComboBox>( "comboBoxFormat" ).Enabled );
            string path = Write( dir, "a.w", Clean );
            Start( path );
            string tree = Dump( Tree.Nodes );
            ComboBox combo = Field<ComboBox>( "comboBoxFormat" );
            Assert.True( combo.Enabled );
            combo.SelectedIndex = 1;
            // Choosing index 1 changes the shown header, whose last letter goes from t to b.
            Assert.Equal( "JINX0w0b______", Field<Label>( "labelHeader" ).Text );
            File.Delete( path );
            OnDialog( Accept );
            Click( "menuSave" );
            byte[] data = File.ReadAllBytes( path );
            // The compressed file starts with an 8-byte signature, an Int32 at offset 8 giving the
            // inflated length, and the deflated body from offset 16.
            Assert.Equal( "SIMISA@F", Encoding.ASCII.GetString( data, 0, 8 ) );
            MemoryStream body = new MemoryStream();
            new InflaterInputStream( new MemoryStream( data, 16, data.Length - 16 ) ).CopyTo( body );
            Assert.Equal( BitConverter.ToInt32( data, 8 ), body.Length );
            // The inflated body starts with the header line and a CRLF.
            Assert.StartsWith( "JINX0w0b______\r\n", Encoding.ASCII.GetString( body.ToArray() ) );
            Call( "ReadFile", path );
            Assert.Equal( tree, Dump( Tree.Nodes ) );

            // Index 0 saves the same binary body without compression, so the plain signature and
            // header are the first 24 ASCII bytes.
            combo.SelectedIndex = 0;
            File.Delete( path );
            OnDialog( Accept );
            Click( "menuSave" );
            Assert.Equal( "SIMISA@@@@@@@@@@JINX0w0b", Encoding.ASCII.GetString( File.ReadAllBytes( path ), 0, 24 ) );
            Start( path );
            // Starting the program on the binary file gives back the same tree as the Unicode
            // original.
            Assert.Equal( tree, Dump( Tree.Nodes ) );
        }

        [Fact]
        public void RefreshRebuildsTheTreeAndRevertRereadsTheFile()
        {
            Start( Write( dir, "a.w", World ) );
            // Node( 0, 3, 0 ) is the UiD of Static.
            Select( 0, 3, 0 );
            Field<TextBox>( "textBoxValue" ).Text = "8";
            // Refresh rebuilds the nodes from the edited tokens and leaves the file's node
            // selected.
            Click( "menuRefresh" );
            Assert.Same( Tree.Nodes[ 0 ], Tree.SelectedNode );
            Assert.Equal( "UiD: 8", Node( 0, 3, 0 ).Text );
            // Revert reads the file from disk again, and since nothing was saved, the edit is
            // lost.
            Click( "menuRevert" );
            Assert.Equal( "UiD: 1", Node( 0, 3, 0 ).Text );
        }

        [Fact]
        public void EditParsesTheTextIntoTheValueOrPutsTheOldTextBack()
        {
            Start( Write( dir, "a.w", World ) );
            Select( 0, 4, 0 );
            TextBox box = Field<TextBox>( "textBoxValue" );
            box.Text = "7";
            // Each change of the text is parsed at once into the value and shown on its node.
            Assert.Equal( "UiD: 7", Node( 0, 4, 0 ).Text );
            Assert.Equal( 7u, ((Value) Node( 0, 4, 0 ).Tag).Val );
            box.Text = "abc";
            // Text that fails to parse is replaced by the last good text, and the status bar says
            // why.
            Assert.Equal( "7", box.Text );
            Assert.Equal( "Can't parse string!", StatusText );
        }

        [Fact]
        public void UndoStepsBackInTheTextBox()
        {
            Start( Write( dir, "a.w", World ) );
            Select( 0, 4, 0 );
            TextBox box = Field<TextBox>( "textBoxValue" );
            form.ActiveControl = box;
            box.SelectAll();
            // Typing through SelectedText goes into the box's own edit history, which Undo then
            // steps back through.
            box.SelectedText = "42";
            Click( "menuUndo" );
            // After Undo the box shows "2", and the node follows the box's text.
            Assert.Equal( "2", box.Text );
            Assert.Equal( "UiD: 2", Node( 0, 4, 0 ).Text );
        }

        [Fact]
        public void CutCopyPasteAndDeleteWorkOnNodesAndText()
        {
            Start( Write( dir, "a.w", World ) );
            Token trackObj = (Token) Node( 0, 4 ).Tag;
            form.ActiveControl = Tree;
            // Copies Static's UiD and pastes it at index 1 of TrackObj, before Elevation, so
            // TrackObj grows from 2 to 3 children.
            Select( 0, 3, 0 );
            Click( "menuCopy" );
            Select( 0, 4, 1 );
            Click( "menuPaste" );
            Assert.Equal( "UiD: 1", Node( 0, 4, 1 ).Text );
            Assert.Equal( 3, trackObj.Count );
            // Delete removes the selected node, here the pasted UiD, from both the token and the
            // tree.
            Click( "menuDelete" );
            Assert.Equal( 2, trackObj.Count );
            Assert.Equal( 2, Node( 0, 4 ).Nodes.Count );

            // The unknown SectionIdx of Static becomes a known token under TrackObj.
            Select( 0, 3, 1 );
            Click( "menuCut" );
            // Cutting SectionIdx leaves Static with 4 of its 5 children.
            Assert.Equal( 4, ((Token) Node( 0, 3 ).Tag).Count );
            Select( 0, 4, 1 );
            Click( "menuPaste" );
            Assert.IsType<SingleToken>( trackObj[ 1 ] );
            // Under TrackObj the pasted token is known, so it shows as valid in black.
            Assert.Equal( Color.Black, Node( 0, 4, 1 ).ForeColor );

            Select( 0, 3, 1 );
            TextBox box = Field<TextBox>( "textBoxValue" );
            form.ActiveControl = box;
            // Static's index 1 is now FileName with "tree one.s"; characters 4 to 7 are " one", so
            // deleting them leaves "tree.s".
            box.Select( 4, 4 );
            Click( "menuDelete" );
            Assert.Equal( "FileName: tree.s", Node( 0, 3, 1 ).Text );
        }

        [Fact]
        public void FindTurnsHitsGreenAndBlankInputKeepsTheDialogOpen()
        {
            Start( Write( dir, "a.w", World ) );
            bool stayedOpen = false;
            OnDialog( dialog => {
                // Blank input is refused and leaves the dialog open; the second search then closes
                // it.
                dialog.Controls[ "SearchString" ].Text = " ";
                Accept( dialog );
                stayedOpen = dialog.Visible;
                dialog.Controls[ "SearchString" ].Text = "uid";
                Accept( dialog );
            } );
            Click( "menuFind" );
            Assert.True( stayedOpen );
            // Both UiD tokens match; the status shows the search text in capitals, the first hit
            // is selected and hits turn green.
            Assert.Equal( "'UID' found in 2 node(s)!", StatusText );
            Assert.Same( Node( 0, 3, 0 ), Tree.SelectedNode );
            Assert.Equal( Color.Green, Node( 0, 4, 0 ).ForeColor );
            Assert.Equal( Color.Black, Node( 0, 3, 1 ).ForeColor );
        }

        [Fact]
        public void MoveUpDownIndentAndOutdent()
        {
            Start( Write( dir, "a.w", World ) );
            Token world = (Token) Node( 0 ).Tag;
            string tree = Dump( Tree.Nodes );
            // Up on the first child and Down on the last change nothing.
            Select( 0, 0 );
            Click( "menuUp" );
            Select( 0, 4 );
            Click( "menuDown" );
            Assert.Equal( tree, Dump( Tree.Nodes ) );
            Assert.Equal( 5, world.Count );

            Select( 0, 2 );
            // VDbIdCount at index 2 moves below Static, in the tree and in the token list alike;
            // Up moves it back.
            Click( "menuDown" );
            Assert.Equal( "VDbIdCount: 1", Node( 0, 3 ).Text );
            Assert.Equal( "VDbIdCount", ((Value) world[ 3 ]).Name );
            Click( "menuUp" );
            Assert.Equal( tree, Dump( Tree.Nodes ) );

            // SectionIdx out of Static, down past TrackObj, and into TrackObj, which knows it.
            Select( 0, 3, 1 );
            // Outdent puts SectionIdx into the world token after Static, where it is still
            // unknown; Down moves it past TrackObj, and Indent moves it into TrackObj as its last
            // child, where it becomes a known token.
            Click( "menuOutdent" );
            Assert.IsType<UnknownToken>( world[ 4 ] );
            Click( "menuDown" );
            Click( "menuIndent" );
            Assert.IsType<SingleToken>( ((Token) world[ 4 ])[ 2 ] );
            Assert.Equal( "SectionIdx: 33", Node( 0, 4, 2 ).Text );
        }

        [Fact]
        public void NavigateSelectsTheNodesWithErrors()
        {
            Start( Write( dir, "a.w", World ) );
            // The two faults in World are Static's SectionIdx and TrackObj's Elevation, visited in
            // tree order.
            Click( "menuFirstError" );
            Assert.Same( Node( 0, 3, 1 ), Tree.SelectedNode );
            Click( "menuNextError" );
            Assert.Same( Node( 0, 4, 1 ), Tree.SelectedNode );
            // On an error node the status bar shows the fault's status name.
            Assert.Equal( "TooManyValues", StatusText );
            Click( "menuPreviousError" );
            Assert.Same( Node( 0, 3, 1 ), Tree.SelectedNode );
            Click( "menuLastError" );
            Assert.Same( Node( 0, 4, 1 ), Tree.SelectedNode );
            Click( "menuNextError" );
            // Past the last fault the selection stays and the status says there is nothing later.
            Assert.Equal( "No later nodes!", StatusText );

            // In the compact tree, an error only in the hidden value of a one-value token.
            Start( Write( dir, "b.w", Clean.Replace( "VDbIdCount ( 1 )", "VDbIdCount ( abc )" ) ) );
            Click( "menuLastError" );
            // In the default compact view the bad value has no node of its own, so its token
            // VDbIdCount is selected.
            Assert.Same( Node( 0, 2 ), Tree.SelectedNode );
        }

        [Fact]
        public void AboutShowsTheAboutBox()
        {
            Start( Write( dir, "a.w", World ) );
            string shown = null;
            OnDialog( dialog => {
                shown = dialog.Text;
                dialog.Close();
            } );
            Click( "menuAbout" );
            Assert.StartsWith( "About Archibald", shown );
        }

        [Fact]
        public void CompactTreeTogglesHowOneValueTokensShow()
        {
            Start( Write( dir, "a.w", World ) );
            // The default view shows one-value tokens as "Name: value"; the toggle splits them
            // into a token node with a typed value child, and a second click restores the compact
            // form.
            Click( "menuCompactTree" );
            Assert.Equal( "UiD", Node( 0, 3, 0 ).Text );
            Assert.Equal( "uint: 1", Node( 0, 3, 0, 0 ).Text );
            Click( "menuCompactTree" );
            Assert.Equal( "UiD: 1", Node( 0, 3, 0 ).Text );
        }

        [Fact]
        public void QuitClosesTheWindow()
        {
            Start( Write( dir, "a.w", World ) );
            Click( "menuQuit" );
            Assert.True( form.IsDisposed );
        }
    }
}
