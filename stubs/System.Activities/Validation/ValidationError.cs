// Stand-in of the .NET Framework 4 workflow runtime (System.Activities.Validation).
namespace System.Activities.Validation
{
    /// <summary>
    /// Lacks the .NET class's Source, Id and PropertyName.
    /// </summary>
    public class ValidationError
    {
        public ValidationError(string message)
            : this(message, false)
        {
        }

        public ValidationError(string message, bool isWarning)
        {
            this.Message = message;
            this.IsWarning = isWarning;
        }

        public string Message { get; private set; }

        public bool IsWarning { get; private set; }
    }
}
