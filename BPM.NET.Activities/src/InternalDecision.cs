/*
 * Runtime counterpart of a Decision, running InternalActivityBase's entry, conditional-transition
 * and exit flow unchanged; ActivityBase.InternalActivity uses the ActivityBase overload.
 */
using System;

namespace BPM.NET.Activities
{
    internal class InternalDecision : InternalActivityBase
    {
        public InternalDecision(Decision decision)
            : base( decision )
        {
        }

        public InternalDecision(ActivityBase decision)
            : base( decision as Decision )
        {
            if (!(decision is Decision))
            {
                throw new ArgumentException();
            }
        }
    }
}
