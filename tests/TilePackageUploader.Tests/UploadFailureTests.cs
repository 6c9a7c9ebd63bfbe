/*
 * Drives BlobTransfer's upload worker against a local HTTP listener that refuses every request
 * with the theory's status, and expects the transfer to end with an error after trying blocks but
 * never committing a block list. Members are reached by name through reflection, so renaming
 * m_FileName, m_Blob, UploadBlobWorker, TaskCompletedCallback or BlobTransferWorkerDelegate breaks
 * this test.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using MELSALIO.Orbit.TaskServices;
using Xunit;

namespace TilePackageUploader.Tests
{
	public class UploadFailureTests
	{
		// UploadBlobAsync names MessageBox, which Mono cannot load, so the test sets the blob and
		// file that it would set and starts the worker with the completion callback as it does.
		[Theory]
		[InlineData(400)]
		[InlineData(403)]
		public async Task Upload_WhenStorageRefusesEveryBlock_CompletesWithAnErrorAndCommitsNothing(int status)
		{
			// Port 0 makes the system pick a free port, which is released again so that
			// HttpListener can bind it.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			var requests = new ConcurrentQueue<string>();
			var storage = new HttpListener();
			storage.Prefixes.Add("http://127.0.0.1:" + port + "/");
			storage.Start();
			Task.Run(() =>
			{
				while (storage.IsListening)
				{
					// The request body is read to its end before the refusal, and the query string
					// records which storage operation, such as comp=block, was asked for.
					var context = storage.GetContext();
					requests.Enqueue(context.Request.Url.Query);
					context.Request.InputStream.CopyTo(Stream.Null);
					context.Response.StatusCode = status;
					context.Response.Close();
				}
			});

			string file = Path.GetTempFileName();
			File.WriteAllBytes(file, new byte[300 * 1024]);
			try
			{
				var id = Guid.NewGuid();
				var transfer = new BlobTransfer(id);
				SetField(transfer, "m_FileName", file);
				SetField(transfer, "m_Blob", transfer.GetBlobReference(new BlobAccessTokenResource
				{
					ID = id,
					BlobAccessToken = "sv=2018-03-28&sr=c&sp=rcwd&sig=abc",
					BlobUri = new Uri("http://127.0.0.1:" + port),
					ContainerName = "tilepackages"
				}));
				var completed = new TaskCompletionSource<AsyncCompletedEventArgs>();
				transfer.TransferCompleted += (sender, e) => completed.SetResult(e);
				var worker = Delegate.CreateDelegate(typeof(BlobTransfer).GetNestedType("BlobTransferWorkerDelegate", BindingFlags.NonPublic), transfer, "UploadBlobWorker");
				var callback = (AsyncCallback)Delegate.CreateDelegate(typeof(AsyncCallback), transfer, "TaskCompletedCallback");
				var operation = AsyncOperationManager.CreateOperation(null);
				// BeginInvoke takes the worker's three arguments, then the completion callback,
				// and then the async operation as its state.
				worker.GetType().GetMethod("BeginInvoke").Invoke(worker, new object[] { new BlobTransfer.MyAsyncContext(), false, operation, callback, operation });

				// If 30 seconds pass first, the delay wins WhenAny and the assert fails instead of
				// the test hanging.
				Assert.Same(completed.Task, await Task.WhenAny(completed.Task, Task.Delay(30000)));
				Assert.NotNull(completed.Task.Result.Error);
				Assert.Contains(requests, query => query.Contains("comp=block"));
				Assert.DoesNotContain(requests, query => query.Contains("comp=blocklist"));
			}
			finally
			{
				storage.Close();
				File.Delete(file);
			}
		}

		static void SetField(BlobTransfer transfer, string name, object value)
		{
			typeof(BlobTransfer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(transfer, value);
		}
	}
}
