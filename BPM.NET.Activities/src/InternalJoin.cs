/*
 * Runtime counterpart of a Join, running InternalActivityBase's entry, transition and exit flow
 * unchanged; ActivityBase.InternalActivity uses the ActivityBase overload.
 */
using System;

namespace BPM.NET.Activities
{
    internal class InternalJoin : InternalActivityBase
    {
        public InternalJoin(Join join)
            : base( join )
        {
        }

        public InternalJoin(ActivityBase join)
            : base( join as Join )
        {
            if (!(join is Join))
            {
                throw new ArgumentException();
            }
        }
    }
}
