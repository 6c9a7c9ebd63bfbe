/*
 * Names the kinds of upload; a tile package is the only one.
 */
namespace MELSALIO.Orbit.TaskServices
{
	public enum UploadType
	{
		TilePackage
	}
}
