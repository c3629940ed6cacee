/*
 * Lists three verification outcomes with fixed integer values from zero to two.
 */
namespace pl.elmetix.MyDeskViewerL
{
	internal enum MachineSecretVerificationStatus
	{
		Verified = 0,
		Rejected = 1,
		Unavailable = 2
	}
}
