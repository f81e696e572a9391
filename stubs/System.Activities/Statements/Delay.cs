// Stand-in of the .NET Framework 4 workflow runtime (System.Activities.Statements).
namespace System.Activities.Statements
{
    /// <summary>
    /// Waits on a bookmark that a timer resumes, through the host's lock, once Duration has passed.
    /// </summary>
    public sealed class Delay : NativeActivity
    {
        public InArgument<TimeSpan> Duration { get; set; }

        protected override bool CanInduceIdle
        {
            get { return true; }
        }

        protected override void Execute(NativeActivityContext context)
        {
            Bookmark bookmark = context.CreateBookmark((c, b, value) => { }, BookmarkOptions.None);
            WorkflowExecutor executor = context.instance.executor;
            System.Threading.Tasks.Task.Delay(this.Duration.Get(context)).ContinueWith(t => executor.ResumeFromTimer(bookmark));
        }
    }
}
