// Stand-in for System.Activities (Windows Workflow Foundation 4, which Mono lacks). Not the workflow
// engine: an activity runs at once on the calling thread, its inputs set on its InArgument properties.
using System.Collections.Generic;

namespace System.Activities
{
    public abstract class Activity
    {
        internal virtual void Run(CodeActivityContext context, IDictionary<string, object> outputs) =>
            throw new NotSupportedException(GetType() + " is not a code activity");
    }

    public abstract class CodeActivity : Activity
    {
        protected abstract void Execute(CodeActivityContext context);
        internal override void Run(CodeActivityContext context, IDictionary<string, object> outputs) => Execute(context);
    }

    public abstract class CodeActivity<TResult> : Activity
    {
        protected abstract TResult Execute(CodeActivityContext context);
        internal override void Run(CodeActivityContext context, IDictionary<string, object> outputs) => outputs["Result"] = Execute(context);
    }

    public sealed class CodeActivityContext { }

    public sealed class InArgument<T>
    {
        readonly T value;
        public InArgument(T value) { this.value = value; }
        public static implicit operator InArgument<T>(T value) => new InArgument<T>(value);
        /// <summary>
        /// Returns the value given at construction and ignores context, unlike Workflow Foundation,
        /// where Get reads the argument's value for the running activity instance from the context.
        /// </summary>
        public T Get(CodeActivityContext context) => value;
    }

    public static class WorkflowInvoker
    {
        public static IDictionary<string, object> Invoke(Activity workflow) => Invoke(workflow, new Dictionary<string, object>());

        /// <summary>Sets each input on the argument property of that name; the outputs hold a CodeActivity&lt;TResult&gt;'s "Result".</summary>
        public static IDictionary<string, object> Invoke(Activity workflow, IDictionary<string, object> inputs)
        {
            foreach (var input in inputs)
            {
                var property = workflow.GetType().GetProperty(input.Key)
                    ?? throw new ArgumentException("No argument named " + input.Key, nameof(inputs));
                property.SetValue(workflow, Activator.CreateInstance(property.PropertyType, input.Value));
            }
            var outputs = new Dictionary<string, object>();
            workflow.Run(new CodeActivityContext(), outputs);
            return outputs;
        }
    }
}

namespace System.Activities.XamlIntegration
{
    public static class ActivityXamlServices
    {
        public static Activity Load(string fileName) => (Activity)System.Xaml.XamlServices.Load(fileName);
    }
}
