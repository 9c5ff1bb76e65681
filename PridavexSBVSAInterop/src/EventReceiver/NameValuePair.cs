using System;

namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// One attribute of an Event, stored as a row of applicationEventAttributes.
	/// </summary>
	[Serializable]
	public class NameValuePair
	{
		public string Name;
		public string Value;
	} // End NameValuePair class.
} // End namespace.
