using System;

namespace MELSALIO.Orbit.TaskServices
{
	/// <summary>
	/// Grants access to one container of blob storage for the upload of one package.
	/// </summary>
	public class BlobAccessTokenResource
	{
		/// <summary>
		/// The package the token was asked for; the blob is named by it.
		/// </summary>
		public Guid ID { get; set; }

		/// <summary>
		/// Shared access signature for the container.
		/// </summary>
		public string BlobAccessToken { get; set; }

		public Uri BlobUri { get; set; }

		public string ContainerName { get; set; }
	}
}
