namespace GALDARA.MSTS.Tokens
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// A named node of a token file, typed by its schema entry.
    /// </summary>
    public class Token : ValueList
    {
        internal Entry Entry;
        internal string Label = "";

        internal virtual int Id
        {
            get { return Entry.Id; }
        }

        /// <summary>
        /// Setting raw content parses it into children by the schema: the text between the
        /// parentheses of a Unicode token, or the bytes of a binary one.
        /// </summary>
        public override object Val
        {
            get { return null; }
            set {
                items.Clear();
                if ( value is byte[] ) {
                    ReadBinary( Open( (byte[]) value ) );
                }
                else {
                    new TextParser( (string) value ).ReadList( this );
                }
            }
        }

        /// <summary>
        /// A new empty token of the type this token's schema entry knows under the name, else
        /// an unknown token of that name.
        /// </summary>
        public Value LoadToken( string name )
        {
            Entry entry = Schema.Find( Entry, name );
            Token token;
            switch ( entry == null ? null : entry.Kind ) {
                case "single":
                    token = new SingleToken();
                    break;
                case "complex":
                    token = new ComplexToken();
                    break;
                case "keyed":
                    token = new KeyedToken();
                    break;
                case "comment":
                    token = new CommentToken();
                    break;
                default:
                    token = new UnknownToken();
                    break;
            }
            token.Name = name;
            token.Entry = entry;
            return token;
        }

        /// <summary>
        /// Check the children against the schema and set their status, and their children's.
        /// </summary>
        internal void Check( bool deep )
        {
            for ( int i = 0; i < Count; i++ ) {
                Value value = items[ i ];
                Token token = value as Token;
                string type = Entry == null ? null : Entry.TypeAt( i );
                value.Status = TokenStatus.OK;
                if ( token == null ) {
                    if ( type != null && type != value.Name ) {
                        value.Status = TokenStatus.WrongType;
                    }
                    else if ( type == null && ! (this is SingleToken) ) {
                        value.Status = TokenStatus.UnexpectedValue;
                    }
                    continue;
                }
                if ( token is UnknownToken || Schema.Find( Entry, token.Name ) != token.Entry ) {
                    token.Status = TokenStatus.UnknownName;
                }
                else if ( token is SingleToken ) {
                    int size = token.Entry.Types.Length;
                    if ( token.Count < ( token.Entry.Star ? size - 1 : size ) ) {
                        token.Status = TokenStatus.TooFewValues;
                    }
                    else if ( ! token.Entry.Star && token.Count > size ) {
                        token.Status = TokenStatus.TooManyValues;
                    }
                }
                else if ( token is KeyedToken && ! ( token.Count > 0 && token[ 0 ] is SimpleValue ) ) {
                    token.Status = TokenStatus.KeyMissing;
                }
                if ( deep ) {
                    token.Check( deep );
                }
            }
        }

        /// <summary>
        /// Take count bytes from the reader, or throw where the file ends before them.
        /// </summary>
        internal static byte[] Take( BinaryReader reader, int count )
        {
            if ( reader.BaseStream.Length - reader.BaseStream.Position < count ) {
                throw new EndOfStreamException( "The file ends in the middle of a token!" );
            }
            return reader.ReadBytes( count );
        }

        /// <summary>
        /// A reader of the bytes of a binary token, past its id, flags, length and label.
        /// </summary>
        internal BinaryReader Open( byte[] bytes )
        {
            BinaryReader reader = new BinaryReader( new MemoryStream( bytes ), Encoding.Unicode );
            reader.BaseStream.Position = 8;
            Label = Encoding.Unicode.GetString( Take( reader, 2 * reader.ReadByte() ) );
            return reader;
        }

        /// <summary>
        /// Read the contents of a binary token: its values, then its child tokens.
        /// </summary>
        internal void ReadBinary( BinaryReader reader )
        {
            while ( reader.BaseStream.Position < reader.BaseStream.Length ) {
                if ( this is SingleToken || this is KeyedToken && Count == 0 ) {
                    Add( SimpleValue.Read( reader, Entry.TypeAt( Count ) ) );
                    continue;
                }
                long start = reader.BaseStream.Position;
                int id = reader.ReadUInt16();
                reader.ReadUInt16();
                int length = reader.ReadInt32();
                reader.BaseStream.Position = start;
                Entry entry = Schema.Find( Entry, id );
                Token token = (Token) LoadToken( entry == null ? "" : entry.Name );
                token.Val = Take( reader, 8 + length );
                Add( token );
            }
        }

        /// <summary>
        /// Write the token in binary form: id, flags, length, label and contents.
        /// </summary>
        internal override void WriteBinary( BinaryWriter writer )
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter bodyWriter = new BinaryWriter( body, Encoding.Unicode );
            bodyWriter.Write( (byte) Label.Length );
            bodyWriter.Write( Label.ToCharArray() );
            WriteContents( bodyWriter );
            writer.Write( (ushort) Id );
            writer.Write( (ushort) 0 );
            writer.Write( (int) body.Length );
            writer.Write( body.ToArray() );
        }

        /// <summary>
        /// Write what follows the label of a binary token: its children.
        /// </summary>
        internal virtual void WriteContents( BinaryWriter writer )
        {
            base.WriteBinary( writer );
        }

        /// <summary>
        /// Write the token as Unicode text.
        /// </summary>
        internal void WriteText( StringBuilder text, string indent )
        {
            text.Append( indent ).Append( Name ).Append( Label.Length > 0 ? " " + Label : "" ).Append( " (" );
            WriteContents( text, indent );
        }

        /// <summary>
        /// Write what follows the opening parenthesis in Unicode text: the children a tab deeper.
        /// </summary>
        internal virtual void WriteContents( StringBuilder text, string indent )
        {
            text.Append( WriteChildren( text, indent + "\t", false ) ? "\r\n" + indent + ")" : " )" );
        }

        /// <summary>
        /// Write the children as Unicode text: values on the token's line until a child token
        /// has started a new line. Returns whether any line was started.
        /// </summary>
        internal bool WriteChildren( StringBuilder text, string indent, bool lines )
        {
            for ( int i = 0; i < Count; i++ ) {
                if ( items[ i ] is Token ) {
                    text.Append( "\r\n" );
                    ((Token) items[ i ]).WriteText( text, indent );
                    lines = true;
                    continue;
                }
                text.Append( lines ? "\r\n" + indent : " " );
                text.Append( ((SimpleValue) items[ i ]).Text( this is SingleToken || this is KeyedToken && i == 0 ) );
            }
            return lines;
        }
    }

    /// <summary>
    /// A token that holds only simple values.
    /// </summary>
    public class SingleToken : Token
    {
        /// <summary>
        /// With one value, that value's Val.
        /// </summary>
        public override object Val
        {
            get { return Count == 1 ? ((Value) this[ 0 ]).Val : null; }
        }

        /// <summary>
        /// The values joined by spaces.
        /// </summary>
        public override string ToString()
        {
            return string.Join( " ", items );
        }
    }

    /// <summary>
    /// A token that holds child tokens.
    /// </summary>
    public class ComplexToken : Token
    {
    }

    /// <summary>
    /// A complex token whose first child is a simple value, its key.
    /// </summary>
    public class KeyedToken : ComplexToken
    {
        /// <summary>
        /// The text of the first child.
        /// </summary>
        public string Key
        {
            get { return Count > 0 && this[ 0 ] is SimpleValue ? this[ 0 ].ToString() : ""; }
        }
    }

    /// <summary>
    /// A token whose name its parent does not know; it keeps its raw content.
    /// </summary>
    public class UnknownToken : Token
    {
        private object raw;

        internal override int Id
        {
            get { return raw is byte[] ? BitConverter.ToUInt16( (byte[]) raw, 0 ) : -1; }
        }

        /// <summary>
        /// The text between its parentheses from a Unicode file, or its bytes from a binary one.
        /// </summary>
        public override object Val
        {
            get { return raw; }
            set { raw = value; }
        }

        /// <summary>
        /// Write the token's bytes back unchanged.
        /// </summary>
        internal override void WriteBinary( BinaryWriter writer )
        {
            writer.Write( (byte[]) raw );
        }

        /// <summary>
        /// Write the token's text back unchanged.
        /// </summary>
        internal override void WriteContents( StringBuilder text, string indent )
        {
            text.Append( raw ).Append( ")" );
        }
    }

    /// <summary>
    /// A comment, Skip or _Skip token; its value is its text.
    /// </summary>
    public class CommentToken : Token
    {
        private string text = "";

        public override object Val
        {
            get { return text; }
            set {
                text = value is byte[] ? SimpleValue.Read( Open( (byte[]) value ), "string" ).ToString() : ((string) value).Trim();
            }
        }

        /// <summary>
        /// Write the text as a binary string.
        /// </summary>
        internal override void WriteContents( BinaryWriter writer )
        {
            new SimpleValue( "string", text ).WriteBinary( writer );
        }

        /// <summary>
        /// Write the text between the parentheses.
        /// </summary>
        internal override void WriteContents( StringBuilder builder, string indent )
        {
            builder.Append( " " ).Append( text ).Append( " )" );
        }

        /// <summary>
        /// The comment's text.
        /// </summary>
        public override string ToString()
        {
            return text;
        }
    }
}
