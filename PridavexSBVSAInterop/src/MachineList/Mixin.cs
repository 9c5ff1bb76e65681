using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json.Linq;

namespace Pridavex.SB.VSAInterop.MachineList
{
	/// <summary>
	/// Post-processes one machine's JSON object after it is read from its row; returning false
	/// leaves the machine out of the list. requestCache is shared by all rows of one request.
	/// </summary>
	public interface Mixin
	{
		bool ModifyData (JObject data, DataRow row, Dictionary<string, object> requestCache);
	}
}
