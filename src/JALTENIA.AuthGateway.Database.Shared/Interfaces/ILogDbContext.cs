using JALTENIA.AuthGateway.Database.Shared.Entities.Logs;
using Microsoft.EntityFrameworkCore;

namespace JALTENIA.AuthGateway.Database.Shared.Interfaces
{
	/// <summary>
	/// Login history for the separate log database; its Logins set holds LoginLog rather than
	/// UacLogin.
	/// </summary>
	public interface ILogDbContext
	{
		/// <summary>
		/// History of logins to the accounts.
		/// </summary>
		public DbSet<LoginLog> Logins { get; set; }
	}
}
