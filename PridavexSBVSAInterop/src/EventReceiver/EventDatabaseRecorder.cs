/*
 * Stores one received event in SQL Server: a row in applicationEvents, whose generated identity is
 * read back with SCOPE_IDENTITY, then one row per event property in applicationEventAttributes
 * carrying that id. Every insert runs on one freshly opened connection inside one transaction, so
 * an event is committed with all of its attributes or, when a statement in the try block fails,
 * rolled back with the exception rethrown. EventReceiver.ProcessEvent calls RecordEvent before
 * running the event's handlers, so a failure here means no handlers run for that event.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Pridavex.Utility.ConnectionString;

namespace Pridavex.SB.VSAInterop.EventReceiver
{
	public class EventDatabaseRecorder : EventRecorder
	{
		public EventDatabaseRecorder
			(
			)
		{
		}

		public override void RecordEvent
			(
			Event receivedEvent
			)
		{
			// GetSqlConnection returns the connection already open, which BeginTransaction
			// requires; the using block closes it however the method exits.
			using( SqlConnection conn = GetSqlConnection( ) )
			{
				//
				//	Begin a transaction.
				//
				SqlTransaction trans = conn.BeginTransaction();
			
				//
				//	Create a new event in the application events table.
				//
				SqlCommand insertCommand = conn.CreateCommand();
				// The batch ends by selecting SCOPE_IDENTITY, which ExecuteScalar reads below; SQL
				// Server returns it as a numeric value, which arrives as a decimal, hence the
				// decimal cast.
				string insertEventSql =
					"INSERT INTO [dbo].[applicationEvents]" + Environment.NewLine +
					"( eventType, eventDate, eventSummary, agentGuid, sourceVersion )" + Environment.NewLine +
					"VALUES" + Environment.NewLine +
					"( @eventType, @eventDate, @eventSummary, @agentGuid, @sourceVersion );" +  Environment.NewLine +
					"SELECT SCOPE_IDENTITY( );" + Environment.NewLine;
				SqlParameter eventTypeParameter = new SqlParameter();
				eventTypeParameter.ParameterName = "@eventType";
				eventTypeParameter.SqlDbType = SqlDbType.UniqueIdentifier;
				eventTypeParameter.Value = receivedEvent.EventType;
				insertCommand.Parameters.Add( eventTypeParameter );
				SqlParameter eventDateParameter = new SqlParameter();
				eventDateParameter.ParameterName = "@eventDate";
				eventDateParameter.SqlDbType = SqlDbType.DateTime;
				eventDateParameter.Value = receivedEvent.EventDate;
				insertCommand.Parameters.Add( eventDateParameter );
				SqlParameter eventSummaryParameter = new SqlParameter();
				eventSummaryParameter.ParameterName = "@eventSummary";
				eventSummaryParameter.SqlDbType = SqlDbType.NVarChar;
				eventSummaryParameter.Value = receivedEvent.EventSummary;
				insertCommand.Parameters.Add( eventSummaryParameter );
				SqlParameter agentGuidParameter = new SqlParameter();
				agentGuidParameter.ParameterName = "@agentGuid";
				agentGuidParameter.SqlDbType = SqlDbType.Decimal;
				// AgentGUID must be a numeric string: "123456789" becomes 123456789m, while a
				// non-numeric value makes Decimal.Parse throw here, before the try block, so that
				// error leaves through the using block without reaching the explicit rollback.
				agentGuidParameter.Value = Decimal.Parse( receivedEvent.AgentGUID );
				insertCommand.Parameters.Add( agentGuidParameter );
				SqlParameter sourceVersionParameter = new SqlParameter();
				sourceVersionParameter.ParameterName = "@sourceVersion";
				sourceVersionParameter.SqlDbType = SqlDbType.NVarChar;
				sourceVersionParameter.Value = receivedEvent.SourceVersion;
				insertCommand.Parameters.Add( sourceVersionParameter );
				insertCommand.Connection = conn;
				insertCommand.Transaction = trans;
				insertCommand.CommandText = insertEventSql;

				try
				{
					// The scalar is the identity of the new event row, e.g. 42m, and is reused as
					// eventId for every attribute row of this event.
					decimal eventId = (decimal)insertCommand.ExecuteScalar();
			
					//
					//	Create rows in the application event attributes table for each of the 
					//	event properties.
					//
					foreach( NameValuePair attributePair in receivedEvent.EventPropertyList )
					{
						//
						//	insert
						//
						SqlCommand attributeCommand = conn.CreateCommand();
						string attributeEventSql =
							"INSERT INTO [dbo].[applicationEventAttributes]" + Environment.NewLine +
							"( eventId, attributeName, attributeValue )" + Environment.NewLine +
							"VALUES" + Environment.NewLine +
							"( @eventId, @attributeName, @attributeValue)" + Environment.NewLine;
						attributeCommand.Connection = conn;
						attributeCommand.Transaction = trans;
						attributeCommand.CommandText = attributeEventSql;
						SqlParameter eventIdParameter = new SqlParameter();
						eventIdParameter.ParameterName = "@eventId";
						eventIdParameter.SqlDbType = SqlDbType.Int;
						// The decimal id is sent as an Int parameter, so it has to fit in Int32;
						// 42m is sent as 42.
						eventIdParameter.Value = eventId;
						attributeCommand.Parameters.Add( eventIdParameter );
						SqlParameter attributeNameParameter = new SqlParameter();
						attributeNameParameter.ParameterName = "@attributeName";
						attributeNameParameter.SqlDbType = SqlDbType.NVarChar;
						// Concatenating with an empty string turns a null name or value into an
						// empty string, so each attribute row gets a non-null text value.
						attributeNameParameter.Value = "" + attributePair.Name;
						attributeCommand.Parameters.Add( attributeNameParameter );
						SqlParameter attributeValueParameter = new SqlParameter();
						attributeValueParameter.ParameterName = "@attributeValue";
						attributeValueParameter.SqlDbType = SqlDbType.NVarChar;
						attributeValueParameter.Value = "" + attributePair.Value;
						attributeCommand.Parameters.Add( attributeValueParameter );
						attributeCommand.ExecuteNonQuery();
					}

					//
					//	Commit the insert.
					//
					trans.Commit();
				}
				catch( Exception )
				{
					//
					//	Roll back the insert.
					//
					trans.Rollback();

					//
					//	Rethrow the exception to the caller.
					//
					throw;
				}
			}
		}

		private SqlConnection GetSqlConnection
			(
			)
		{
			SqlConnection result = new SqlConnection( ConnectionFactory.ConnectionString );
			result.Open();
			return result;
		}
	} // End EventDatabaseRecorder class.
} // End namespace.
