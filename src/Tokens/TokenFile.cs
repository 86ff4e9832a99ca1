namespace GALDARA.MSTS.Tokens
{
    using System;
    using System.IO;
    using System.Text;
    using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

    /// <summary>
    /// A whole MSTS token file: its header, its form on disk and its top tokens.
    /// </summary>
    public class TokenFile : ComplexToken
    {
        /// <summary>
        /// The forms of a token file, in the order of the format combo box.
        /// </summary>
        public enum FileFormat
        {
            Binary,
            Compressed,
            Unicode
        }

        private FileFormat format;
        private string header;

        /// <summary>
        /// The JINX header without its line end, e.g. JINX0w0t______.
        /// </summary>
        public string Header
        {
            get { return header; }
        }

        /// <summary>
        /// The form the file is written in; the header's format character follows it.
        /// </summary>
        public FileFormat Format
        {
            get { return format; }
            set {
                format = value;
                header = header.Substring( 0, 7 ) + ( value == FileFormat.Unicode ? "t" : "b" ) + header.Substring( 8 );
            }
        }

        /// <summary>
        /// Whether every token has a binary id, so the file can be written in binary form.
        /// </summary>
        public bool DoesBinary
        {
            get { return All( this, token => token.Id >= 0 ); }
        }

        /// <summary>
        /// Whether every token has a name, so the file can be written as Unicode text.
        /// </summary>
        public bool DoesUnicode
        {
            get { return All( this, token => token.Name.Length > 0 ); }
        }

        /// <summary>
        /// Whether the test holds for every token below the list.
        /// </summary>
        private static bool All( ValueList list, Predicate<Token> test )
        {
            foreach ( Value value in list ) {
                if ( value is Token && ! ( test( (Token) value ) && All( (Token) value, test ) ) ) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Check the tokens against the schema and set every status.
        /// </summary>
        public void Validate( bool deep )
        {
            Status = TokenStatus.OK;
            Check( deep );
        }

        /// <summary>
        /// Read a Unicode, binary or compressed token file.
        /// </summary>
        public static TokenFile ReadFile( string fileName )
        {
            byte[] data = File.ReadAllBytes( fileName );
            string magic = Encoding.ASCII.GetString( data, 0, Math.Min( data.Length, 16 ) );
            TokenFile file = new TokenFile();
            file.Entry = Schema.Top;
            if ( data.Length > 1 && data[ 0 ] == 0xFF && data[ 1 ] == 0xFE ) {
                string text = Encoding.Unicode.GetString( data, 2, data.Length - 2 );
                if ( text.Length < 30 || ! text.StartsWith( "SIMISA@@@@@@@@@@JINX0" ) ) {
                    throw new FormatException( "Not an MSTS token file!" );
                }
                file.header = text.Substring( 16, 14 );
                file.format = FileFormat.Unicode;
                file.Val = text.Substring( 30 );
                return file;
            }
            if ( magic != "SIMISA@@@@@@@@@@" && ! magic.StartsWith( "SIMISA@F" ) ) {
                throw new FormatException( "Not an MSTS token file!" );
            }
            Stream stream = new MemoryStream( data, 16, data.Length - 16 );
            file.format = FileFormat.Binary;
            if ( magic[ 7 ] == 'F' ) {
                stream = new InflaterInputStream( stream );
                file.format = FileFormat.Compressed;
            }
            MemoryStream body = new MemoryStream();
            stream.CopyTo( body );
            body.Position = 0;
            BinaryReader reader = new BinaryReader( body, Encoding.Unicode );
            file.header = Encoding.ASCII.GetString( Take( reader, 16 ), 0, 14 );
            if ( ! file.header.StartsWith( "JINX0" ) ) {
                throw new FormatException( "Not an MSTS token file!" );
            }
            file.ReadBinary( reader );
            return file;
        }

        /// <summary>
        /// Write the file in its format.
        /// </summary>
        public void WriteFile( string fileName )
        {
            if ( format == FileFormat.Unicode ) {
                StringBuilder text = new StringBuilder( "SIMISA@@@@@@@@@@" + header );
                WriteChildren( text, "", true );
                File.WriteAllText( fileName, text.Append( "\r\n" ).ToString(), Encoding.Unicode );
                return;
            }
            MemoryStream body = new MemoryStream();
            BinaryWriter writer = new BinaryWriter( body, Encoding.Unicode );
            writer.Write( Encoding.ASCII.GetBytes( header + "\r\n" ) );
            WriteContents( writer );
            using ( FileStream file = File.Create( fileName ) ) {
                if ( format == FileFormat.Binary ) {
                    file.Write( Encoding.ASCII.GetBytes( "SIMISA@@@@@@@@@@" ), 0, 16 );
                    body.WriteTo( file );
                    return;
                }
                file.Write( Encoding.ASCII.GetBytes( "SIMISA@F" ), 0, 8 );
                file.Write( BitConverter.GetBytes( (int) body.Length ), 0, 4 );
                file.Write( Encoding.ASCII.GetBytes( "@@@@" ), 0, 4 );
                using ( DeflaterOutputStream zip = new DeflaterOutputStream( file ) ) {
                    body.WriteTo( zip );
                }
            }
        }
    }
}
