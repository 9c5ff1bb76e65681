using System;
using System.Data.SqlClient;
using System.Collections.Specialized;
using Pridavex.Utility.ConnectionString;

namespace Pridavex.SB.VSAInterop.Alert {
    /// <summary>
    /// This class is the base for all alert types. It implements property and function overrides that make logging alerts easier.
    /// </summary>
    public abstract class AlertBase {
		/// <summary>
		/// This is the ID of the alert type that gets saved in the database.
		/// </summary>
		abstract protected int AlertId { get; }

		/// <summary>
		/// This is the parameter collection that gets saved in the database (if ShouldAlert is not true, then nothing gets written to the database).
		/// <p>If there are no parameters to save in the database, just return an empty collection.</p>
		/// </summary>
		abstract protected StringDictionary AlertParameters { get; }

		/// <summary>
		/// This is the property the determines if the alert is to be saved or not.
		/// </summary>
		abstract protected bool ShouldAlert { get; }

		/// <summary>
		/// This function does the actual saving to the database.
		/// <p>Overriding the AlertId, AlertParameters, and ShouldAlert properties is all that is needed in the sub-classes.</p>
		/// </summary>
		public void Save() {
			// When ShouldAlert is false, nothing is written and AlertParameters is never read, so
			// subclasses may build it lazily.
			if(!ShouldAlert) { return; }

			// KUSMDB
			using(SqlConnection cn = (SqlConnection)ConnectionFactory.OpenDbConnection()) {
				// The header row and all tuple rows share one transaction, so an alert is never
				// left with a partial set of parameters; any exception disposes the transaction
				// uncommitted and rolls it back.
				using(SqlTransaction tx=cn.BeginTransaction()) {
					// KUSMDB
					string q1="INSERT INTO alertAction " +
						"(alertType,alertTime) " +
						" VALUES (@AlertId, CURRENT_TIMESTAMP); " +
						" SELECT CAST(SCOPE_IDENTITY() AS int)";
					SqlCommand cmd = new SqlCommand(q1, cn, tx);
					cmd.Parameters.Add(new SqlParameter("AlertId", this.AlertId));
					// SCOPE_IDENTITY is cast to int in SQL so this unboxing cast succeeds; without
					// the CAST it returns a decimal and the cast throws.
					int id = (int)cmd.ExecuteScalar();
				
					// An empty collection still writes the alertAction row with no tuples.
					foreach(System.Collections.DictionaryEntry entry in this.AlertParameters) {
						// KUSMDB
						string q2="INSERT INTO alertTuple " +
									"(id, tupleName, tupleValue) " +
									" VALUES (@id, @tupleName, @tupleValue); ";
						cmd=new SqlCommand(q2,cn,tx);
						cmd.Parameters.Add(new SqlParameter("id", id));
						cmd.Parameters.Add(new SqlParameter("tupleName", entry.Key));
						string tupleValue = null;
						// A null value is passed as a null parameter rather than the string
						// "null".
						if(entry.Value != null) {
							tupleValue = Convert.ToString( entry.Value);
							// Values are cut to at most 3000 characters; e.g. a 4500-character
							// value stores its first 3000.
							tupleValue = tupleValue.Substring(0, Math.Min(tupleValue.Length, 3000));
                        }
						cmd.Parameters.Add(new SqlParameter("tupleValue", tupleValue));
						cmd.ExecuteNonQuery();
					}

					tx.Commit();
				}
			}
		}
	}
}
