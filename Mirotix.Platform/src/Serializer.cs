using System;
using System.Collections.Generic;

namespace Mirotix.Platform
{

  /// <summary>
  /// The Serializer class provides a common place to serialise and deserialis many C# supported value types
  /// into a byte array.  It also provides serialisation of floating point values with a specifiable precision
  /// up to two bytes.
  /// Types that are otherwise unsupported can be serialised provided they implement
  /// the interface ISerializable.
  /// Floating point serialisation allows for a variable precision that may be specified to use fewer bytes.
  /// This is useful for transmission over serial connections or when storing values in memory.
  /// </summary>
  public class Serializer
  {
    /// <summary>
    /// The Serializer defines the ISerializable interface.  Any type that wishes to use the Serializer
    /// may implement the interface which will then allow them to be serialised and deserialised by the
    /// Serializer class.
    /// </summary>
    public interface ISerializable
    {
      /// <summary>
      /// Implementations read and write their floating point fields using precisions from the queue
      /// in the same order on both sides.
      /// </summary>
      byte[] Serialize(Queue<Precision> precision);
      void Deserialize(byte[] bytes, ref int index, Queue<Precision> precision);
    }

    /// <summary>
    /// Variable precision specifier for floating point values.
    /// The first two specify to be left as is, or serialise as a single or double.
    /// The other entry specify variable bits floating point serialisation.  The suffix on these enumerations
    /// defines the number of bits and the resolution used when serialising these floating point values.
    /// Single and Double floating point values present the highest resolution and require 4 and 8 bytes respectively.
    /// Variable bit floating points can represent numbers with a resolution down to 16 bits and a sign specifier.
    /// The delimiter '_' defines the size of the type serialised - 16bit/32bit + sign + resolution.
    /// </summary>
    public enum Precision : byte
    {
      AsIs,
      Single,
      Double,
      /// <summary>
      /// Order of these values fixes the byte stored by the enum, so new entries go at the end.
      /// </summary>
      Signed_16bit_0DP,
      Unsigned_16bit_0DP,
      Signed_16bit_1DP,
      Unsigned_16bit_1DP,
      Signed_16bit_2DP,
      Unsigned_16bit_2DP,
      Signed_32bit_0DP,
      Unsigned_32bit_0DP,
      Signed_32bit_1DP,
      Unsigned_32bit_1DP,
      Signed_32bit_2DP,
      Unsigned_32bit_2DP,
      Signed_32bit_3DP,
      Unsigned_32bit_3DP,
      Signed_32bit_4DP,
      Unsigned_32bit_4DP,
    }

    // The default serialisation precision
    private const Precision DEFAULT_PRECISION = Precision.AsIs;

    // A lookup table for custom floating point serialisation types.  This lookup table contains all the
    // required information for serialising and deserialising floating point values with varying precision.
    private static readonly Dictionary<Serializer.Precision, VFloatData> m_precision = new Dictionary<Precision, VFloatData>()
    {
      { Serializer.Precision.Signed_16bit_0DP, new VFloatData(true, 16, 1) },
      { Serializer.Precision.Unsigned_16bit_0DP, new VFloatData(false, 16, 1) },
      { Serializer.Precision.Signed_16bit_1DP, new VFloatData(true, 16, 10) },
      { Serializer.Precision.Unsigned_16bit_1DP, new VFloatData(false, 16, 10) },
      { Serializer.Precision.Signed_16bit_2DP, new VFloatData(true, 16, 100) },
      { Serializer.Precision.Unsigned_16bit_2DP, new VFloatData(false, 16, 100) },
      { Serializer.Precision.Signed_32bit_0DP, new VFloatData(true, 32, 1) },
      { Serializer.Precision.Unsigned_32bit_0DP, new VFloatData(false, 32, 1) },
      { Serializer.Precision.Signed_32bit_1DP, new VFloatData(true, 32, 10) },
      { Serializer.Precision.Unsigned_32bit_1DP, new VFloatData(false, 32, 10) },
      { Serializer.Precision.Signed_32bit_2DP, new VFloatData(true, 32, 100) },
      { Serializer.Precision.Unsigned_32bit_2DP, new VFloatData(false, 32, 100) },
      { Serializer.Precision.Signed_32bit_3DP, new VFloatData(true, 32, 1000) },
      { Serializer.Precision.Unsigned_32bit_3DP, new VFloatData(false, 32, 1000) },
      { Serializer.Precision.Signed_32bit_4DP, new VFloatData(true, 32, 10000) },
      { Serializer.Precision.Unsigned_32bit_4DP, new VFloatData(false, 32, 10000) }
    };

