using System;

namespace MELSALIO.Orbit.TaskServices
{
	/// <summary>
	/// Registers an uploaded tile package: where its blob stands and the name it is shown by.
	/// </summary>
	public class OrbitTilePackageResource : TilePackageResource
	{
		public Uri LocationUri { get; set; }

		public string DisplayName { get; set; }

		public DateTime ActivatedOn { get; set; }
	}
}
