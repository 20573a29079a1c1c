/*
 * Declares the configuration calls the plug-ins make: the administrator, serial number and user
 * list, digest settings read by their AdminDigest or UserDigest column index, and database
 * settings looked up by id.
 */
using System.Collections;

namespace SelraNix.ML.MECS
{
	/// <summary>
	/// The configuration service as the plug-ins use it.
	/// </summary>
	public interface IConfiguration
	{
		int GetModExch();
		string GetAdministrator();
		byte GetAdminDigestProperty(AdminDigest adminDigest);
		byte GetUserDigestProperty(UserDigest userDigest);
		ArrayList GetUsersList();
		string GetSerialNumber();
		int GetDLEDBackend(int id);
		string GetDLEDBPath(int id);
		string GetDLEDBServer(int id);
		string GetDLEDBDatabase(int id);
		string GetDLEDBUser(int id);
		string GetDLEDBPass(int id);
	}
}
