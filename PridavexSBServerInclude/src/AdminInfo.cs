using System;
using System.Web;

namespace Pridavex.SB.ServerInclude {
    /// <summary>
    /// This class represents a VSA admin.
    /// </summary>
    [Obsolete("Use Pridavex.SB.VSAInterop.Admin.AdminInfo")]
	public class AdminInfo {
		/// <summary>
		/// Defaults match the Empty instance, but the constructor always overwrites all three
		/// fields, so these initializers only matter if another constructor is added.
		/// </summary>
		private bool isMaster = false;
		private string name = "";
		private int id = -1;

		/// <summary>
		/// Constructor
		/// </summary>
		public AdminInfo(int id, string name, bool isMaster) {
			this.id = id;
			this.name = name;
			this.isMaster = isMaster;
		}

		/// <summary>
		/// This is the name of the admin
		/// </summary>
		public string Name {
			get { return name; }
		}

		/// <summary>
		/// This is true if the admin is a master admin
		/// </summary>
		public bool IsMaster {
			get { return isMaster; }
		}

		/// <summary>
		/// Unique ID of the admin
		/// </summary>
		public int ID {
			// Empty uses -1 here, so callers can test ID against -1 to detect a missing admin.
			get { return id; }
		}

		/// <summary>
		/// This is an empty admin. It can be returned when the admin does not exist. (E.g., when the ID is invalid.)
		/// </summary>
		public static AdminInfo Empty = new AdminInfo(-1,"",false);
	}
}
