namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// Persists one received event; EventReceiver calls it before any handler runs.
	/// </summary>
	public abstract class EventRecorder
	{
		public abstract void RecordEvent( Event receivedEvent );
	} // End EventRecorder class.
} // End namespace.
