/*
 * Project roles with numeric values; Hoster and Admin share 65535, so they compare equal.
 */
namespace CysaLiaLib.Sync
{
	internal enum ProjectRole
	{
		Hoster = 65535,
		Admin = 65535,
		Normal = 47111
	}
}
