/*
 * Checks the token file library that the editor rests on: validation statuses, parsing and
 * printing of typed values, retyping of unknown tokens, and writing and rereading in Unicode,
 * binary and compressed formats. Files are written into a fresh temporary folder for each test,
 * reusing MainFormTests' token texts and writer, and read back with TokenFile.ReadFile. Dump
 * flattens a whole value tree, so one string comparison shows that a round trip kept every value's
 * type, name, status and text.
 */
namespace GALDARA.MSTS.Tokens.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using GALDARA.MSTS.Archibald.Tests;
    using Xunit;

    /// <summary>
    /// The rules of the token files that the editor's jobs rest on.
    /// </summary>
    public class TokensTests : IDisposable
    {
        private readonly string dir = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );

        public TokensTests()
        {
            Directory.CreateDirectory( dir );
        }

        public void Dispose()
        {
            Directory.Delete( dir, true );
        }

        private TokenFile Read( string text )
        {
            TokenFile file = TokenFile.ReadFile( MainFormTests.Write( dir, "t", text ) );
            // Validation sets each value's Status, which most checks below read.
            file.Validate( true );
            return file;
        }

        private static Value At( ValueList list, params int[] path )
        {
            // Each index steps into the ValueList reached so far, so every step but the last must
            // land on a list.
            return (Value) path.Aggregate( (object) list, ( value, index ) => ((ValueList) value)[ index ] );
        }

        /// <summary>
        /// Every value of the tree with its type, name, text and status.
        /// </summary>
        private static string Dump( ValueList list )
        {
            // Only simple values and comments add their text, and lists add their children in
            // brackets.
            return string.Concat( list.Cast<Value>().Select( value => value.GetType().Name + " " + value.Name + " " + value.Status + " "
                + ( value is SimpleValue || value is CommentToken ? value.ToString() : "" ) + "(" + ( value is ValueList ? Dump( (ValueList) value ) : "" ) + ")" ) );
        }

        /// <summary>
        /// Write the file in the format and read it back.
        /// </summary>
        private TokenFile RoundTrip( TokenFile file, TokenFile.FileFormat format )
        {
            string path = Path.Combine( dir, "out" );
            // Sets the format on the given file itself, and every call reuses the same output
            // path.
            file.Format = format;
            file.WriteFile( path );
            return TokenFile.ReadFile( path );
        }

        [Fact]
        public void ValidateFindsEachFault()
        {
            TokenFile file = Read( @"SIMISA@@@@@@@@@@JINX0w0t______
                Tr_Worldfile ( Bogus ( 1 ) Static ( UiD ( ) VDbId ( 1 2 ) StaticDetailLevel ( abc ) ) stray )
                TrackSections ( TrackSection ( SectionSize ( 1 2 ) ) )" );
            // Bogus has an unknown name, UiD has no value, VDbId one too many, and "abc" is the
            // wrong type for StaticDetailLevel.
            Assert.Equal( TokenStatus.UnknownName, At( file, 0, 0 ).Status );
            Assert.Equal( TokenStatus.TooFewValues, At( file, 0, 1, 0 ).Status );
            Assert.Equal( TokenStatus.TooManyValues, At( file, 0, 1, 1 ).Status );
            Assert.Equal( TokenStatus.WrongType, At( file, 0, 1, 2, 0 ).Status );
            // The bare word stray is a value where only tokens are expected.
            Assert.Equal( TokenStatus.UnexpectedValue, At( file, 0, 2 ).Status );
            // TrackSections and the TrackSection inside it both report KeyMissing.
            Assert.Equal( TokenStatus.KeyMissing, At( file, 1 ).Status );
            Assert.Equal( TokenStatus.KeyMissing, At( file, 1, 0 ).Status );
            Assert.False( file.IsValid );
            Assert.True( Read( MainFormTests.Clean ).IsValid );
        }

        [Fact]
        public void ValuesThrowOnTextThatDoesNotParseForTheirType()
        {
            TokenFile file = Read( MainFormTests.Route );
            // Era's value, the RouteStart list and Electrified's value.
            Value era = At( file, 0, 4, 0 );
            Value start = At( file, 0, 3 );
            Value electrified = At( file, 0, 2, 0 );
            Assert.Throws<FormatException>( () => era.Val = "x" );
            // The first RouteStart value refuses "1.5" and the third refuses "x".
            Assert.Throws<FormatException>( () => At( (ValueList) start, 0 ).Val = "1.5" );
            Assert.Throws<FormatException>( () => At( (ValueList) start, 2 ).Val = "x" );
            Assert.Throws<FormatException>( () => electrified.Val = "xyz" );
            // Electrified takes hexadecimal text and prints it as eight upper-case digits, so "1f"
            // becomes "0000001F".
            electrified.Val = "1f";
            Assert.Equal( "0000001F", electrified.ToString() );
            Assert.Equal( "-1 2 3.5 4", start.ToString() );
            // The two quoted parts of Name are joined into one string.
            Assert.Equal( "Test Route", At( file, 0, 1 ).ToString() );
        }

        [Fact]
        public void UnicodeRoundTripKeepsTheTreeAndIsStable()
        {
            TokenFile file = Read( MainFormTests.World.Replace( "tree one.s", @"a \""b\"" \\ \tc"" + ""\nd" ) );
            // The escapes \", \\, \t and \n are decoded and the two quoted parts joined.
            Assert.Equal( "a \"b\" \\ \tc\nd", At( file, 0, 3, 2 ).ToString() );
            string path = Path.Combine( dir, "out" );
            file.WriteFile( path );
            byte[] first = File.ReadAllBytes( path );
            TokenFile again = TokenFile.ReadFile( path );
            again.Validate( true );
            Assert.Equal( Dump( file ), Dump( again ) );
            // The unknown SectionIdx keeps its raw text, spaces included.
            Assert.Equal( " 33 ", At( again, 0, 3, 1 ).Val );
            Assert.Contains( "\tStatic lbl (\r\n", File.ReadAllText( path ) );
            again.WriteFile( path );
            // Writing the reread file again gives the same bytes as the first write.
            Assert.Equal( first, File.ReadAllBytes( path ) );
        }

        [Fact]
        public void UnknownTokenIsRetypedByItsNewParent()
        {
            TokenFile file = Read( MainFormTests.World + " TrackShapes ( 1 TrackShape ( 2 ) )" );
            Token trackObj = (Token) At( file, 0, 4 );
            // The lowercase lookup still yields the typed SectionIdx under TrackObj, whose value
            // parses the raw " 33 " into 33.
            Value sectionIdx = trackObj.LoadToken( "sectionidx" );
            sectionIdx.Val = At( file, 0, 3, 1 ).Val;
            Assert.IsType<SingleToken>( sectionIdx );
            Assert.Equal( 33u, sectionIdx.Val );

            // Under TrackShape the same name has another layout.
            Value shapeIdx = ((Token) At( file, 1, 1 )).LoadToken( "SectionIdx" );
            shapeIdx.Val = " 2 0 0 0 0 1 2 ";
            Assert.Equal( "uint float float float float uint uint", string.Join( " ", ((ValueList) shapeIdx).Cast<Value>().Select( value => value.Name ) ) );
            // A name TrackObj does not know gives an UnknownToken.
            Assert.IsType<UnknownToken>( trackObj.LoadToken( "Radius" ) );
        }

        [Fact]
        public void BinaryAndCompressedRoundTripsKeepValuesAndLabels()
        {
            TokenFile file = Read( MainFormTests.Clean );
            Assert.True( file.DoesBinary && file.DoesUnicode );
            string tree = Dump( file );
            foreach ( TokenFile.FileFormat format in new[] { TokenFile.FileFormat.Binary, TokenFile.FileFormat.Compressed } ) {
                TokenFile again = RoundTrip( file, format );
                again.Validate( true );
                Assert.Equal( format, again.Format );
                Assert.Equal( tree, Dump( again ) );
                // Writing the binary read back as Unicode must still keep the label after Static.
                RoundTrip( again, TokenFile.FileFormat.Unicode );
                Assert.Contains( "\tStatic lbl (", File.ReadAllText( Path.Combine( dir, "out" ) ) );
            }
        }

        [Fact]
        public void UnknownBinaryIdIsKeptAndATruncatedFileThrows()
        {
            byte[] unknown = { 0xE7, 0x03, 0, 0, 3, 0, 0, 0, 0, 0xAB, 0xCD };
            byte[] world = new byte[] { 75, 0, 0, 0, 12, 0, 0, 0, 0 }.Concat( unknown ).ToArray();
            byte[] data = System.Text.Encoding.ASCII.GetBytes( "SIMISA@@@@@@@@@@JINX0w0b______\r\n" ).Concat( world ).ToArray();
            string path = Path.Combine( dir, "in" );
            File.WriteAllBytes( path, data );
            TokenFile file = TokenFile.ReadFile( path );
            // The unknown bytes are nested in the first token, read as an UnknownToken, and
            // written back unchanged.
            Assert.IsType<UnknownToken>( At( file, 0, 0 ) );
            Assert.False( file.DoesUnicode );
            file.WriteFile( Path.Combine( dir, "out" ) );
            Assert.Equal( data, File.ReadAllBytes( Path.Combine( dir, "out" ) ) );

            // Dropping the last byte makes the read stop inside a token and throw.
            File.WriteAllBytes( path, data.Take( data.Length - 1 ).ToArray() );
            Exception error = Assert.ThrowsAny<Exception>( () => TokenFile.ReadFile( path ) );
            Assert.Equal( "The file ends in the middle of a token!", error.Message );
        }
    }
}
