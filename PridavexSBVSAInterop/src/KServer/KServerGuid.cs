/*
 * Holds a constant GUID string; P2PConnectionInformation compares agent GUIDs against it.
 */
namespace Pridavex.SB.VSAInterop.KServer
{
	public class KServerGuid
	{
		public const string Value = "123456789";

		private KServerGuid()
		{
		}
	}
}
