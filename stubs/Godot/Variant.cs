// Stand-in for the Godot engine's C# API: Variant, names, callables and Godot's collections, for real.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Godot;

public enum Error
{
    /// <summary>
    /// Only some of Godot's error codes are defined here, each with Godot's own number.
    /// </summary>
    Ok = 0, Failed = 1, FileNotFound = 7, FileCantOpen = 12, FileCantWrite = 13, FileCorrupt = 16,
    FileUnrecognized = 15, InvalidData = 30, InvalidParameter = 31, ParseError = 43,
}

public partial struct Variant : IEquatable<Variant>
{
    public enum Type
    {
        Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vector2 = 5, Vector2I = 6, Rect2 = 7, Rect2I = 8,
        Color = 20, StringName = 21, Object = 24, Callable = 25, Dictionary = 27, Array = 28,
        PackedInt32Array = 30, PackedStringArray = 34, PackedVector2Array = 35,
    }

    readonly object? _obj;
    Variant(object? obj, Type type) { _obj = obj; VariantType = type; }

    public Type VariantType { get; }
    public readonly object? Obj => _obj;

    /// <summary>The Variant holding a plain .NET value, as the engine would convert it.</summary>
    internal static Variant From(object? value) => value switch
    {
        null => default,
        Variant v => v,
        bool b => b,
        int i => i,
        long l => l,
        float f => f,
        double d => new Variant(d, Type.Float),
        string s => s,
        StringName n => new Variant(n, Type.StringName),
        string[] a => a,
        int[] a => a,
        Vector2 v => v,
        Vector2[] a => a,
        Vector2I v => new Variant(v, Type.Vector2I),
        Rect2 r => r,
        Rect2I r => new Variant(r, Type.Rect2I),
        Color c => c,
        Collections.Dictionary d => d,
        Collections.Array a => new Variant(a, Type.Array),
        Callable c => new Variant(c, Type.Callable),
        GodotObject o => o,
        Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture),
        _ => throw new ArgumentException($"Can't hold a {value.GetType()} in a Variant"),
    };

    /// <summary>The value as the .NET type a callable's parameter asks for.</summary>
    internal readonly object? To(System.Type type)
    {
        if (type == typeof(Variant)) return this;
        if (_obj == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(_obj)) return _obj;
        if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(_obj, CultureInfo.InvariantCulture));
        return Convert.ChangeType(_obj, type, CultureInfo.InvariantCulture);
    }

    public readonly int AsInt32() => _obj switch { null => 0, bool b => b ? 1 : 0, string s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : 0, _ => Convert.ToInt32(_obj, CultureInfo.InvariantCulture) };
    long AsInt64() => _obj switch { null => 0, bool b => b ? 1 : 0, string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long i) ? i : 0, _ => Convert.ToInt64(_obj, CultureInfo.InvariantCulture) };
    public readonly string AsString() => _obj switch
    {
        null => "<null>",
        string s => s,
        bool b => b ? "true" : "false",
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => _obj.ToString() ?? "",
    };
    public readonly string[] AsStringArray() => _obj switch
    {
        string[] a => a,
        Collections.Array a => a.Select(v => v.AsString()).ToArray(),
        _ => System.Array.Empty<string>(),
    };
    public readonly Collections.Array AsGodotArray() => _obj switch
    {
        Collections.Array a => a,
        IEnumerable e and not string => new Collections.Array(e.Cast<object?>().Select(From)),
        _ => new Collections.Array(),
    };
    public readonly Collections.Dictionary AsGodotDictionary() => _obj as Collections.Dictionary ?? new Collections.Dictionary();
    public readonly GodotObject AsGodotObject() => _obj as GodotObject;

    public static explicit operator string(Variant from) => from.AsString();
    public static explicit operator string[](Variant from) => from.AsStringArray();
    public static explicit operator int(Variant from) => from.AsInt32();
    public static explicit operator long(Variant from) => from.AsInt64();
    public static explicit operator Collections.Array(Variant from) => from.AsGodotArray();
    public static explicit operator Collections.Dictionary(Variant from) => from.AsGodotDictionary();

    public static implicit operator Variant(bool from) => new(from, Type.Bool);
    public static implicit operator Variant(int from) => new((long)from, Type.Int);
    public static implicit operator Variant(long from) => new(from, Type.Int);
    public static implicit operator Variant(float from) => new((double)from, Type.Float);
    public static implicit operator Variant(string from) => from == null ? default : new(from, Type.String);
    public static implicit operator Variant(string[] from) => from == null ? default : new(from, Type.PackedStringArray);
    public static implicit operator Variant(int[] from) => from == null ? default : new(from, Type.PackedInt32Array);
    public static implicit operator Variant(Vector2 from) => new(from, Type.Vector2);
    public static implicit operator Variant(Vector2[] from) => from == null ? default : new(from, Type.PackedVector2Array);
    public static implicit operator Variant(Color from) => new(from, Type.Color);
    public static implicit operator Variant(Rect2 from) => new(from, Type.Rect2);
    public static implicit operator Variant(Collections.Dictionary from) => from == null ? default : new(from, Type.Dictionary);
    public static implicit operator Variant(GodotObject from) => from == null ? default : new(from, Type.Object);

    public readonly bool Equals(Variant other) => VariantType == other.VariantType && Equals(_obj, other._obj);
    public override readonly bool Equals(object? obj) => obj is Variant v && Equals(v);
    public override readonly int GetHashCode() => _obj?.GetHashCode() ?? 0;
    public override readonly string ToString() => AsString();
}