    // Used to define the custom floating point serialisation types.
    // Specifies whether a floating point value is signed, whether it should be serialised to 16/32 bits
    // and the multiplier used to specifiy the resolution of the floating point value.
    private struct VFloatData
    {
      public bool Signed;
      public byte Size;
      public int DPMultiplier;

      public VFloatData(bool signed, byte size, int dpMultiplier)
      {
        Signed = signed;
        Size = size;
        DPMultiplier = dpMultiplier;
      }
    }

    /// <summary>
    /// Serializes an parameter using binary serialisation
    /// </summary>
    /// <param name="item">Any item of supported type.  Either value, floating point or ISerializable</param>
    /// <returns>A byte array representing the serialised item</returns>
    public static byte[] Serialize(object item)
    {
      // AsIs writes a float as 4 bytes and a double as 8.
      return Serialize(item, DEFAULT_PRECISION);
    }

    /// <summary>
    /// Serializes an parameter using binary serialisation with the Precision specified.
    /// </summary>
    /// <param name="item">Any item of supported type.  Either value, floating point or ISerializable</param>
    /// <returns>A byte array representing the serialised item and precision</returns>
    public static byte[] Serialize(object item, Precision precision)
    {
      // The single precision stays in the queue and serves every floating point value of the item.
      return Serialize(item, new Queue<Precision>(new Precision[] { precision }));
    }

    /// <summary>
    /// Serializes an parameter using binary serialisation with the Precision specified.
    /// </summary>
    /// <param name="item">Any item of supported type.  Either value, floating point or ISerializable</param>
    /// <returns>A byte array representing the serialised item and precision</returns>
    public static byte[] Serialize(object item, Queue<Precision> precisions)
    {
      // try to serialise the item using binary serialisation
      if (item is bool)
        return (BitConverter.GetBytes((bool)item));
      if (item is byte)
        return (new byte[] { (byte)item });
      if (item is char)
        return (BitConverter.GetBytes((char)item));

      if (item is System.Int16)
        return (BitConverter.GetBytes((System.Int16)item));
      if (item is System.Int32)
        return (BitConverter.GetBytes((System.Int32)item));
      if (item is System.Int64)
        return (BitConverter.GetBytes((System.Int64)item));

      if (item is System.UInt16)
        return (BitConverter.GetBytes((System.UInt16)item));
      if (item is System.UInt32)
        return (BitConverter.GetBytes((System.UInt32)item));
      if (item is System.UInt64)
        return (BitConverter.GetBytes((System.UInt64)item));

      if (item is System.DateTime)
      {
        // ToBinary keeps the DateTimeKind along with the ticks, so FromBinary restores it.
        long packeddate = ((System.DateTime)item).ToBinary();
        return (BitConverter.GetBytes(packeddate));
      }

      // we handle floating point values with different precisions
      if (item is float || item is double)
      {
        // Each floating point value takes the next precision from the queue; the last one left
        // serves all remaining floats, matched on deserialisation.
        Precision p = precisions.Count == 1 ? precisions.Peek() : precisions.Dequeue();

        // check for the case where we specify float/double as is AsIs/Single/Double
        if (((p == Precision.AsIs) && (item is float)) || (p == Precision.Single))
        {
          try { return (BitConverter.GetBytes(Convert.ToSingle(item))); }
          catch (Exception e) { throw new ArgumentException("Unable to convert type:" + e.Message); }
        }
        if (((p == Precision.AsIs) && (item is double)) || (p == Precision.Double))
        {
          try { return (BitConverter.GetBytes(Convert.ToDouble(item))); }
          catch (Exception e) { throw new ArgumentException("Unable to convert type:" + e.Message); }
        }

        // we have requested a variable performance for our floating point values
        return (SerializeVFloat(item, p));
      }

      // if we have a array, these are handled by recursion and serialised as an array
      if (item is Array)
        return (SerializeArray((Array)item, precisions));
      // for enums we serialise through to the underlying type itself (value, float, etc...)
      if (item is Enum)
        return (Serialize(Convert.ChangeType(item, Enum.GetUnderlyingType(item.GetType())), precisions));

      // Finally we handle item's marked as ISerializable
      // these are responsible for serialising themselves, although they may call the Serialize(object) method
      // to serialise individual types within their accessors
      if (item is ISerializable)
        return ((item as ISerializable).Serialize(precisions));

      // A null item reaches here and item.GetType() throws NullReferenceException rather than
      // ArgumentException.
      throw new ArgumentException("Cannot serialize type '" + item.GetType() + "'");
    }

