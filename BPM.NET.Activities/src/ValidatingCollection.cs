using System;
using System.Collections.ObjectModel;

namespace BPM.NET.Activities
{
    /// <summary>
    /// A collection that asks OnAddValidationCallback about every item added; the item is stored
    /// only when the callback returns true.
    /// </summary>
    internal class ValidatingCollection<T> : Collection<T>
    {
        public Func<T, bool> OnAddValidationCallback { get; set; }

        protected override void InsertItem(int index, T item)
        {
            if (this.OnAddValidationCallback == null || this.OnAddValidationCallback(item))
            {
                base.InsertItem(index, item);
            }
        }
    }
}
