/*
 * Holds an analytics event and its typed property values and turns them into a compact big-endian
 * binary record, JSON or a log line. Event.WriteTo writes the type string, the UTC tick count and
 * the property count, then each key followed by PropertyValue.WriteTo's tag byte and payload; the
 * byte-array constructors read the same layout back in the same order, advancing one shared
 * offset. PropertyValues are made only through implicit conversions from string, int, double, bool
 * and DateTime, which fix the type tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Base;

namespace Zalsabex.Analytics {
    /// <summary>
    /// One analytics event: a dotted type, typed properties, and the UTC time it was made.
    /// </summary>
    public class Event {
        public string Type { get; set; }
        public Dictionary<string, PropertyValue> Properties { get; } = new Dictionary<string, PropertyValue>();
        /// <summary>
        /// Defaults to the moment the event is created, as a UTC DateTime.
        /// </summary>
        public DateTime Timestamp { get; set; } = RealTime.UtcNow;

        public Event() {
        }

        /// <summary>
        /// Reads what WriteTo wrote, from offset on.
        /// </summary>
        public Event(byte[] buf, ref int offset) {
            Type = BinaryHelper.ReadString(buf, ref offset);
            // The ticks were stored already converted to UTC, so the kind is set to Utc here.
            Timestamp = new DateTime(BinaryHelper.ReadLong(buf, ref offset), DateTimeKind.Utc);
            // The count read first tells how many key/value pairs follow; zero or a negative count
            // reads none.
            for (var n = BinaryHelper.ReadLong(buf, ref offset); n > 0; n--) {
                var key = BinaryHelper.ReadString(buf, ref offset);
                // A repeated key keeps the last value read.
                Properties[key] = new PropertyValue(buf, ref offset);
            }
        }

        public void WriteTo(Stream s) {
            BinaryHelper.WriteString(Type, s);
            // ToUniversalTime converts a Local timestamp, treats an Unspecified one as local and
            // leaves a Utc one unchanged.
            BinaryHelper.WriteLong(Timestamp.ToUniversalTime().Ticks, s);
            BinaryHelper.WriteLong(Properties.Count, s);
            foreach (var kv in Properties) {
                BinaryHelper.WriteString(kv.Key, s);
                kv.Value.WriteTo(s);
            }
        }

        /// <summary>
        /// Property keys carry their value type, as the super properties do.
        /// </summary>
        public JDictionary ToJson() {
            var props = new JDictionary();
            foreach (var kv in Properties)
                props[kv.Key + ":" + kv.Value.Type] = kv.Value.ToJson();
            return new JDictionary {
                { "type", Type },
                { "timestamp", Timestamp.ToUniversalTime().ToString("o") },
                { "properties", props },
            };
        }

        public override string ToString() {
            return $"{Timestamp.ToUniversalTime():yyyy-MM-dd HH:mm:ss} {Type} {string.Join(", ", Properties.Select(kv => kv.Key + "=" + kv.Value))}";
        }
    }

    public enum PropertyType : byte {
        String,
        Int,
        Double,
        Bool,
        DateTime
    }

    /// <summary>
    /// A typed property value.
    /// </summary>
    public class PropertyValue {
        private readonly object _value;

        public PropertyType Type { get; }

        private PropertyValue(PropertyType type, object value) {
            Type = type;
            _value = value;
        }

        /// <summary>
        /// Reads what WriteTo wrote, from offset on.
        /// </summary>
        public PropertyValue(byte[] buf, ref int offset) {
            // The first byte is the type tag, the enum's position: String is 0 through DateTime at
            // 4.
            Type = (PropertyType)buf[offset++];
            switch (Type) {
            case PropertyType.String:
                _value = BinaryHelper.ReadString(buf, ref offset);
                break;
            case PropertyType.Int:
                // Ints travel as 8-byte longs and are narrowed back here.
                _value = (int)BinaryHelper.ReadLong(buf, ref offset);
                break;
            case PropertyType.Double:
                // Doubles are stored as their raw 64-bit pattern, so the value round-trips
                // exactly.
                _value = BitConverter.Int64BitsToDouble(BinaryHelper.ReadLong(buf, ref offset));
                break;
            case PropertyType.Bool:
                _value = buf[offset++] != 0;
                break;
            case PropertyType.DateTime:
                _value = new DateTime(BinaryHelper.ReadLong(buf, ref offset), DateTimeKind.Utc);
                break;
            default:
                throw new FormatException("unknown property type " + Type);
            }
        }

        public void WriteTo(Stream s) {
            BinaryHelper.WriteByte((byte)Type, s);
            // The switch is on the stored value, not Type; the constructors keep the two in step.
            switch (_value) {
            case string v:
                BinaryHelper.WriteString(v, s);
                break;
            case int v:
                // An int 5 is written as tag byte 1 followed by the eight bytes 00 00 00 00 00 00
                // 00 05.
                BinaryHelper.WriteLong(v, s);
                break;
            case double v:
                BinaryHelper.WriteLong(BitConverter.DoubleToInt64Bits(v), s);
                break;
            case bool v:
                BinaryHelper.WriteByte(v ? (byte)1 : (byte)0, s);
                break;
            case DateTime v:
                BinaryHelper.WriteLong(v.ToUniversalTime().Ticks, s);
                break;
            }
        }

        public byte[] ToArray() {
            using var ms = new MemoryStream();
            WriteTo(ms);
            return ms.ToArray();
        }

        public object ToJson() {
            // DateTimes become ISO 8601 round-trip text; other values go out as they are.
            return _value is DateTime d ? d.ToUniversalTime().ToString("o") : _value;
        }

        public string StringValue => Convert.ToString(_value, CultureInfo.InvariantCulture);
        /// <summary>
        /// These convert from whatever is stored, so a String holding "42" gives IntValue 42, while
        /// a non-numeric string throws.
        /// </summary>
        public int IntValue => Convert.ToInt32(_value, CultureInfo.InvariantCulture);
        public double DoubleValue => Convert.ToDouble(_value, CultureInfo.InvariantCulture);
        public bool BoolValue => Convert.ToBoolean(_value, CultureInfo.InvariantCulture);
        public DateTime DateTimeValue => Convert.ToDateTime(_value, CultureInfo.InvariantCulture);

        public override string ToString() {
            return Convert.ToString(ToJson(), CultureInfo.InvariantCulture);
        }

        public static implicit operator PropertyValue(string v) => new PropertyValue(PropertyType.String, v);
        public static implicit operator PropertyValue(int v) => new PropertyValue(PropertyType.Int, v);
        public static implicit operator PropertyValue(double v) => new PropertyValue(PropertyType.Double, v);
        public static implicit operator PropertyValue(bool v) => new PropertyValue(PropertyType.Bool, v);
        public static implicit operator PropertyValue(DateTime v) => new PropertyValue(PropertyType.DateTime, v);
    }
}
