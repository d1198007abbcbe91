/*
 * Turns an object graph into bytes and back with reflection, keeping shared references and cycles
 * through integer object ids. Serialize walks breadth-first: WRef writes an object's id, its type
 * via WType and any fixed header inline, then queues the object so the main loop writes its body
 * later, while WVal writes primitives, enums, decimals, nullables and structs inline. Deserialize
 * mirrors that order exactly: RRef builds each object from its header and queues it, the loop
 * reads bodies in the same order, and collection contents are added last. Check runs on both
 * sides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace RiverheimCache
{
    // Deterministic reference-graph capsule. Two runs over an equal graph emit identical bytes.
    //
    // Fail-closed: pointers, by-refs, native ints, Type/MemberInfo anywhere, Unity objects, BCL types outside the
    //   primitives/string/object/decimal and the generics listed below, boxed primitives and enums, multicast delegates,
    //   delegates to BCL methods, and delegates whose target is anything other than a compiler singleton display class.
    // Determinism: object ids in BFS discovery order; type ids in first-occurrence order; dictionaries emitted in iteration order;
    //   HashSets emitted ToList'd and re-added at load.
    public static class GraphSerializer
    {
        /// <summary>
        /// Per-type field lists shared by both directions; the lock keeps concurrent calls from
        /// corrupting the dictionary.
        /// </summary>
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Returns all instance fields of t and its bases, base first and each level sorted by
        /// metadata token, so writer and reader agree on order; e.g. B : A with A{a1,a2} and B{b1}
        /// gives [a1, a2, b1].
        /// </summary>
        static FieldInfo[] Fields(Type t)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(t, out var cached)) return cached;
                var list = new List<FieldInfo>();
                // Each base level is inserted at the front, which puts inherited fields before the
                // derived type's own; object and ValueType contribute nothing.
                for (var cur = t; cur != null && cur != typeof(object) && cur != typeof(ValueType); cur = cur.BaseType)
                    list.InsertRange(0,
                        cur.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                            .OrderBy(x => x.MetadataToken));
                return fieldCache[t] = list.ToArray();
            }
        }

        /// <summary>
        /// Matched against the generic definition's FullName, so the type arguments are checked
        /// separately by Check's recursion.
        /// </summary>
        static readonly HashSet<string> okBclGeneric = new HashSet<string>
        {
            "System.Collections.Generic.List`1", "System.Collections.Generic.Dictionary`2",
            "System.Collections.Generic.HashSet`1", "System.Nullable`1",
            "System.Collections.Generic.KeyValuePair`2",
            "System.ValueTuple`1", "System.ValueTuple`2", "System.ValueTuple`3",
            "System.ValueTuple`4", "System.ValueTuple`5", "System.ValueTuple`6", "System.ValueTuple`7"
        };
        static bool IsDict(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>);
        static bool IsSet(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>);

        /// <summary>
        /// Throws for any type the format refuses and returns for the rest; arrays are judged by
        /// their element type and constructed generics also by every argument, so List&lt;Type&gt;
        /// is refused through its argument.
        /// </summary>
        static void Check(Type t)
        {
            if (t.IsPointer || t.IsByRef || t == typeof(IntPtr) || t == typeof(UIntPtr)
                || typeof(Type).IsAssignableFrom(t) || typeof(MemberInfo).IsAssignableFrom(t))
                throw new NotSupportedException("unsupported type " + t);
            if (t.IsArray) { Check(t.GetElementType()); return; }
            // Constructed types only: a generic definition, written as its own type ref, has bare parameters.
            if (t.IsConstructedGenericType) foreach (var g in t.GetGenericArguments()) Check(g);
            // Core assemblies are recognised by identity or by simple name; inside them only the
            // listed value types and generic definitions pass, so e.g. System.Text.StringBuilder
            // throws here.
            var asm = t.Assembly;
            var an = asm.GetName().Name;
            if (asm == typeof(object).Assembly || an == "System" || an == "System.Core" || an == "netstandard")
            {
                // value-only BCL types and the generics enumerated above
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(object) || t == typeof(decimal))
                    return;
                if (t.IsGenericType && okBclGeneric.Contains(t.GetGenericTypeDefinition().FullName))
                    return;
                throw new NotSupportedException("unsupported BCL type " + t);
            }
            // Types outside the core assemblies pass unless they derive from UnityEngine.Object.
            if (typeof(UnityEngine.Object).IsAssignableFrom(t))
                throw new NotSupportedException("unity object " + t);
        }

        // ---------------------------------------------------------- serialize

        public static byte[] Serialize(object root)
        {
            // Writer state: ids maps each object to its id, queue holds objects whose header is
            // written but whose body is not yet, types maps each type to its descriptor id.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // RefEq keys by identity, so two distinct but Equals-equal objects get separate ids
            // and stay separate after a round trip.
            var ids = new Dictionary<object, int>(new RefEq());
            var queue = new Queue<object>();
            var types = new Dictionary<Type, int>();

            // Writes a type id; on first occurrence it also writes a descriptor: tag 2 for arrays,
            // 1 for constructed generics, 0 for a named type with assembly simple name and full
            // name.
            void WType(Type t)
            {
                if (types.TryGetValue(t, out var tid)) { w.Write(tid); return; }
                Check(t);
                // The id is assigned before the nested WType calls, so an outer type always gets a
                // lower id than its element or arguments; RType reserves its slot in the same
                // order.
                tid = types.Count; types[t] = tid;
                w.Write(tid);
                if (t.IsArray)
                {
                    // arrays: flag(2)+tidElem+rank (0 for vectors)
                    w.Write((byte)2); WType(t.GetElementType()); var rank = t.GetArrayRank();
                    // Tells a vector (int[]) from the rank-1 multi-dimensional array type, which
                    // both report rank 1; int[] writes 0 and int[,] writes 2.
                    var vec = t == t.GetElementType().MakeArrayType();
                    w.Write(vec ? 0 : rank);
                }
                else if (t.IsGenericType && !t.IsGenericTypeDefinition)
                {
                    // Written as definition plus arguments, e.g. Dictionary<string,int> writes the
                    // Dictionary`2 definition, 2, then string and int.
                    w.Write((byte)1); WType(t.GetGenericTypeDefinition());
                    var args = t.GetGenericArguments();
                    w.Write(args.Length);
                    foreach (var a in args) WType(a);
                }
                else { w.Write((byte)0); w.Write(t.Assembly.GetName().Name); w.Write(t.FullName); }
            }

            // Writes -1 for null, the existing id for an object already seen, or a new id followed
            // by its type and header; ids are handed out in first-encounter order, the order the
            // reader rebuilds them in.
            void WRef(object o)
            {
                if (o == null) { w.Write(-1); return; }
                if (ids.TryGetValue(o, out var id)) { w.Write(id); return; }
                // The id is recorded before anything else is written, so a reference back to this
                // object from inside its own body becomes a plain id.
                id = ids.Count; ids[o] = id;
                w.Write(id);
                var k = o.GetType();
                if (k.IsPrimitive || k.IsEnum)
                {
                    // Boxed primitives and enums in reference slots fail closed.
                    throw new NotSupportedException("boxed primitive " + k);
                }
                WType(k);
                // Special-cased object encodings (no Fields): strings, MethodInfo-only delegates;
                // validate full constraints after the base encoding but before emitting children.
                if (o is string s) { w.Write(s); return; }
                if (o is Delegate dg)
                {
                    if (dg.GetInvocationList().Length != 1) throw new NotSupportedException("multicast delegate");
                    var m = dg.Method; var tgt = dg.Target;
                    byte flags;
                    // A null target means a static method; the reader then builds the delegate
                    // without a target.
                    if (tgt == null) flags = 0;
                    else
                    {
                        // Compiler-created singleton display-class edge case is the only special case: a lambda
                        // that captured nothing. Matching on field name suffices here; every other non-null
                        // target is fail-closed.
                        var singleton = tgt.GetType().GetField("<>9", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        if (singleton != null && ReferenceEquals(singleton.GetValue(null), tgt))
                        {
                            flags = 1;
                        }
                        else throw new NotSupportedException("delegate with captured target " + m);
                    }
                    if (m.DeclaringType.Assembly == typeof(object).Assembly)
                        throw new NotSupportedException("BCL delegate " + m);
                    // The declaring type and metadata token let the reader resolve the method in
                    // that type's module.
                    w.Write(flags); WType(m.DeclaringType); w.Write(m.MetadataToken);
                    return;
                }
                // Arrays carry rank and each dimension's length in the header, so the reader can
                // allocate them before reading elements.
                if (o is Array arr)
                {
                    w.Write(arr.Rank);
                    for (int r = 0; r < arr.Rank; r++) w.Write(arr.GetLength(r));
                }
                if (IsDict(k) || IsSet(k))
                {
                    // Comparer must be exactly the type's default comparer; reconstructing a custom one
                    // would silently change iteration order.
                    var cmp = k.GetProperty("Comparer").GetValue(o);
                    var def = typeof(EqualityComparer<>).MakeGenericType(k.GetGenericArguments()[0]).GetProperty("Default").GetValue(null);
                    if (cmp.GetType() != def.GetType()) throw new NotSupportedException("custom comparer on " + k);
                }
                // Queued last: the body is written only when the main loop dequeues this object,
                // after every object discovered earlier.
                queue.Enqueue(o);
            }

            // Writes a value of static type t: enums as their underlying integer, primitives and
            // decimal directly, structs field by field without ids, and everything else as a
            // reference through WRef.
            void WVal(Type t, object v)
            {
                if (t.IsEnum) t = Enum.GetUnderlyingType(t);
                if (t.IsPrimitive) { WPrim(w, t, v); return; }
                if (t == typeof(decimal)) { w.Write((decimal)v); return; }
                // A boxed nullable is null or its underlying value: a has-value flag, then the value.
                var nu = Nullable.GetUnderlyingType(t);
                // A Nullable<T> with a value boxes as plain T, so v is passed on with the
                // underlying type; e.g. int? 5 writes true then the int 5, and null writes just
                // false.
                if (nu != null) { w.Write(v != null); if (v != null) WVal(nu, v); return; }
                if (t.IsValueType)
                {
                    Check(t);   // forbids nested Type/MemberInfo inside structs too
                    var fs = Fields(t);
                    // Nested structs are flattened with no id or type tag, so the reader relies on
                    // the declared field type alone.
                    foreach (var f in fs) WVal(f.FieldType, f.GetValue(v));
                    return;
                }
                WRef(v);
            }

            // The root goes through WRef, so it gets id 0, or -1 when null, which leaves the queue
            // empty.
            WRef(root);
            while (queue.Count > 0)
            {
                var o = queue.Dequeue();
                var k = o.GetType();
                if (o is Array arr)
                {
                    var et = k.GetElementType();
                    // primitive arrays: bulk-copy fast path
                    if (et.IsPrimitive)
                    {
                        // Raw element bytes with no length prefix: the reader derives the byte
                        // count from the header lengths.
                        var bytes = new byte[Buffer.ByteLength(arr)];
                        System.Buffer.BlockCopy(arr, 0, bytes, 0, bytes.Length);
                        w.Write(bytes);
                    }
                    else
                    {
                        // Elements are visited by flat index in row-major order, Unflat turning
                        // each into per-dimension indices.
                        var idx = new int[arr.Rank];
                        int n = arr.Length;
                        for (int i = 0; i < n; i++)
                        {
                            Unflat(arr, i, idx);
                            WVal(et, arr.GetValue(idx));
                        }
                    }
                }
                else if (IsDict(k))
                {
                    var ta = k.GetGenericArguments();
                    var d = (IDictionary)o;
                    // Count, then key and value pairs in the dictionary's own enumeration order.
                    w.Write(d.Count);
                    foreach (DictionaryEntry e in d) { WVal(ta[0], e.Key); WVal(ta[1], e.Value); }
                }
                else if (IsSet(k))
                {
                    var ta = k.GetGenericArguments();
                    // The set is copied to a list first, then count and elements are written in
                    // that list's order.
                    var items = ((IEnumerable)o).Cast<object>().ToList();
                    w.Write(items.Count);
                    foreach (var v in items) WVal(ta[0], v);
                }
                else foreach (var f in Fields(k)) WVal(f.FieldType, f.GetValue(o));
            }
            w.Flush();
            // Type descriptors and headers interleaved with bodies, in the order both sides
            // traverse.
            return ms.ToArray();
        }

        /// <summary>
        /// Converts flat index k into per-dimension indices, last dimension fastest: for a 2x3
        /// array, k=4 gives idx[1]=4%3=1 and k=1, then idx[0]=1%2=1, so [1,1].
        /// </summary>
        static void Unflat(Array a, int k, int[] idx)
        {
            for (int d = a.Rank - 1; d >= 0; d--)
            {
                int len = a.GetLength(d);
                idx[d] = k % len;
                k /= len;
            }
        }

        static void WPrim(BinaryWriter w, Type t, object v)
        {
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean: w.Write((bool)v); break;
                // Written as a 2-byte code unit rather than through BinaryWriter's char overload,
                // which encodes with the writer's text encoding.
                case TypeCode.Char: w.Write((ushort)(char)v); break;   // unambiguous: .NET chars are UTF-16
                case TypeCode.SByte: w.Write((sbyte)v); break;
                case TypeCode.Byte: w.Write((byte)v); break;
                case TypeCode.Int16: w.Write((short)v); break;
                case TypeCode.UInt16: w.Write((ushort)v); break;
                case TypeCode.Int32: w.Write((int)v); break;
                case TypeCode.UInt32: w.Write((uint)v); break;
                case TypeCode.Int64: w.Write((long)v); break;
                case TypeCode.UInt64: w.Write((ulong)v); break;
                case TypeCode.Single: w.Write((float)v); break;
                case TypeCode.Double: w.Write((double)v); break;
                default: throw new NotSupportedException("primitive " + t);
            }
        }

        // ---------------------------------------------------------- deserialize

        static object RPrim(BinaryReader r, Type t)
        {
            // Reads each primitive with the width WPrim wrote it; char comes back from its 2-byte
            // code unit.
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean: return r.ReadBoolean();
                case TypeCode.Char: return (char)r.ReadUInt16();
                case TypeCode.SByte: return r.ReadSByte();
                case TypeCode.Byte: return r.ReadByte();
                case TypeCode.Int16: return r.ReadInt16();
                case TypeCode.UInt16: return r.ReadUInt16();
                case TypeCode.Int32: return r.ReadInt32();
                case TypeCode.UInt32: return r.ReadUInt32();
                case TypeCode.Int64: return r.ReadInt64();
                case TypeCode.UInt64: return r.ReadUInt64();
                case TypeCode.Single: return r.ReadSingle();
                case TypeCode.Double: return r.ReadDouble();
                default: throw new NotSupportedException("primitive " + t);
            }
        }

        public static object Deserialize(byte[] data)
        {
            // Reader tables indexed by id: objs and types grow in the same order as the writer's
            // dictionaries, and queue holds objects created from headers whose bodies are still
            // unread.
            var r = new BinaryReader(new MemoryStream(data, false));
            var objs = new List<object>();
            var queue = new Queue<object>();
            var types = new List<Type>();

            // Reads a type id: a known id returns the cached type, the next new id reads a
            // descriptor, and any other id is rejected as corrupt.
            Type RType()
            {
                var tid = r.ReadInt32();
                if (tid < types.Count) return types[tid];
                if (tid != types.Count) throw new InvalidDataException("type id order");
                // Reserves the id before reading nested descriptors, matching the writer's
                // assign-then-recurse order so element and argument ids line up.
                types.Add(null);
                Type t;
                var fl = r.ReadByte();
                if (fl == 2)
                {
                    var elem = RType(); var rank = r.ReadInt32();
                    // Rank 0 stands for a vector; MakeArrayType(1) gives the rank-1
                    // multi-dimensional type, matching the distinction the writer made.
                    t = rank == 0 ? elem.MakeArrayType() : elem.MakeArrayType(rank);
                }
                else if (fl == 1)
                {
                    var def = RType(); var n = r.ReadInt32();
                    var args = new Type[n]; for (int i = 0; i < n; i++) args[i] = RType();
                    t = def.MakeGenericType(args);
                }
                else
                {
                    var asm = r.ReadString(); var nm = r.ReadString();
                    // Looks up the assembly by simple name among those already loaded, taking the
                    // first match; GetType with throwOnError fails on an unknown type name.
                    t = (AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == asm)
                        ?? throw new InvalidDataException("assembly " + asm)).GetType(nm, true);
                }
                Check(t);   // fail closed on a corrupt stream: never bind a type the encoder would have refused
                types[tid] = t;
                return t;
            }

            // Mirror of WRef: -1 is null, a known id returns the same instance so shared
            // references and cycles come back shared, and the next id creates a new object from
            // its header.
            object RRef()
            {
                int id = r.ReadInt32();
                if (id == -1) return null;
                if (id < objs.Count) return objs[id];
                if (id != objs.Count) throw new InvalidDataException("object id order");
                var t = RType();
                object o;
                if (t == typeof(string)) { o = r.ReadString(); objs.Add(o); return o; }
                if (typeof(Delegate).IsAssignableFrom(t))
                {
                    var flags = r.ReadByte();
                    var dt = RType(); var tok = r.ReadInt32();
                    // The token resolves in the declaring type's module; for a generic declaring
                    // type the type arguments are supplied, and the method is then rebound to the
                    // constructed type through its handle.
                    MethodInfo mi = (MethodInfo)dt.Module.ResolveMethod(tok,
                        dt.IsGenericType ? dt.GetGenericArguments() : null, null);
                    if (dt.IsGenericType) mi = (MethodInfo)MethodBase.GetMethodFromHandle(mi.MethodHandle, dt.TypeHandle);
                    // As the writer: the token must name a method of dt itself, outside the core library.
                    if (mi.DeclaringType != dt || dt.Assembly == typeof(object).Assembly) throw new InvalidDataException("delegate method " + mi);
                    // flags non-zero: target is the compiler's singleton for an empty display class (captured nothing).
                    object target = flags == 0 ? null
                        : dt.GetField("<>9", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
                    // With a target this binds the delegate to the singleton instance; without one
                    // it wraps the static method.
                    o = target != null ? Delegate.CreateDelegate(t, target, mi) : Delegate.CreateDelegate(t, mi);
                    objs.Add(o); return o;
                }
                if (t.IsArray)
                {
                    int rank = r.ReadInt32();
                    int[] lens = new int[rank];
                    for (int i = 0; i < rank; i++) lens[i] = r.ReadInt32();
                    // Array.CreateInstance with the stored lengths gives zero-based bounds,
                    // matching Unflat's indices.
                    o = Array.CreateInstance(t.GetElementType(), lens);
                }
                else if (IsDict(t) || IsSet(t)) o = Activator.CreateInstance(t);   // default comparer
                else o = FormatterServices.GetUninitializedObject(t);
                // Added to objs before its body is read, so references from within the body back
                // to this object resolve to it.
                objs.Add(o); queue.Enqueue(o);
                return o;
            }

            object RVal(Type t)
            {
                if (t.IsEnum) return Enum.ToObject(t, RPrim(r, Enum.GetUnderlyingType(t)));
                if (t.IsPrimitive) return RPrim(r, t);
                if (t == typeof(decimal)) return r.ReadDecimal();
                var nu = Nullable.GetUnderlyingType(t);
                // Reads the has-value flag written by WVal; false yields null without reading a
                // value.
                if (nu != null) return r.ReadBoolean() ? RVal(nu) : null;
                if (t.IsValueType)
                {
                    // The struct is boxed, so SetValue on each field changes that box, which is
                    // what is returned.
                    var o = FormatterServices.GetUninitializedObject(t);
                    foreach (var f in Fields(t)) f.SetValue(o, RVal(f.FieldType));
                    return o;
                }
                return RRef();
            }

            // Defer collection fills until the whole graph exists so keys and set elements are fully populated
            // when they are hashed.
            var fills = new List<Action>();
            // The root is read first as id 0, as in Serialize.
            var root = RRef();
            while (queue.Count > 0)
            {
                // Bodies are read in dequeue order, which equals the writer's because both sides
                // queue objects at first encounter in the same traversal.
                var o = queue.Dequeue();
                var k = o.GetType();
                if (o is Array arr)
                {
                    var et = k.GetElementType();
                    if (et.IsPrimitive)
                    {
                        // The byte count follows from the allocated array's lengths and element
                        // size, matching the writer's BlockCopy.
                        int n = Buffer.ByteLength(arr);
                        var bytes = r.ReadBytes(n);
                        // ReadBytes returns fewer bytes at end of stream, so a short read is
                        // treated as truncated data.
                        if (bytes.Length != n) throw new EndOfStreamException();
                        System.Buffer.BlockCopy(bytes, 0, arr, 0, n);
                    }
                    else
                    {
                        var idx = new int[arr.Rank];
                        int n = arr.Length;
                        for (int i = 0; i < n; i++) { Unflat(arr, i, idx); arr.SetValue(RVal(et), idx); }
                    }
                }
                else if (IsDict(k))
                {
                    var ta = k.GetGenericArguments();
                    int n = r.ReadInt32();
                    var d = (IDictionary)o;
                    var kv = new List<(object, object)>(n);
                    for (int i = 0; i < n; i++) { var kk = RVal(ta[0]); var vv = RVal(ta[1]); kv.Add((kk, vv)); }
                    // Dictionary.Add throws on a duplicate key, so a stream with repeated keys
                    // fails when the fills run.
                    fills.Add(() => { foreach (var (kk, vv) in kv) d.Add(kk, vv); });   // source dict had no dup keys
                }
                else if (IsSet(k))
                {
                    var ta = k.GetGenericArguments();
                    int n = r.ReadInt32();
                    var items = new List<object>(n);
                    for (int i = 0; i < n; i++) items.Add(RVal(ta[0]));
                    // HashSet<T>.Add is called through reflection because T is known only at run
                    // time; a duplicate element is simply not added.
                    var add = k.GetMethod("Add");
                    fills.Add(() => { foreach (var v in items) add.Invoke(o, new[] { v }); });
                }
                else foreach (var f in Fields(k)) f.SetValue(o, RVal(f.FieldType));
            }
            // Fills run in queue order only after all bodies are read, so every object exists and
            // has its fields set before keys and elements are hashed.
            foreach (var f in fills) f();
            // Every byte must be consumed; leftover bytes mean the stream does not match the graph
            // just read.
            if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("trailing data");
            return root;
        }

        /// <summary>
        /// Identity comparer for the writer's id table: the objects' own Equals and GetHashCode
        /// overrides are bypassed.
        /// </summary>
        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
    }
}
