namespace GALDARA.MSTS.Tokens
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// One line of the schema: what a token holds and its id in binary files.
    /// </summary>
    internal class Entry
    {
        internal string Name;
        internal int Id;
        internal string Kind;
        internal string[] Types = new string[ 0 ];
        internal string[] Children = new string[ 0 ];
        internal bool Star;

        /// <summary>
        /// The type of the value the token wants at the given place, or null where it wants none.
        /// </summary>
        internal string TypeAt( int index )
        {
            if ( Kind == "keyed" ) {
                return index == 0 ? Types[ 0 ] : null;
            }
            if ( Kind != "single" || Types.Length == 0 ) {
                return null;
            }
            if ( index < Types.Length || Star ) {
                return Types[ Math.Min( index, Types.Length - 1 ) ];
            }
            return null;
        }
    }

    /// <summary>
    /// The token schema, read from the Schema.txt resource.
    /// </summary>
    internal static class Schema
    {
        private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>( StringComparer.OrdinalIgnoreCase );
        private static readonly Dictionary<int, Entry> comments = new Dictionary<int, Entry>();
        internal static readonly Entry Top;

        static Schema()
        {
            using ( StreamReader reader = new StreamReader( typeof( Schema ).Assembly.GetManifestResourceStream( "Schema.txt" ) ) ) {
                string line;
                while ( ( line = reader.ReadLine() ) != null ) {
                    string[] words = line.Split( (char[]) null, StringSplitOptions.RemoveEmptyEntries );
                    if ( words.Length < 3 || words[ 0 ].StartsWith( "#" ) ) {
                        continue;
                    }
                    Entry entry = new Entry();
                    entry.Name = words[ 0 ].Substring( words[ 0 ].IndexOf( '/' ) + 1 );
                    entry.Id = words[ 1 ] == "-" ? -1 : int.Parse( words[ 1 ] );
                    entry.Kind = words[ 2 ];
                    string[] layout = new string[ words.Length - 3 ];
                    Array.Copy( words, 3, layout, 0, layout.Length );
                    if ( entry.Kind == "single" ) {
                        entry.Types = layout;
                        entry.Star = layout.Length > 0 && layout[ layout.Length - 1 ].EndsWith( "*" );
                        if ( entry.Star ) {
                            layout[ layout.Length - 1 ] = layout[ layout.Length - 1 ].TrimEnd( '*' );
                        }
                    }
                    else if ( entry.Kind == "keyed" ) {
                        entry.Types = new string[] { layout[ 0 ] };
                        entry.Children = new string[ layout.Length - 1 ];
                        Array.Copy( layout, 1, entry.Children, 0, entry.Children.Length );
                    }
                    else {
                        entry.Children = layout;
                    }
                    entries[ words[ 0 ] ] = entry;
                    if ( entry.Kind == "comment" ) {
                        comments[ entry.Id ] = entry;
                    }
                }
            }
            Top = entries[ "*" ];
        }

        /// <summary>
        /// The entry of the token that the parent knows under this name, or null.
        /// Comments are known anywhere.
        /// </summary>
        internal static Entry Find( Entry parent, string name )
        {
            Entry entry;
            if ( entries.TryGetValue( name, out entry ) && entry.Kind == "comment" ) {
                return entry;
            }
            if ( parent == null || Array.FindIndex( parent.Children, child => string.Equals( child, name, StringComparison.OrdinalIgnoreCase ) ) < 0 ) {
                return null;
            }
            return Child( parent, name );
        }

        /// <summary>
        /// The entry of a child that the parent lists: its own entry under the parent, if it
        /// has one, else the shared one.
        /// </summary>
        private static Entry Child( Entry parent, string name )
        {
            Entry entry;
            return entries.TryGetValue( parent.Name + "/" + name, out entry ) ? entry : entries[ name ];
        }

        /// <summary>
        /// The entry of the token that the parent knows under this binary id, or null.
        /// </summary>
        internal static Entry Find( Entry parent, int id )
        {
            Entry entry;
            if ( comments.TryGetValue( id, out entry ) ) {
                return entry;
            }
            foreach ( string name in parent.Children ) {
                entry = Child( parent, name );
                if ( entry.Id == id ) {
                    return entry;
                }
            }
            return null;
        }
    }
}
