namespace GALDARA.MSTS.Tokens
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;

    /// <summary>
    /// What Validate found wrong with a value; the status bar shows its name.
    /// </summary>
    public enum TokenStatus
    {
        OK,
        UnknownName,
        TooFewValues,
        TooManyValues,
        WrongType,
        KeyMissing,
        UnexpectedValue
    }

    /// <summary>
    /// A node of a token file: a token or a simple value.
    /// </summary>
    public abstract class Value
    {
        public string Name { get; internal set; }
        public bool Flag { get; set; }
        public TokenStatus Status { get; internal set; }
        public abstract object Val { get; set; }

        public virtual bool IsValid
        {
            get { return Status == TokenStatus.OK; }
        }

        /// <summary>
        /// A deep copy of this value.
        /// </summary>
        public virtual Value Copy()
        {
            return (Value) MemberwiseClone();
        }

        /// <summary>
        /// Write this value in binary form.
        /// </summary>
        internal abstract void WriteBinary( BinaryWriter writer );
    }

    /// <summary>
    /// A value that holds an ordered list of values.
    /// </summary>
    public abstract class ValueList : Value, IEnumerable
    {
        internal List<Value> items = new List<Value>();

        public object this[ int index ]
        {
            get { return items[ index ]; }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public override bool IsValid
        {
            get { return base.IsValid && items.TrueForAll( value => value.IsValid ); }
        }

        public int IndexOf( Value value )
        {
            return items.IndexOf( value );
        }

        public void Insert( int index, Value value )
        {
            items.Insert( index, value );
        }

        public void RemoveAt( int index )
        {
            items.RemoveAt( index );
        }

        public void Remove( object value )
        {
            items.Remove( (Value) value );
        }

        public void Add( Value value )
        {
            items.Add( value );
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <summary>
        /// A deep copy of this list and its values.
        /// </summary>
        public override Value Copy()
        {
            ValueList copy = (ValueList) base.Copy();
            copy.items = items.ConvertAll( value => value.Copy() );
            return copy;
        }

        /// <summary>
        /// Write the values of the list in binary form.
        /// </summary>
        internal override void WriteBinary( BinaryWriter writer )
        {
            foreach ( Value value in items ) {
                value.WriteBinary( writer );
            }
        }
    }

    /// <summary>
    /// A uint, sint, float, dword or string value; its Name is its type.
    /// </summary>
    public class SimpleValue : Value
    {
        private object val;

        internal SimpleValue( string type, object val )
        {
            Name = type ?? "string";
            Val = val;
        }

        /// <summary>
        /// The value; a string set here is parsed for the type and throws when it does not parse.
        /// </summary>
        public override object Val
        {
            get { return val; }
            set {
                string s = value as string;
                if ( s == null || Name == "string" ) {
                    val = value;
                }
                else if ( Name == "uint" ) {
                    val = uint.Parse( s, CultureInfo.InvariantCulture );
                }
                else if ( Name == "sint" ) {
                    val = int.Parse( s, CultureInfo.InvariantCulture );
                }
                else if ( Name == "float" ) {
                    val = float.Parse( s, NumberStyles.Float, CultureInfo.InvariantCulture );
                }
                else {
                    val = uint.Parse( s, NumberStyles.HexNumber, CultureInfo.InvariantCulture );
                }
            }
        }

        /// <summary>
        /// A value of the wanted type parsed from the text, or a string value where it does not parse.
        /// </summary>
        internal static SimpleValue Parse( string type, string text )
        {
            try {
                return new SimpleValue( type, text );
            }
            catch ( Exception ) {
                return new SimpleValue( "string", text );
            }
        }

        /// <summary>
        /// Read a value of the given type from a binary file.
        /// </summary>
        internal static SimpleValue Read( BinaryReader reader, string type )
        {
            switch ( type ) {
                case "uint":
                case "dword":
                    return new SimpleValue( type, reader.ReadUInt32() );
                case "sint":
                    return new SimpleValue( type, reader.ReadInt32() );
                case "float":
                    return new SimpleValue( type, reader.ReadSingle() );
                default:
                    return new SimpleValue( "string", Encoding.Unicode.GetString( Token.Take( reader, 2 * reader.ReadUInt16() ) ) );
            }
        }

        /// <summary>
        /// Write the value in binary form.
        /// </summary>
        internal override void WriteBinary( BinaryWriter writer )
        {
            if ( Name == "string" ) {
                writer.Write( (ushort) ((string) val).Length );
                writer.Write( ((string) val).ToCharArray() );
            }
            else if ( Name == "sint" ) {
                writer.Write( (int) val );
            }
            else if ( Name == "float" ) {
                writer.Write( (float) val );
            }
            else {
                writer.Write( (uint) val );
            }
        }

        /// <summary>
        /// The value as written in a Unicode file: quoted where it must be, or where it may
        /// not stand bare.
        /// </summary>
        internal string Text( bool bare )
        {
            string s = ToString();
            if ( bare && ( Name != "string" || s.Length > 0 && s.IndexOfAny( " \t\r\n()\"".ToCharArray() ) < 0 ) ) {
                return s;
            }
            return "\"" + s.Replace( "\\", "\\\\" ).Replace( "\"", "\\\"" ).Replace( "\n", "\\n" ).Replace( "\t", "\\t" ) + "\"";
        }

        /// <summary>
        /// The text of the value, without quotes.
        /// </summary>
        public override string ToString()
        {
            if ( Name == "float" ) {
                return ((float) val).ToString( "R", CultureInfo.InvariantCulture );
            }
            if ( Name == "dword" ) {
                return ((uint) val).ToString( "X8" );
            }
            return Convert.ToString( val, CultureInfo.InvariantCulture );
        }
    }
}
