/*
 * Data-contract state shared with swimlanes as an execution property. It holds the bookmark that
 * resumes the process and, keyed by swimlane InternalId, each active swimlane's reusable bookmark.
 */
using System.Activities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BPM.NET.Activities
{
	[DataContract]
	class ProcessState
	{
		Bookmark processBookmark;

		[DataMember]
		public Bookmark ProcessBookmark
		{
			get
			{
				return processBookmark;
			}
			set
			{
				processBookmark = value;
			}
		}

		Dictionary<string, Bookmark> swimlanesBookmark;

		[DataMember]
		public Dictionary<string, Bookmark> SwimlanesBookmark
		{
			get
			{
				return swimlanesBookmark;
			}
			set
			{
				swimlanesBookmark = value;
			}
		}

	}
}
