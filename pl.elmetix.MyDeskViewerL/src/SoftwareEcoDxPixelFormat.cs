/*
 * Lists two pixel formats, Bgra32 and Rgb24, with explicit values zero and one.
 */
namespace pl.elmetix.MyDeskViewerL
{
	internal enum SoftwareEcoDxPixelFormat
	{
		Bgra32 = 0,
		Rgb24 = 1
	}
}
