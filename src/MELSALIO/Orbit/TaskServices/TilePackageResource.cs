namespace MELSALIO.Orbit.TaskServices
{
	/// <summary>
	/// A tile package known to the task service.
	/// </summary>
	public class TilePackageResource
	{
	}
}
