/*
 * Checks, without any network, the blob reference BlobTransfer builds from a token resource and
 * the time remaining that its progress arguments report.
 */
using System;
using MELSALIO.Orbit.TaskServices;
using Xunit;

namespace TilePackageUploader.Tests
{
	public class BlobTransferTests
	{
		[Fact]
		public void GetBlobReference_NamesTheBlobByIdInTheContainerAtTheStorageEndpoint()
		{
			var id = Guid.NewGuid();
			var tokenResource = new BlobAccessTokenResource
			{
				ID = id,
				BlobAccessToken = "sv=2018-03-28&sr=c&sp=rcwd&sig=abc",
				BlobUri = new Uri("http://devstoreaccount1.blob.localhost:10000/ignored/path"),
				ContainerName = "tilepackages"
			};

			// Only the endpoint of BlobUri is kept, and the container name and the package ID form
			// the blob's path.
			var blob = new BlobTransfer(id).GetBlobReference(tokenResource);

			Assert.Equal(new Uri("http://devstoreaccount1.blob.localhost:10000/tilepackages/" + id), blob.Uri);
			Assert.Equal(tokenResource.BlobAccessToken, blob.ServiceClient.Credentials.SASToken);
		}

		[Fact]
		public void TimeRemaining_IsBytesLeftOverSpeed_WithZeroSpeedCountedAsOneBytePerSecond()
		{
			var atSpeed = new BlobTransfer.BlobTransferProgressChangedEventArgs(500000, 1500000, 33, 50000, null);
			var stalled = new BlobTransfer.BlobTransferProgressChangedEventArgs(100, 190, 52, 0, null);

			// (1500000 - 500000) / 50000 is 20 seconds; speed 0 counts as 1 byte per second, so
			// 190 - 100 gives 90 seconds.
			Assert.Equal(TimeSpan.FromSeconds(20), atSpeed.TimeRemaining);
			Assert.Equal(TimeSpan.FromSeconds(90), stalled.TimeRemaining);
		}
	}
}
