namespace Pridavex.SB.VSAInterop.EventReceiver
{
	/// <summary>
	/// Runs for each recorded event of the types it is registered for; the hosting server supplies
	/// the implementations (see EventHandlerDatabaseReader).
	/// </summary>
	public interface IEventHandler
	{
		void HandleEvent( Event receivedEvent );
	} // End IEventHandler interface.
} // End namespace.
