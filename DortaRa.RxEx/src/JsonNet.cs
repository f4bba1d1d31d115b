using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DortaRa.RxEx.JsonNet
{
	/// <summary>
	/// Writes an RxProp as its value, and reads the value back into the property already there.
	/// </summary>
	public class RxPropConverter : JsonConverter
	{
		public override bool CanConvert( Type type ) => typeof( IRxProp ).IsAssignableFrom( type );

		public override void WriteJson( JsonWriter writer, object? value, JsonSerializer serializer )
		{
			var prop = (IRxProp)value!;
			serializer.Serialize( writer, prop.ValueObject, prop.ValueType );
		}

		public override object ReadJson( JsonReader reader, Type type, object? existing, JsonSerializer serializer )
		{
			var prop = (IRxProp)( existing ?? Activator.CreateInstance( type )! );
			prop.ValueObject = serializer.Deserialize( reader, prop.ValueType );
			return prop;
		}
	}

	/// <summary>
	/// Writes an RxList as an array, and reads the array back into the list already there in one
	/// Reset.
	/// </summary>
	public class RxListConverter : JsonConverter
	{
		public override bool CanConvert( Type type ) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof( RxList<> );

		public override void WriteJson( JsonWriter writer, object? value, JsonSerializer serializer )
		{
			writer.WriteStartArray();
			foreach( var it in (IEnumerable)value! ) serializer.Serialize( writer, it );
			writer.WriteEndArray();
		}

		public override object ReadJson( JsonReader reader, Type type, object? existing, JsonSerializer serializer )
		{
			var list = existing ?? Activator.CreateInstance( type )!;
			var items = serializer.Deserialize( reader, typeof( List<> ).MakeGenericType( type.GetGenericArguments() ) );
			type.GetMethod( nameof( RxList<int>.ReplaceAll ) )!.Invoke( list, new[] { items } );
			return list;
		}
	}
}