    /// <summary>
    /// Deserializes a byte array using binary serialisation
    /// </summary>
    /// <param name="type">The type to be deserialized</param>
    /// <param name="bytes">A byte array containing the serialized type</param>
    /// <param name="index">The byte index to begin deserialising.  This index is incremented to the
    /// position after the item has been deserialised.
    public static T Deserialize<T>(byte[] bytes, ref int index)
    {
      return (Deserialize<T>(bytes, ref index, DEFAULT_PRECISION));
    }
    public static object Deserialize(Type t, byte[] bytes, ref int index)
    {
      return (Deserialize(t, bytes, ref index, DEFAULT_PRECISION));
    }

    /// <summary>
    /// Deserializes a byte array using binary serialisation
    /// </summary>
    /// <param name="type">The type to be deserialized</param>
    /// <param name="bytes">A byte array containing the serialized type</param>
    /// <param name="index">The byte index to begin deserialising.  This index is incremented to the
    /// position after the item has been deserialised.
    /// <param name="precision">Where type is a float or double this specifes the precision to be used when
    /// deserialising the item.  The precision should be the same value as when it was first serialised
    /// with.  Therefore if you specify 2 decimal places, you need to serialise/deserialise with Signed_16bit_2DP</param>
    /// </param>
    public static T Deserialize<T>(byte[] bytes, ref int index, Precision precision)
    {
      return ((T)Deserialize(typeof(T), bytes, ref index, precision));
    }
    public static T Deserialize<T>(byte[] bytes, ref int index, Queue<Precision> precisions)
    {
      return ((T)Deserialize(typeof(T), bytes, ref index, precisions));
    }
    public static object Deserialize(Type t, byte[] bytes, ref int index, Precision precision)
    {
      return (Deserialize(t, bytes, ref index, new Queue<Precision>(new Precision[] { precision })));
    }

    public static object Deserialize(Type t, byte[] bytes, ref int index, Queue<Precision> precisions)
    {
      object o = null;

      // fully expanded else/if clause for Deserialising a value from a byte array
      if (typeof(bool) == t)
      {
        // bool is written by BitConverter as a single byte, matching the one byte advance.
        o = BitConverter.ToBoolean(bytes, index++);
      }
      else if (typeof(byte) == t)
      {
        o = bytes[index++];
      }
      else if (typeof(char) == t)
      {
        o = BitConverter.ToChar(bytes, index);
        index += sizeof(char);
      }
      else if (typeof(Int16) == t)
      {
        o = BitConverter.ToInt16(bytes, index);
        index += sizeof(Int16);
      }
      else if (typeof(Int32) == t)
      {
        o = BitConverter.ToInt32(bytes, index);
        index += sizeof(Int32);
      }
      else if (typeof(Int64) == t)
      {
        o = BitConverter.ToInt64(bytes, index);
        index += sizeof(Int64);
      }

