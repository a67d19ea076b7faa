/*
 * Deserialize turns MiniJSON's output into T through ConvertValue, which chooses a branch by the
 * target type and recurses into element and field types. Serialize goes the other way with ToRaw,
 * which chooses by each value's runtime type. Both visit public instance fields only; properties
 * are ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Bellanor
{
  // Maps JSON text onto plain typed objects (public fields, List<T>, Dictionary<string, T>, enums, numbers,
  // strings, bools) and back. Parsing and writing of the JSON text itself is MiniJSON's.
  public static class JsonSerializer
  {
    public static T Deserialize<T>( string json )
    {
      object raw = MiniJSON.Json.Deserialize( json );
      // A null parse result counts as invalid, so the JSON literal null also throws here.
      if( raw == null )
      {
        throw new FormatException( string.Format( "JsonSerializer: invalid json for {0}", typeof( T ).Name ) );
      }
      return (T) ConvertValue( raw, typeof( T ) );
    }

    public static T DeserializeFromFile<T>( string path )
    {
      return Deserialize<T>( File.ReadAllText( path ) );
    }

    public static string Serialize( object obj )
    {
      return MiniJSON.Json.Serialize( ToRaw( obj ) );
    }

    static object ConvertValue( object raw, Type type )
    {
      if( raw == null )
      {
        // JSON null becomes the default for value types (0, false) and null for reference types.
        return type.IsValueType ? Activator.CreateInstance( type ) : null;
      }

      if( type == typeof( object ) )
      {
        return raw;
      }

      if( type == typeof( string ) )
      {
        // Non-string values are formatted invariantly, e.g. the number 1.5 becomes "1.5".
        return raw as string ?? Convert.ToString( raw, System.Globalization.CultureInfo.InvariantCulture );
      }

      if( type.IsEnum )
      {
        string s = raw as string;
        if( s != null )
        {
          // Names match ignoring case and an unknown name makes Enum.Parse throw; numbers are cast
          // without checking that they name a member.
          return Enum.Parse( type, s, true );
        }
        return Enum.ToObject( type, Convert.ToInt64( raw ) );
      }

      if( type.IsPrimitive || type == typeof( decimal ) )
      {
        // Convert.ChangeType throws when the value is out of the target's range and rounds to
        // even: a JSON 2.5 read into an int gives 2.
        return Convert.ChangeType( raw, type, System.Globalization.CultureInfo.InvariantCulture );
      }

      // Only exact Dictionary<,> types. Keys are stored as the JSON strings, so the declared key
      // type is expected to be string. A value that is not a JSON object gives an empty
      // dictionary.
      if( type.IsGenericType && type.GetGenericTypeDefinition() == typeof( Dictionary<,> ) )
      {
        Type valueType = type.GetGenericArguments()[ 1 ];
        IDictionary result = (IDictionary) Activator.CreateInstance( type );
        Dictionary<string, object> dict = raw as Dictionary<string, object>;
        if( dict != null )
        {
          foreach( var pair in dict )
          {
            result[ pair.Key ] = ConvertValue( pair.Value, valueType );
          }
        }
        return result;
      }

      if( type.IsArray )
      {
        Type elementType = type.GetElementType();
        // A value that is not a JSON array gives an empty array.
        List<object> list = raw as List<object> ?? new List<object>();
        Array array = Array.CreateInstance( elementType, list.Count );
        for( int i = 0; i < list.Count; ++i )
        {
          array.SetValue( ConvertValue( list[ i ], elementType ), i );
        }
        return array;
      }

      // Generic list types, with the first type argument as the element type. A value that is not
      // a JSON array gives an empty list.
      if( typeof( IList ).IsAssignableFrom( type ) && type.IsGenericType )
      {
        Type elementType = type.GetGenericArguments()[ 0 ];
        IList result = (IList) Activator.CreateInstance( type );
        List<object> list = raw as List<object>;
        if( list != null )
        {
          foreach( object item in list )
          {
            result.Add( ConvertValue( item, elementType ) );
          }
        }
        return result;
      }

      Dictionary<string, object> fields = raw as Dictionary<string, object>;
      if( fields == null )
      {
        throw new FormatException( string.Format( "JsonSerializer: expected an object for {0}", type.Name ) );
      }

      // A class needs a public parameterless constructor here.
      object obj = Activator.CreateInstance( type );
      foreach( var pair in fields )
      {
        // Keys must match public instance field names exactly, case included. Unknown keys are
        // ignored, and fields missing from the JSON keep the values set by the constructor.
        FieldInfo field = type.GetField( pair.Key, BindingFlags.Public | BindingFlags.Instance );
        if( field != null )
        {
          field.SetValue( obj, ConvertValue( pair.Value, field.FieldType ) );
        }
      }
      return obj;
    }

    static object ToRaw( object obj )
    {
      // Strings, bools, decimals and every primitive, char included, go to MiniJSON unchanged.
      if( obj == null || obj is string || obj is bool || obj.GetType().IsPrimitive || obj is decimal )
      {
        return obj;
      }

      if( obj is Enum )
      {
        // Written by name, which the Enum.Parse branch of ConvertValue reads back.
        return obj.ToString();
      }

      // Tested before IEnumerable because dictionaries are enumerable too; keys become strings
      // through Convert.ToString.
      IDictionary dictionary = obj as IDictionary;
      if( dictionary != null )
      {
        var result = new Dictionary<string, object>();
        foreach( DictionaryEntry entry in dictionary )
        {
          result[ Convert.ToString( entry.Key ) ] = ToRaw( entry.Value );
        }
        return result;
      }

      // Catches arrays and lists; strings were already returned above.
      IEnumerable enumerable = obj as IEnumerable;
      if( enumerable != null )
      {
        var result = new List<object>();
        foreach( object item in enumerable )
        {
          result.Add( ToRaw( item ) );
        }
        return result;
      }

      var fields = new Dictionary<string, object>();
      foreach( FieldInfo field in obj.GetType().GetFields( BindingFlags.Public | BindingFlags.Instance ) )
      {
        fields[ field.Name ] = ToRaw( field.GetValue( obj ) );
      }
      return fields;
    }
  }
}
