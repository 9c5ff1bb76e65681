using Pridavex.SB.VSAInterop.EventReceiver;
using Pridavex.SB.VSAInterop.Log;

namespace Example
{
    /// <summary>
    /// The host's handler of the example's event type (registered in data.sql, applicationEventHandlers): writes the
    /// event's summary and attributes to its agent's log (errorLog) at the event's date.
    /// </summary>
    public class AgentLogEventHandler : IEventHandler
    {
        public void HandleEvent(Event receivedEvent)
        {
            string entry = receivedEvent.EventSummary;
            foreach (NameValuePair attribute in receivedEvent.EventPropertyList)
                entry += " " + attribute.Name + "=" + attribute.Value;
            new AgentLog().AddEntry(receivedEvent.AgentGUID, entry, receivedEvent.EventDate);
        }
    }
}