      // deserialise an unsigned 16 bit value with BitConverter
      else if (typeof(UInt16) == t)
      {
        o = BitConverter.ToUInt16(bytes, index);
        index += sizeof(UInt16);
      }
      // deserialise an unsigned 32 bit value with BitConverter
      else if (typeof(UInt32) == t)
      {
        o = BitConverter.ToUInt32(bytes, index);
        index += sizeof(UInt32);
      }
      // deserialise an unsigned 64 bit value with BitConverter
      else if (typeof(UInt64) == t)
      {
        o = BitConverter.ToUInt64(bytes, index);
        index += sizeof(UInt64);
      }
      else if (typeof(DateTime) == t)
      {
        o = DateTime.FromBinary(BitConverter.ToInt64(bytes, index));
        // DateTime was written as a 64-bit value, hence the 8 byte advance.
        index += sizeof(UInt64);
      }

      // deserialise a floating point value, with variable precision or a precision
      // supported by BitConverter
      else if ((typeof(float) == t) || (typeof(double) == t))
      {
        Precision p = precisions.Count == 1 ? precisions.Peek() : precisions.Dequeue();

        // check for the case where we specify float/double as is AsIs/Single/Double
        if (((p == Precision.AsIs) && (typeof(float) == t)) || (p == Precision.Single))
        {
          o = BitConverter.ToSingle(bytes, index);
          index += sizeof(Single);
        }
        else if (((p == Precision.AsIs) && (typeof(double) == t)) || (p == Precision.Double))
        {
          o = BitConverter.ToDouble(bytes, index);
          index += sizeof(Double);
        }
        else
        {
          o = DeserializeVFloat(t, bytes, ref index, p);
        }

        try
        {
          // Single, Double and the variable formats may return a different floating type than t,
          // so the result is converted to the requested type.
          o = Convert.ChangeType(o, t);
        }
        catch (Exception e) { throw new ArgumentException("Unable to convert type:" + e.Message); }
      }

      // deserialise an array type
      else if (typeof(System.Array).IsAssignableFrom(t))
      {
        o = DeserializeArray(t, bytes, ref index, precisions);
      }

      // deserialise an enum type by deserialiasing it's base type (value, float, etc...) and then converting to this enum type
      else if (typeof(System.Enum).IsAssignableFrom(t))
      {
        // Reads the enum's underlying integer type and wraps it, mirroring Serialize.
        o = Enum.ToObject(t, Deserialize(Enum.GetUnderlyingType(t), bytes, ref index, precisions));
      }

      // otherwise deserialise the ISerializable type.  create an instance, and then Deserialise() this instance
      // from the byte[] array, that will typically use the Serializer to recursively deserialise each part
      // of the object
      else if (typeof(ISerializable).IsAssignableFrom(t))
      {
        // construct the object first
        o = Activator.CreateInstance(t);

        // now instruct the object to deserialise itself.  Deserialisation is an instance method rather than a
        // static to allow objects to set their data
        (o as ISerializable).Deserialize(bytes, ref index, precisions);
      }

      else throw new ArgumentException("Cannot deserialize type '" + t + "'");

      return (o);
    }

    /// <summary>
    /// Serialises a floating point number using a variable performance defined in m_precision
    /// </summary>
    /// <param name="item">The floating point value to be serialised</param>
    /// <param name="precision">The precision to be used when serialising the value</param>
    /// <returns>A byte array containing the serialised item and precision</returns>
    private static byte[] SerializeVFloat(object item, Precision precision)
    {
      // Throws KeyNotFoundException for AsIs, Single or Double, which the caller filters out
      // before reaching here.
      VFloatData f = m_precision[precision];
      Type t;
      switch (f.Size)
      {
        case 16:
          t = f.Signed ? typeof(System.Int16) : typeof(System.UInt16);
          break;
        case 32:
          t = f.Signed ? typeof(System.Int32) : typeof(System.UInt32);
          break;
        default:
          throw new ArgumentException("Unsupported precision size '" + f.Size + "'");
      }

      object o = item;
      try
      {
        // serialise a floating point value with some precision using a multiplier
        if ((o is float) || (o is double))
          return (Serialize(Convert.ChangeType(Convert.ToDouble(o) * f.DPMultiplier, t), precision));
        // serialise a decimal value with some precision
        else if (o is decimal)
          return (Serialize(Convert.ChangeType(((decimal)o) * ((decimal)f.DPMultiplier), t), precision));
      }
      catch (Exception e) { throw new ArgumentException("Unable to convert type:" + e.Message); }

      // Only float, double or decimal can take a variable precision; Serialize never passes
      // decimal here.
      throw new ArgumentException("Cannot serialize type '" + item.GetType() + "' to a precision");
    }

