/*
 * Defines an exception type plus helpers that walk an exception's InnerException chain outermost
 * first, joining messages with newlines.
 */
using System;

namespace Pridavex.SB.ServerInclude {

	public class KException : Exception {
		public KException()
		{
		}
		public KException(string message) : base(message)
		{
		}
		public KException(string message, Exception inner) : base(message, inner)
		{
		}

		/// <summary>
		/// Keeps only KException messages; yields an empty string for null input or when none
		/// match.
		/// </summary>
		public static string GetKusmMessages(Exception exception) {
			string msg= string.Empty;
			for(Exception E = exception ; E!=null; E = E.InnerException) {
				if(E is KException) {
					msg +=(E.Message);
					msg +="\n";
				}
			}
			return msg;
		}
		/// <summary>
		/// Includes every message in the chain, whatever its type.
		/// </summary>
		public static string GetNestedMessages(Exception exception) {
			string msg= string.Empty;
			for(Exception E = exception ; E!=null; E = E.InnerException) {
				msg +=(E.Message);
				msg +="\n";
			}
			return msg;
		}
	}
}