public sealed class StringName : IEquatable<StringName>
{
    readonly string _name;
    public StringName(string name) => _name = name ?? "";
    public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
    public static implicit operator string(StringName from) => from?._name;
    public bool Equals(StringName? other) => other is not null && other._name == _name;
    public override bool Equals(object? obj) => obj is StringName n && Equals(n);
    public override int GetHashCode() => _name.GetHashCode();
    public static bool operator ==(StringName? left, StringName? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(StringName? left, StringName? right) => !(left == right);
    public override string ToString() => _name;
}

public sealed class NodePath
{
    readonly string _path;
    public NodePath(string path) => _path = path ?? "";
    public static implicit operator NodePath(string from) => new(from);
    public override string ToString() => _path;
}

public readonly struct Rid : IEquatable<Rid>
{
    static long _next;
    readonly long _id;
    Rid(long id) => _id = id;
    /// <summary>
    /// Each Rid here is a number from one process-wide counter that starts at 1, not a handle that
    /// a Godot server hands out.
    /// </summary>
    internal static Rid Fresh() => new(System.Threading.Interlocked.Increment(ref _next));
    public bool Equals(Rid other) => _id == other._id;
    public override bool Equals(object? obj) => obj is Rid r && Equals(r);
    public override int GetHashCode() => _id.GetHashCode();
}

/// <summary>A delegate the engine can call later, on the main thread with <see cref="CallDeferred"/>.</summary>
public readonly struct Callable
{
    readonly Delegate? _delegate;
    Callable(Delegate d) => _delegate = d;

    public static Callable From(Action action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);
    public static Callable From<T0, T1>(Action<T0, T1> action) => new(action);
    public static Callable From<T0, TResult>(Func<T0, TResult> func) => new(func);
    public static Callable From<T0, T1, TResult>(Func<T0, T1, TResult> func) => new(func);

    /// <summary>Calls the delegate now, each argument converted to the type its parameter asks for.</summary>
    public Variant Call(params Variant[] args)
    {
        if (_delegate == null) return default;
        var parameters = _delegate.Method.GetParameters();
        var values = new object?[parameters.Length];
        // A missing argument is passed as null, which DynamicInvoke turns into the default for a
        // value-type parameter, and extra arguments are dropped; Godot's callables made from
        // delegates throw when the argument count does not match.
        for (int i = 0; i < parameters.Length; i++)
            values[i] = i < args.Length ? args[i].To(parameters[i].ParameterType) : null;
        return Variant.From(_delegate.DynamicInvoke(values));
    }

    /// <summary>Calls it at the end of the current frame, from any thread.</summary>
    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        SceneTree.Deferred.Enqueue(() => self.Call(args));
    }

    internal bool IsValid => _delegate != null;
}

