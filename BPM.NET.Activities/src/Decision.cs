using System.Linq;

namespace BPM.NET.Activities
{
	/// <summary>
	/// An instrument to inform the workflow host environment of a deviation from the main process control flow.
	/// </summary>
	public class Decision : ActivityBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Decision"/> class.
		/// </summary>
		public Decision()
		{
			// A Decision adds no behavior beyond its localized display name.
			DisplayName = GetSR("Decision");
		}
	}
}
