/*
 * Base for one piece of a machine-list query. Every member defaults to an empty string, empty
 * array or null, and BuildQueryPartsFromFragments skips empty parts, so subclasses override only
 * what they add.
 */
using System.Data.SqlClient;

namespace Pridavex.SB.VSAInterop.MachineList
{
	public abstract class SqlFragment
	{
		public virtual string SelectClause
		{
			get
			{
				return "";
			}
		}
		public virtual string BaseTableName 
		{
			get
			{
				return "";
			}
		}
		
		public virtual string BaseTableAlias { get; set; }

		public virtual string JoinClause(string baseTableAlias)
		{
			return "";
		}
		
		public virtual string WhereClause
		{
			get
			{
				return "";
			}
		}
		
		public virtual string[] OrderBy
		{
			get
			{
				return new string[] { };
			}
		}
		
		public virtual SqlParameter[] Parameters
		{
			get
			{
				return new SqlParameter[] { };
			}
		}

		/// <summary>
		/// Null means no per-agent row limit.
		/// </summary>
		public virtual int? LimitRowsPerAgent
		{
			get
			{
				return null;
			}
		}

		public virtual string LimitRowsPerAgentPartitionOrder
		{
			get
			{
				return null;
			}
		}
	}
}
