// Stand-in for the vvvv host, which is a Windows program that no registry serves: it does only
// what the Kinect2Studio nodes need of it. It makes one node of each [PluginInfo] class of a
// plugin assembly, gives every [Input] and [Output] field a one-slice spread, links an input to
// another node's output of the same name and type, and evaluates the nodes once a frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using VVVV.PluginInterfaces.V2;

namespace VVVV.Hosting
{
    public class Patch
    {
        /// <summary>
        /// The nodes in evaluation order: a node with a linked input comes after the node whose
        /// output it is linked to.
        /// </summary>
        private readonly List<PatchNode> nodes = new List<PatchNode>();

        public Patch(Assembly part)
        {
            foreach (Type type in part.GetTypes().Where(t => t.GetCustomAttribute<PluginInfoAttribute>() != null))
            {
                PatchNode node = new PatchNode(type.GetCustomAttribute<PluginInfoAttribute>().Name, (IPluginEvaluate)Activator.CreateInstance(type));
                foreach (FieldInfo field in type.GetFields().Where(f => f.GetCustomAttribute<OutputAttribute>() != null))
                {
                    node.Outputs[field.GetCustomAttribute<OutputAttribute>().Name] = MakePin(node, field);
                }
                nodes.Add(node);
            }
            foreach (PatchNode node in nodes)
            {
                foreach (FieldInfo field in node.Plugin.GetType().GetFields().Where(f => f.GetCustomAttribute<InputAttribute>() != null))
                {
                    string name = field.GetCustomAttribute<InputAttribute>().Name;
                    object link = nodes.Where(other => other != node).Select(other => other.Outputs.GetValueOrDefault(name))
                                       .FirstOrDefault(output => field.FieldType.IsInstanceOfType(output));
                    if (link != null)
                    {
                        field.SetValue(node.Plugin, link);
                        node.Linked = true;
                    }
                    node.Inputs[name] = link ?? MakePin(node, field);
                }
            }
            nodes = nodes.OrderBy(node => node.Linked).ThenBy(node => node.Name).ToList();
        }

        public T Node<T>()
        {
            return (T)nodes.Single(node => node.Plugin is T).Plugin;
        }

        /// <summary>
        /// Sets slice 0 of the input "Node.Pin" to the value parsed for the pin's type; gives the
        /// reason when it cannot, else null.
        /// </summary>
        public string Set(string pin, string value)
        {
            string[] names = pin.Split('.');
            PatchNode node = nodes.FirstOrDefault(n => n.Name == names[0]);
            object spread = null;
            if (names.Length != 2 || node == null || !node.Inputs.TryGetValue(names[1], out spread))
            {
                return "Unknown input pin: " + pin;
            }
            try
            {
                spread.GetType().GetProperty("Item").SetValue(spread, Convert.ChangeType(value, spread.GetType().GetGenericArguments()[0], CultureInfo.InvariantCulture), new object[] { 0 });
                return null;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return "Not a value for " + pin + ": " + value;
            }
        }

        /// <summary>
        /// Evaluates every node once; a node that throws is named with the error, as vvvv marks
        /// it red, and the others go on.
        /// </summary>
        public List<string> Evaluate()
        {
            List<string> errors = new List<string>();
            foreach (PatchNode node in nodes)
            {
                try
                {
                    node.Plugin.Evaluate(1);
                }
                catch (Exception e)
                {
                    errors.Add(node.Name + ": " + e.GetType().Name + ": " + e.Message);
                }
            }
            return errors;
        }

        /// <summary>
        /// Every output as "Node.Pin = value".
        /// </summary>
        public IEnumerable<string> Outputs()
        {
            return nodes.SelectMany(node => node.Outputs.Select(output =>
                string.Format(CultureInfo.InvariantCulture, "{0}.{1} = {2}", node.Name, output.Key, output.Value.GetType().GetProperty("Item").GetValue(output.Value, new object[] { 0 }))));
        }

        private static Type SliceType(FieldInfo field)
        {
            return field.FieldType.GetGenericArguments()[0];
        }

        /// <summary>
        /// A one-slice spread for the field, holding the type's default value (empty text for a
        /// string, as in vvvv).
        /// </summary>
        private static object MakePin(PatchNode node, FieldInfo field)
        {
            Type type = SliceType(field);
            object spread = Activator.CreateInstance(typeof(Spread<>).MakeGenericType(type), 1);
            if (type == typeof(string))
            {
                spread.GetType().GetProperty("Item").SetValue(spread, "", new object[] { 0 });
            }
            field.SetValue(node.Plugin, spread);
            return spread;
        }
    }

    internal class PatchNode
    {
        public PatchNode(string name, IPluginEvaluate plugin)
        {
            Name = name;
            Plugin = plugin;
        }

        public string Name { get; }
        public IPluginEvaluate Plugin { get; }
        public bool Linked { get; set; }
        public Dictionary<string, object> Inputs { get; } = new Dictionary<string, object>();
        public Dictionary<string, object> Outputs { get; } = new Dictionary<string, object>();
    }
}
