// Stand-in for System.Activities, the .NET Framework workflow engine (no registry serves it for .NET
// here). It holds only what EvlaTec.SendSMS uses and WorkflowInvoker, the host's entry that runs one
// CodeActivity: inputs are given by argument name, extensions are handed to the activity, and the
// values of its out arguments come back by name.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.Activities
{
    public abstract class CodeActivity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    public class CodeActivityContext
    {
        internal readonly IList<object> Extensions = new List<object>();
        internal readonly IDictionary<Argument, object> Values = new Dictionary<Argument, object>();

        public T GetExtension<T>() where T : class
        {
            return Extensions.OfType<T>().FirstOrDefault();
        }
    }

    public abstract class Argument
    {
    }

    public sealed class InArgument<T> : Argument
    {
        public T Get(CodeActivityContext context)
        {
            return context.Values.TryGetValue(this, out object value) ? (T)value : default(T);
        }
    }

    public sealed class OutArgument<T> : Argument
    {
        public void Set(CodeActivityContext context, T value)
        {
            context.Values[this] = value;
        }
    }

    public sealed class WorkflowInvoker
    {
        private readonly CodeActivity activity;

        public WorkflowInvoker(CodeActivity activity)
        {
            this.activity = activity;
        }

        public ICollection<object> Extensions { get; } = new List<object>();

        /// <summary>Runs the activity once; returns its out arguments' values by name.</summary>
        public IDictionary<string, object> Invoke(IDictionary<string, object> inputs)
        {
            CodeActivityContext context = new CodeActivityContext();
            foreach (object extension in Extensions)
                context.Extensions.Add(extension);

            IList<PropertyInfo> outputs = new List<PropertyInfo>();
            foreach (PropertyInfo property in activity.GetType().GetProperties())
            {
                if (!typeof(Argument).IsAssignableFrom(property.PropertyType))
                    continue;
                Argument argument = (Argument)property.GetValue(activity);
                if (argument == null)
                {
                    argument = (Argument)Activator.CreateInstance(property.PropertyType);
                    property.SetValue(activity, argument);
                }
                if (property.PropertyType.GetGenericTypeDefinition() == typeof(OutArgument<>))
                    outputs.Add(property);
                else if (inputs.TryGetValue(property.Name, out object value))
                    context.Values[argument] = value;
            }

            activity.Run(context);

            IDictionary<string, object> results = new Dictionary<string, object>();
            foreach (PropertyInfo property in outputs)
                results[property.Name] = context.Values.TryGetValue((Argument)property.GetValue(activity), out object value) ? value : null;
            return results;
        }
    }
}
