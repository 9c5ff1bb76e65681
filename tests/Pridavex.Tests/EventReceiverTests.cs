/*
 * Posts events through EventReceiverWebService. The service stores each event in applicationEvents
 * and its attributes in applicationEventAttributes. It then runs every handler registered in
 * applicationEventHandlers for that event type. Handlers finish after ReceiveEvent returns, so the
 * tests poll up to 100 times at 100 ms. Rows are found by event summary, which NewEvent makes
 * unique with a fresh Guid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using Pridavex.SB.VSAInterop.EventReceiver;
using Xunit;

namespace Pridavex.Tests
{
    public class EventReceiverTests
    {
        /// <summary>
        /// The handler is registered by type name, so the test cannot reach the created instance.
        /// It records into a static list instead, and locks the list because the handler may run on
        /// another thread.
        /// </summary>
        public class RecordingHandler : IEventHandler
        {
            public static readonly List<Event> Handled = new List<Event>();

            public void HandleEvent(Event receivedEvent)
            {
                lock (Handled)
                {
                    Handled.Add(receivedEvent);
                }
            }
        }

        private static void Register(Guid eventType)
        {
            // Storing the assembly-qualified name lets the receiver load the handler type by name.
            Db.Execute("INSERT INTO applicationEventHandlers (eventType, handlerType) VALUES (@eventType, @handlerType)",
                "@eventType", eventType, "@handlerType", typeof(RecordingHandler).AssemblyQualifiedName);
        }

        private static Event NewEvent(string agentGuid, params NameValuePair[] attributes)
        {
            Event receivedEvent = new Event();
            // A fresh event type per event means a registered handler matches only the event of
            // that test.
            receivedEvent.EventType = Guid.NewGuid();
            receivedEvent.EventDate = new DateTime(2024, 5, 6, 7, 8, 9);
            receivedEvent.EventSummary = "summary " + Guid.NewGuid();
            receivedEvent.AgentGUID = agentGuid;
            receivedEvent.SourceVersion = "9.1";
            receivedEvent.EventPropertyList = attributes;
            return receivedEvent;
        }

        private static NameValuePair Pair(string name, string value)
        {
            NameValuePair pair = new NameValuePair();
            pair.Name = name;
            pair.Value = value;
            return pair;
        }

        private static DataTable StoredAttributes(Event receivedEvent)
        {
            return Db.Table("SELECT a.attributeName, a.attributeValue FROM applicationEventAttributes a JOIN applicationEvents e ON e.eventId = a.eventId WHERE e.eventSummary = @summary ORDER BY a.attributeName",
                "@summary", receivedEvent.EventSummary);
        }

        [Fact]
        public void StoresAPostedEventThenRunsItsRegisteredHandler()
        {
            Event posted = NewEvent("123456789012", Pair("disk", "C:"), Pair("free", "12"));
            Register(posted.EventType);

            Assert.Equal("Success", new EventReceiverWebService().ReceiveEvent(posted));

            for (int i = 0; i < 100 && !RecordingHandler.Handled.Contains(posted); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains(posted, RecordingHandler.Handled);
            DataTable stored = Db.Table("SELECT eventType, agentGuid, sourceVersion FROM applicationEvents WHERE eventSummary = @summary", "@summary", posted.EventSummary);
            Assert.Equal(1, stored.Rows.Count);
            Assert.Equal(posted.EventType, stored.Rows[0]["eventType"]);
            // The agent GUID arrives as a string and is stored as a number.
            Assert.Equal(123456789012m, Convert.ToDecimal(stored.Rows[0]["agentGuid"]));
            DataTable attributes = StoredAttributes(posted);
            Assert.Equal(2, attributes.Rows.Count);
            // The attribute rows are ordered by name, so "disk" comes before "free".
            Assert.Equal("C:", attributes.Rows[0]["attributeValue"]);
            Assert.Equal("12", attributes.Rows[1]["attributeValue"]);
        }

        [Fact]
        public void RecorderStoresNothingOfAnEventThatFailsPartWay()
        {
            EventDatabaseRecorder recorder = new EventDatabaseRecorder();
            Event notANumber = NewEvent("agent-7", Pair("disk", "C:"));
            // The null entry in the attribute list makes recording fail after the event itself has
            // been read.
            Event badAttribute = NewEvent("7", Pair("disk", "C:"), null);

            // "agent-7" is not a number, which gives a FormatException. The null attribute pair
            // gives a NullReferenceException.
            Assert.Throws<FormatException>(() => recorder.RecordEvent(notANumber));
            Assert.Throws<NullReferenceException>(() => recorder.RecordEvent(badAttribute));

            foreach (Event failed in new[] { notANumber, badAttribute })
            {
                // Neither failed event may leave an event row or any attribute rows, so recording
                // is all or nothing.
                Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM applicationEvents WHERE eventSummary = @summary", "@summary", failed.EventSummary)));
                Assert.Equal(0, StoredAttributes(failed).Rows.Count);
            }
            // No attribute row may point at an event that does not exist.
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM applicationEventAttributes WHERE eventId NOT IN (SELECT eventId FROM applicationEvents)")));
        }

        [Fact]
        public void ExampleHandlerWritesAnEventOfItsTypeToTheAgentsLog()
        {
            Event posted = NewEvent("123456789012", Pair("disk", "C:"), Pair("free", "12"));
            // The handler type is loaded from a separate assembly named Example.
            Db.Execute("INSERT INTO applicationEventHandlers (eventType, handlerType) VALUES (@eventType, 'Example.AgentLogEventHandler, Example')", "@eventType", posted.EventType);

            Assert.Equal("Success", new EventReceiverWebService().ReceiveEvent(posted));

            string sql = "SELECT eventTime FROM errorLog WHERE agentGuid = 123456789012 AND description = @entry";
            // The expected log entry is the summary, followed by each name=value pair, each pair
            // preceded by a space.
            string entry = posted.EventSummary + " disk=C: free=12";
            for (int i = 0; i < 100 && Db.Scalar(sql, "@entry", entry) == null; i++)
            {
                Thread.Sleep(100);
            }
            // The log row's time must be the event's date, not the time the handler ran.
            Assert.Equal(posted.EventDate, Db.Scalar(sql, "@entry", entry));
        }
    }
}
