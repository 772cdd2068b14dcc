// Stand-in for the plugin interface of the vvvv host (VVVV.PluginInterfaces), which no registry
// serves: only the types and members that the Kinect2Studio nodes use, written from those nodes.
using System;

namespace VVVV.PluginInterfaces.V1
{
    /// <summary>
    /// Tells the host which kind of text a string input pin holds.
    /// </summary>
    public enum StringType
    {
        String,
        Filename,
        Directory
    }
}

namespace VVVV.PluginInterfaces.V2
{
    using VVVV.PluginInterfaces.V1;

    /// <summary>
    /// Marks a class as a node that the host lists under Category by Name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginInfoAttribute : Attribute
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string Help { get; set; }
        public string Tags { get; set; }
        public string Author { get; set; }
    }

    /// <summary>
    /// A node that the host evaluates once a frame.
    /// </summary>
    public interface IPluginEvaluate
    {
        void Evaluate(int SpreadMax);
    }

    /// <summary>
    /// Marks a field that the host fills with an input pin named Name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class InputAttribute : Attribute
    {
        public InputAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool IsSingle { get; set; }
        public StringType StringType { get; set; }
    }

    /// <summary>
    /// Marks a field that the host fills with an output pin named Name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class OutputAttribute : Attribute
    {
        public OutputAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool IsSingle { get; set; }
    }

    /// <summary>
    /// The slices on a pin.
    /// </summary>
    public interface ISpread<T>
    {
        int SliceCount { get; }
        T this[int index] { get; set; }
    }

    /// <summary>
    /// A pin's slices, made by the host (and by tests) with a slice count; each slice starts at
    /// the type's default value.
    /// </summary>
    public class Spread<T> : ISpread<T>
    {
        private readonly T[] slices;

        public Spread(int sliceCount)
        {
            slices = new T[sliceCount];
        }

        public int SliceCount
        {
            get { return slices.Length; }
        }

        public T this[int index]
        {
            get { return slices[index]; }
            set { slices[index] = value; }
        }
    }
}

namespace VVVV.Utils.VMath
{
    /// <summary>
    /// Empty: the nodes name this namespace but use none of its types.
    /// </summary>
    public static class VectorMath
    {
    }
}

namespace VVVV.Core.Logging
{
    /// <summary>
    /// Empty: the nodes name this namespace but use none of its types.
    /// </summary>
    public interface ILogger
    {
    }
}
