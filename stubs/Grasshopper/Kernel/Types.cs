// Stand-in for the host's data types (Grasshopper.Kernel.Types), data structures (Grasshopper.Kernel.Data)
// and value conversion (GH_Convert).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// A value wrapped for the data flow between parameters.
    /// </summary>
    public interface IGH_Goo
    {
        object ScriptVariable();
        bool CastFrom(object source);
        bool CastTo<Q>(ref Q target);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        protected GH_Goo() { }

        protected GH_Goo(T value)
        {
            Value = value;
        }

        public virtual T Value { get; set; }

        public virtual object ScriptVariable() => Value;

        /// <summary>
        /// Accepts a value of the wrapped type, or one that converts to it (numbers, text, booleans).
        /// </summary>
        public virtual bool CastFrom(object source)
        {
            if (source is IGH_Goo goo) source = goo.ScriptVariable();
            if (source is T value)
            {
                Value = value;
                return true;
            }
            if (source is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T)))
            {
                try
                {
                    Value = (T)Convert.ChangeType(source, typeof(T), Inv);
                    return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        public virtual bool CastTo<Q>(ref Q target)
        {
            if (Value is Q value)
            {
                target = value;
                return true;
            }
            if (Value is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(Q)))
            {
                try
                {
                    target = (Q)Convert.ChangeType(Value, typeof(Q), Inv);
                    return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        public override string ToString() => Convert.ToString(Value, Inv);

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetString("Value", ToString());
            return true;
        }

        public virtual bool Read(GH_IReader reader) => CastFrom(reader.GetString("Value"));

        /// <summary>
        /// All numbers in a text, for reading points, vectors, planes and domains back from text.
        /// </summary>
        protected static double[] Numbers(object source) =>
            source is string text
                ? Regex.Matches(text, @"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?").Cast<Match>().Select(m => double.Parse(m.Value, Inv)).ToArray()
                : new double[0];
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override string ToString() => Value.ToString("R", Inv);
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }

        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo goo) source = goo.ScriptVariable();
            if (source == null) return false;
            Value = Convert.ToString(source, Inv);
            return true;
        }
    }

    public class GH_Point : GH_Goo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }

        public override bool CastFrom(object source)
        {
            if (base.CastFrom(source)) return true;
            var n = Numbers(source);
            if (n.Length != 3) return false;
            Value = new Point3d(n[0], n[1], n[2]);
            return true;
        }
    }

    public class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }

        public override bool CastFrom(object source)
        {
            if (base.CastFrom(source)) return true;
            var n = Numbers(source);
            if (n.Length != 3) return false;
            Value = new Vector3d(n[0], n[1], n[2]);
            return true;
        }
    }

    public class GH_Plane : GH_Goo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane value) : base(value) { }

        public override bool CastFrom(object source)
        {
            if (base.CastFrom(source)) return true;
            var n = Numbers(source);
            if (n.Length != 9) return false;
            Value = new Plane(new Point3d(n[0], n[1], n[2]), new Vector3d(n[3], n[4], n[5]), new Vector3d(n[6], n[7], n[8]));
            return true;
        }
    }

    public class GH_Interval : GH_Goo<Interval>
    {
        public GH_Interval() { }
        public GH_Interval(Interval value) : base(value) { }

        public override bool CastFrom(object source)
        {
            if (base.CastFrom(source)) return true;
            var n = Numbers(source);
            if (n.Length != 2) return false;
            Value = new Interval(n[0], n[1]);
            return true;
        }
    }

    /// <summary>
    /// Any other value, kept as it is.
    /// </summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }

        public override bool CastFrom(object source)
        {
            Value = source is IGH_Goo goo ? goo.ScriptVariable() : source;
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Data
{
    public interface IGH_Structure
    {
        int DataCount { get; }
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        void Clear();
    }

    /// <summary>
    /// Data of a parameter: one branch, {0}.
    /// </summary>
    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly List<T> _data = new List<T>();

        public int DataCount => _data.Count;

        public void Append(T data)
        {
            _data.Add(data);
        }

        public void AppendRange(IEnumerable<T> data)
        {
            _data.AddRange(data);
        }

        public void Clear()
        {
            _data.Clear();
        }

        public List<T> get_DataList(int index)
        {
            // Only branch {0} exists here, and any other index throws; Grasshopper's GH_Structure
            // holds any number of branches, each under its own path.
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
            return _data;
        }

        public IEnumerable<IGH_Goo> AllData(bool skipNulls) =>
            _data.Where(d => !skipNulls || d != null).Cast<IGH_Goo>();
    }
}

namespace Grasshopper.Kernel
{
    public static class GH_Convert
    {
        /// <summary>
        /// Wraps a plain value in the matching data type.
        /// </summary>
        public static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case decimal m: return new GH_Number((double)m);
                case int i: return new GH_Integer(i);
                case bool b: return new GH_Boolean(b);
                case string s: return new GH_String(s);
                case Point3d p: return new GH_Point(p);
                case Vector3d v: return new GH_Vector(v);
                case Plane pl: return new GH_Plane(pl);
                case Interval iv: return new GH_Interval(iv);
                default: return new GH_ObjectWrapper(data);
            }
        }

        /// <summary>
        /// Converts a value to the data type T, or null when it does not convert.
        /// </summary>
        internal static T ToGoo<T>(object data) where T : class, IGH_Goo
        {
            if (data is T same) return same;
            if (typeof(T).IsInterface || typeof(T).IsAbstract) return ToGoo(data) as T;
            var goo = (T)Activator.CreateInstance(typeof(T));
            return data != null && goo.CastFrom(data) ? goo : null;
        }
    }
}
