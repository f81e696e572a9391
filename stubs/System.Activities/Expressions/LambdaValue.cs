// Stand-in of the .NET Framework 4 workflow runtime (System.Activities.Expressions).
namespace System.Activities.Expressions
{
    /// <summary>
    /// A value written as a lambda over the activity context, evaluated each time it is read.
    /// </summary>
    public sealed class LambdaValue<TResult> : CodeActivity<TResult>
    {
        private readonly Func<ActivityContext, TResult> lambda;

        public LambdaValue(Func<ActivityContext, TResult> lambda)
        {
            this.lambda = lambda;
        }

        protected override TResult Execute(CodeActivityContext context)
        {
            return this.lambda(context);
        }
    }
}