    /// <summary>
    /// Deserialises a floating point number using a variable performance defined in m_precision
    /// </summary>
    /// <param name="t">Must be a floating point type (float/double/decimal)</param>
    /// <param name="bytes">The byte array to be deserialised</param>
    /// <param name="index">The byte index to begin deserialising.  This index is incremented to the
    /// position after the item has been deserialised.
    /// <param name="precision">The precision specified must match the precision that the value was
    /// serialised with.</param>
    /// <returns>A deserialised floating point value</returns>
    private static object DeserializeVFloat(Type t, byte[] bytes, ref int index, Precision precision)
    {
      if ((typeof(float) != t) && (typeof(double) != t) && (typeof(decimal) != t))
        throw new ArgumentException("Cannot deserialize type '" + t + "' to a precision");

      VFloatData f = m_precision[precision];
      decimal raw;
      switch (f.Size)
      {
        case 16:
          // Passes the precision on, but integer types never dequeue it, so it has no effect here.
          raw = f.Signed ?
            Deserialize<Int16>(bytes, ref index, precision) :
            Deserialize<UInt16>(bytes, ref index, precision);
          break;
        case 32:
          raw = f.Signed ?
            Deserialize<Int32>(bytes, ref index, precision) :
            Deserialize<UInt32>(bytes, ref index, precision);
          break;
        default:
          throw new ArgumentException("Unsupported precision size '" + f.Size + "'");
      }

      try
      {
        // Division is done in decimal so the scaled value is exact before converting; 1234 with
        // 2DP becomes 12.34m.
        return (Convert.ChangeType(raw / (decimal)f.DPMultiplier, t));
      }
      catch (Exception e) { throw new ArgumentException("Unable to convert type:" + e.Message); }
    }

    /// <summary>
    /// Serialises an array type
    /// </summary>
    /// <param name="array">The array to be serialised</param>
    /// <param name="precision">The precision to be used when serialising the array</param>
    /// <returns>A byte array containing the serialised item and precision</returns>
    private static byte[] SerializeArray(Array array, Queue<Precision> precisions)
    {
      List<byte> bytes = new List<byte>();
      // Prefix is the element count as a 4 byte UInt32; an empty array is just these 4 bytes.
      bytes.AddRange(Serialize((UInt32)array.Length));
      for (int i = 0; i < array.Length; i++)
        bytes.AddRange(Serialize(array.GetValue(i), new Queue<Precision>(precisions)));
      return (bytes.ToArray());
    }

    /// <summary>
    /// Deserialises an array type
    /// </summary>
    /// <param name="t">Must be an array type (implicitly inherited from System.Array)</param>
    /// <param name="bytes">The byte array to be deserialised</param>
    /// <param name="index">The byte index to begin deserialising.  This index is incremented to the
    /// position after the item has been deserialised.
    /// <param name="precision">The precision specified must match the precision that the value was
    /// serialised with.</param>
    /// <returns>A deserialised array type</returns>
    private static Array DeserializeArray(Type t, byte[] bytes, ref int index, Queue<Precision> precisions)
    {
      if (!typeof(System.Array).IsAssignableFrom(t))
        throw new ArgumentException(t + " is not an array type");
      // The length is read with the default precision, matching the UInt32 prefix written by
      // SerializeArray.
      UInt32 length = Deserialize<UInt32>(bytes, ref index);
      Type e = t.GetElementType();

      // A corrupt length can request a huge allocation before any element is read.
      Array array = Array.CreateInstance(e, (long)length);
      for (int i = 0; i < array.Length; i++)
        array.SetValue(Deserialize(e, bytes, ref index, new Queue<Precision>(precisions)), i);
      return (array);
    }
  }
}
