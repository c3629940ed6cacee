/*
 * Lists three build kinds, NoBase, NoChange and Delta, numbered zero to two.
 */
namespace pl.elmetix.MyDeskViewerL
{
	internal enum SoftwareEcoDxBuildKind
	{
		NoBase = 0,
		NoChange = 1,
		Delta = 2
	}
}
