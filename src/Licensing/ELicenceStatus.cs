/*
 * Licence states, with NotActivated, the first member, as the zero default.
 */
namespace MiteFen.Licensing
{
	public enum ELicenceStatus
	{
		NotActivated,
		Invalid,
		Expired,
		Activated
	}
}
