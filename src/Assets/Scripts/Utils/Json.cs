/*
 * A thin layer over MiniJSON. Serialize passes straight through. Deserialize asserts that the
 * parsed result is non-null and of type T before casting it. Construct builds a JSON object string
 * from arguments that alternate between keys and values.
 */
using System.Text;


namespace Bellanor
{
	public static class Json
	{
		public static string
		Serialize(object obj)
		{
			return MiniJSON.Json.Serialize( obj );
		}

		public static T
		Deserialize< T >(string str)
		{
			object obj = MiniJSON.Json.Deserialize( str );
			Debug.Assert( obj != null,
				"Incompatible json string for type:\"{0}\"\njson:\n{1}",
				typeof( T ).FullName, str );
			// T must be a type MiniJSON produces, such as Dictionary<string, object> for a JSON
			// object.
			Debug.Assert( obj is T,
				"Incompatible json string, cannot cast type \"{0}\" into \"{1}\"",
				obj.GetType().FullName, typeof( T ).FullName );
			return (T) obj;
		}

		public static string Construct( params object[] data )
		{
			StringBuilder stringBuilder = new StringBuilder();
			// Arguments come in key and value pairs: for example, Construct("id", 3, "name", null)
			// gives {"id":3,"name":null}.
			Debug.Assert( data.Length != 0 && data.Length % 2 == 0 );
			stringBuilder.Append( "{" );
			for( int i = 0; i < data.Length; i += 2 )
			{
				string key = data[i] as string;
				Debug.Assert( key != null );
				stringBuilder.AppendFormat( "\"{0}\":", key );
				object value = data[i + 1];
				if( value != null )
				{
					// Values are serialized by MiniJSON, so strings are quoted and escaped there.
					stringBuilder.AppendFormat( "{0}", Serialize( value ) );
				}
				else
				{
					stringBuilder.Append( "null" );
				}
				// A comma follows every pair but the last, whose key sits at index Length - 2.
				if( i != data.Length - 2 )
				{
					stringBuilder.Append( "," );
				}
			}
			stringBuilder.Append( "}" );
			return stringBuilder.ToString();
		}
	}
}
