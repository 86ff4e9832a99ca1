namespace GALDARA.MSTS.Tokens
{
    using System;
    using System.Text;

    /// <summary>
    /// Reads the tokens and values of Unicode token text.
    /// </summary>
    internal class TextParser
    {
        private readonly string text;
        private int pos;

        internal TextParser( string text )
        {
            this.text = text;
        }

        /// <summary>
        /// Skip white space; true where more text follows.
        /// </summary>
        private bool Skip()
        {
            while ( pos < text.Length && char.IsWhiteSpace( text[ pos ] ) ) {
                pos++;
            }
            return pos < text.Length;
        }

        /// <summary>
        /// Read the whole text into the token: its values typed by its schema entry, and its
        /// child tokens with their raw contents.
        /// </summary>
        internal void ReadList( Token token )
        {
            while ( Skip() ) {
                bool quoted;
                string word = ReadWord( out quoted );
                if ( word == null ) {
                    throw new FormatException( "A '" + text[ pos ] + "' stands where a token name or value belongs!" );
                }
                int after = pos;
                string label = "";
                if ( ! quoted && token is ComplexToken && ! ( token is KeyedToken && token.Count == 0 ) ) {
                    bool labelQuoted;
                    label = ReadWord( out labelQuoted );
                    if ( labelQuoted || label == null || ! Skip() || text[ pos ] != '(' ) {
                        label = "";
                        pos = after;
                    }
                }
                if ( quoted || ! Skip() || text[ pos ] != '(' ) {
                    token.Add( SimpleValue.Parse( token.Entry.TypeAt( token.Count ), word ) );
                    continue;
                }
                pos++;
                Token child = (Token) token.LoadToken( word );
                child.Label = label;
                child.Val = ReadRaw();
                token.Add( child );
            }
        }

        /// <summary>
        /// Read a bare word or a quoted string with its escapes and + joins; null where a
        /// parenthesis or the end comes first.
        /// </summary>
        private string ReadWord( out bool quoted )
        {
            quoted = Skip() && text[ pos ] == '"';
            if ( ! Skip() || text[ pos ] == '(' || text[ pos ] == ')' ) {
                return null;
            }
            int start = pos;
            if ( ! quoted ) {
                while ( pos < text.Length && ! char.IsWhiteSpace( text[ pos ] ) && text[ pos ] != '(' && text[ pos ] != ')' ) {
                    pos++;
                }
                return text.Substring( start, pos - start );
            }
            StringBuilder word = new StringBuilder();
            while ( true ) {
                for ( pos++; pos < text.Length && text[ pos ] != '"'; pos++ ) {
                    char c = text[ pos ];
                    if ( c == '\\' && pos + 1 < text.Length ) {
                        c = text[ ++pos ];
                        c = c == 'n' ? '\n' : c == 't' ? '\t' : c;
                    }
                    word.Append( c );
                }
                if ( pos++ >= text.Length ) {
                    throw new FormatException( "A quoted string has no closing quote!" );
                }
                int end = pos;
                if ( Skip() && text[ pos ] == '+' ) {
                    pos++;
                    if ( Skip() && text[ pos ] == '"' ) {
                        continue;
                    }
                }
                pos = end;
                return word.ToString();
            }
        }

        /// <summary>
        /// Read the text up to the parenthesis that closes the one just read, and step past it.
        /// </summary>
        private string ReadRaw()
        {
            int start = pos;
            for ( int depth = 0; pos < text.Length; pos++ ) {
                if ( text[ pos ] == '"' ) {
                    for ( pos++; pos < text.Length && text[ pos ] != '"'; pos++ ) {
                        if ( text[ pos ] == '\\' ) {
                            pos++;
                        }
                    }
                }
                else if ( text[ pos ] == '(' ) {
                    depth++;
                }
                else if ( text[ pos ] == ')' && depth-- == 0 ) {
                    return text.Substring( start, pos++ - start );
                }
            }
            throw new FormatException( "A token has no closing ')'!" );
        }
    }
}
