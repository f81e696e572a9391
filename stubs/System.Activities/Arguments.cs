// Stand-in of the .NET Framework 4 workflow runtime (System.Activities): arguments, variables,
// delegates and bookmarks.
using System.Activities.Expressions;

namespace System.Activities
{
    public enum ArgumentDirection
    {
        In,
        Out,
        InOut
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    public abstract class Argument
    {
        public Type ArgumentType { get; internal set; }

        public static Argument Create(Type type, ArgumentDirection direction)
        {
            // InOut falls through to OutArgument<> here, while the real method creates an
            // InOutArgument<> for it.
            Type argumentType = direction == ArgumentDirection.In ? typeof(InArgument<>) : typeof(OutArgument<>);
            return (Argument)Activator.CreateInstance(argumentType.MakeGenericType(type));
        }
    }

    public abstract class InArgument : Argument
    {
        /// <summary>
        /// Evaluated in place each time the argument is read.
        /// </summary>
        public ActivityWithResult Expression { get; set; }

        public object Get(ActivityContext context)
        {
            // Each read runs the expression again, so two reads can differ if its inputs changed
            // in between. The real runtime evaluates an InArgument once, before Execute, and every
            // Get returns that value.
            return this.Expression == null ? null : this.Expression.EvaluateInPlace(context.instance);
        }
    }

    public sealed class InArgument<T> : InArgument
    {
        public InArgument()
        {
            this.ArgumentType = typeof(T);
        }

        public InArgument(T constValue)
            : this(context => constValue)
        {
        }

        public InArgument(Variable<T> variable)
            : this(context => variable.Get(context))
        {
        }

        public InArgument(DelegateArgument delegateArgument)
            : this(context => (T)context.instance.GetLocal(delegateArgument))
        {
        }

        public InArgument(Func<ActivityContext, T> expression)
            : this(new LambdaValue<T>(expression))
        {
        }

        public InArgument(Activity<T> expression)
            : this()
        {
            this.Expression = expression;
        }

        public new T Get(ActivityContext context)
        {
            object value = base.Get(context);
            return value == null ? default(T) : (T)value;
        }

        public static implicit operator InArgument<T>(T constValue)
        {
            return new InArgument<T>(constValue);
        }

        public static implicit operator InArgument<T>(Variable<T> variable)
        {
            return new InArgument<T>(variable);
        }

        public static implicit operator InArgument<T>(DelegateArgument delegateArgument)
        {
            return new InArgument<T>(delegateArgument);
        }

        public static implicit operator InArgument<T>(Activity<T> expression)
        {
            return new InArgument<T>(expression);
        }
    }

    public abstract class OutArgument : Argument
    {
    }

    /// <summary>
    /// Writes to a variable, or, as an Activity's Result, to the instance itself.
    /// </summary>
    public sealed class OutArgument<T> : OutArgument
    {
        private readonly Variable<T> variable;
        internal bool isResult;

        public OutArgument()
        {
            this.ArgumentType = typeof(T);
        }

        public OutArgument(Variable<T> variable)
            : this()
        {
            this.variable = variable;
        }

        public void Set(ActivityContext context, T value)
        {
            if (this.isResult)
            {
                context.instance.result = value;
            }
            else if (this.variable != null)
            {
                this.variable.Set(context, value);
            }
        }

        public static implicit operator OutArgument<T>(Variable<T> variable)
        {
            return new OutArgument<T>(variable);
        }
    }

    public sealed class RuntimeArgument
    {
        public RuntimeArgument(string name, Type argumentType, ArgumentDirection direction)
        {
            this.Name = name;
            this.Type = argumentType;
            this.Direction = direction;
        }

        public string Name { get; private set; }

        public Type Type { get; private set; }

        public ArgumentDirection Direction { get; private set; }
    }

    public abstract class Variable
    {
        public string Name { get; set; }

        internal abstract object DefaultValue { get; }
    }

    /// <summary>
    /// Each instance of the declaring activity holds its own value, starting at the default.
    /// </summary>
    public sealed class Variable<T> : Variable
    {
        private readonly T defaultValue;

        public Variable()
        {
        }

        public Variable(string name)
        {
            this.Name = name;
        }

        public Variable(string name, T defaultValue)
            : this(name)
        {
            this.defaultValue = defaultValue;
        }

        internal override object DefaultValue
        {
            get { return this.defaultValue; }
        }

        public T Get(ActivityContext context)
        {
            return (T)context.instance.GetLocal(this);
        }

        public void Set(ActivityContext context, T value)
        {
            context.instance.SetLocal(this, value);
        }
    }

    public abstract class DelegateArgument
    {
    }

    /// <summary>
    /// Unlike the real class, this has no Name or Get here; it is read only through an
    /// InArgument&lt;T&gt; made from it.
    /// </summary>
    public sealed class DelegateInArgument<T> : DelegateArgument
    {
    }

    public abstract class ActivityDelegate
    {
        public Activity Handler { get; set; }
    }

    public sealed class ActivityAction<T> : ActivityDelegate
    {
        public DelegateInArgument<T> Argument { get; set; }
    }

    /// <summary>
    /// The real enum also has NonBlocking. Without it, every bookmark here keeps its owner from
    /// completing.
    /// </summary>
    [Flags]
    public enum BookmarkOptions
    {
        None = 0,
        MultipleResume = 1
    }

    public delegate void BookmarkCallback(NativeActivityContext context, Bookmark bookmark, object value);

    public delegate void CompletionCallback(NativeActivityContext context, ActivityInstance completedInstance);

    public delegate void CompletionCallback<TResult>(NativeActivityContext context, ActivityInstance completedInstance, TResult result);

    /// <summary>
    /// Belongs to the instance that made it.
    /// </summary>
    public sealed class Bookmark
    {
        internal ActivityInstance owner;
        internal BookmarkCallback callback;
        internal BookmarkOptions options;

        public Bookmark(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }
}
