using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;

/// <summary>
/// Typed lookups over number tables decoded once from an embedded resource, plus a decoder for
/// encoded arrays.
/// </summary>
internal class ArrayResources
{
    public static int GetInt(int index)
    {
        // The first call builds the tables. An index past the table, or a table whose stored count
        // was zero or less, throws here.
        return ArrayResources.ResourceTables.Instance.ints[index];
    }

    public static long GetLong(int index)
    {
        return ArrayResources.ResourceTables.Instance.longs[index];
    }

    public static float GetFloat(int index)
    {
        return ArrayResources.ResourceTables.Instance.floats[index];
    }

    public static double GetDouble(int index)
    {
        return ArrayResources.ResourceTables.Instance.doubles[index];
    }

    public static global::System.Array DeserializeArray(byte[] data)
    {
        // The bytes pass through the same v.ep wrapping as the embedded resource before the array
        // header is read.
        using (Stream stream = v.ep(new MemoryStream(data)))
        {
            return ArrayResources.ResourceTables.ReadArray(stream);
        }
    }

    /// <summary>
    /// Rebuilds the manifest resource name at run time by XOR-ing each character with a fixed key.
    /// Changing the literal or the key changes which resource is opened.
    /// </summary>
    public static string GetResourceName()
    {
        char[] array = "4\u00192\r\u0016".ToCharArray();
        int num = array.Length;
        int num2;
        for (;;)
        {
            num = (num2 = num - 1);
            if (num2 < 0)
            {
                break;
            }
            array[num] = (char)(array[num] ^ '^');
        }
        return new string(array);
    }

    internal static int SelectCode(int value)
    {
        switch (value)
        {
            case 41:
                return -2;
            case 43:
                return -4;
            default:
                return -1;
        }
    }

    private sealed class ResourceTables
    {
        /// <summary>
        /// A static initializer runs in textual order, so the name provider must be declared before
        /// Instance, whose constructor uses it.
        /// </summary>
        private static readonly ArrayResources.ResourceNameProvider nameProvider = new ArrayResources.ResourceNameProvider(ArrayResources.GetResourceName);

        public static readonly ArrayResources.ResourceTables Instance = new ArrayResources.ResourceTables();

        internal int[] ints;

        internal long[] longs;

        internal float[] floats;

        internal double[] doubles;

        private ResourceTables()
        {
            // The encoded resource must be present under that name. Reading starts as soon as
            // ResourceTables is first touched.
            global::System.IO.Stream stream = v.ep(global::System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceTables.nameProvider.Invoke()));
            this.ReadTables(stream);
        }

        private void ReadTables(global::System.IO.Stream stream)
        {
            global::System.IO.BinaryReader binaryReader = new global::System.IO.BinaryReader(stream);
            // Each table starts with an XOR-masked Int32 count, and each mask differs. A count of
            // zero or less leaves that table null and reads no elements.
            int count = binaryReader.ReadInt32() ^ 808290038;
            if (count > 0)
            {
                this.ints = new int[count];
                // Elements are stored last index first, so the loop fills from count-1 down to 0.
                // For example, a count of 3 fills [2], [1], then [0].
                while ((count = count - 1) >= 0)
                {
                    // Int and long elements are XOR-masked. Float and double elements below are
                    // stored raw.
                    this.ints[count] = binaryReader.ReadInt32() ^ 389814460;
                }
            }
            // The tables must be read in this order: ints, longs, floats, doubles. Each count
            // follows directly after the previous table's elements.
            count = binaryReader.ReadInt32() ^ 1850440816;
            if (count > 0)
            {
                this.longs = new long[count];
                while ((count = count - 1) >= 0)
                {
                    this.longs[count] = binaryReader.ReadInt64() ^ 2046408172L;
                }
            }
            count = binaryReader.ReadInt32() ^ 387508013;
            if (count > 0)
            {
                this.floats = new float[count];
                while ((count = count - 1) >= 0)
                {
                    this.floats[count] = binaryReader.ReadSingle();
                }
            }
            count = binaryReader.ReadInt32() ^ 408973468;
            if (count > 0)
            {
                this.doubles = new double[count];
                while ((count = count - 1) >= 0)
                {
                    this.doubles[count] = binaryReader.ReadDouble();
                }
            }
        }

        internal static global::System.Array ReadArray(global::System.IO.Stream stream)
        {
            BinaryReader binaryReader = new global::System.IO.BinaryReader(stream);
            // The array header holds a masked element count, a length-prefixed type name, and a
            // type code. Codes 1 and 2 ignore the type name.
            int count = binaryReader.ReadInt32() ^ 599616006;
            string text = binaryReader.ReadString();
            byte b = binaryReader.ReadByte();
            if (b == 1)
            {
                byte[] bytes = new byte[count];
                binaryReader.Read(bytes, 0, count);
                return bytes;
            }
            global::System.Array array;
            if (b == 2)
            {
                array = binaryReader.ReadChars(count);
            }
            else
            {
                // With the second argument true, an unresolvable type name throws here instead of
                // returning null.
                global::System.Array array2 = global::System.Array.CreateInstance(global::System.Type.GetType(text, true), count);
                ArrayResources.ResourceTables.FillArray(b, array2, count, binaryReader);
                array = array2;
            }
            return array;
        }

        private static void FillArray(byte typeCode, global::System.Array array, int count, global::System.IO.BinaryReader reader)
        {
            // Each element is boxed and stored through SetValue, so its boxed type must match the
            // element type named in the header.
            for (int i = 0; i < count; i++)
            {
                object value;
                switch (typeCode)
                {
                    case 3:
                        value = reader.ReadBoolean();
                        break;
                    case 4:
                        value = reader.ReadDouble();
                        break;
                    case 5:
                        value = reader.ReadInt16();
                        break;
                    case 6:
                        value = reader.ReadInt32();
                        break;
                    case 7:
                        value = reader.ReadInt64();
                        break;
                    case 8:
                        value = reader.ReadSByte();
                        break;
                    case 9:
                        value = reader.ReadSingle();
                        break;
                    case 10:
                        value = reader.ReadUInt16();
                        break;
                    case 11:
                        value = reader.ReadUInt32();
                        break;
                    case 12:
                        value = reader.ReadUInt64();
                        break;
                    case 13:
                        value = reader.ReadDecimal();
                        break;
                    // Any type code outside 3 to 13 aborts the whole read.
                    default:
                        throw new global::System.InvalidOperationException();
                }
                array.SetValue(value, i);
            }
        }
    }

    private delegate string ResourceNameProvider();
}
