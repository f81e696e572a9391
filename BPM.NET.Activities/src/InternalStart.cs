/*
 * Runtime counterpart of a Start, running InternalActivityBase's entry, transition and exit flow
 * unchanged; ActivityBase.InternalActivity uses the ActivityBase overload.
 */
using System;

namespace BPM.NET.Activities
{
    internal class InternalStart : InternalActivityBase
    {
        public InternalStart(Start start)
            : base( start )
        {
        }

        public InternalStart(ActivityBase start)
            : base( start as Start )
        {
            if (!(start is Start))
            {
                throw new ArgumentException();
            }
        }
    }
}
