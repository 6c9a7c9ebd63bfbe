/*
 * Uploads one local file to an Azure block blob in the background and reports progress and
 * completion through events. UploadBlobAsync starts UploadBlobWorker on a thread-pool thread
 * through delegate BeginInvoke. The worker runs ParallelUploadFile, which splits the file into
 * numbered blocks, lets ten threads pull them from a shared queue and PutBlock each one, then
 * commits the block list. Progress and completion are posted through the AsyncOperation created at
 * start, so handlers run on the caller's synchronization context. One upload runs per instance at
 * a time: TaskIsRunning and TaskContext, guarded by _sync, track it until TaskCompletedCallback
 * clears them, and an expired access token is replaced by fetching a new one for the package GUID.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using Newtonsoft.Json;
using MELSALIO.Orbit.TaskServices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using TilePackageUploader.Views;

namespace TilePackageUploader
{
    class BlobTransfer
    {
        //Async members
        public event AsyncCompletedEventHandler TransferCompleted;
        public event EventHandler<BlobTransferProgressChangedEventArgs> TransferProgressChanged;

        /// <summary>
        /// Guards TaskIsRunning and TaskContext, which are written by the starting thread and by
        /// the completion callback on a pool thread.
        /// </summary>
        readonly object _sync = new object();

        bool TaskIsRunning = false;
        MyAsyncContext TaskContext = null;
        string m_FileName;
        CloudBlockBlob m_Blob;
        public TransferTypeEnum TransferType;
        /// <summary>
        /// timeQueue and bytesQueue hold paired samples (tick count, cumulative bytes) for
        /// CalculateSpeed, which caps them at 80 entries rather than at the capacity of 100 given
        /// here.
        /// </summary>
        private Queue<long> timeQueue = new Queue<long>(100);
        private Queue<long> bytesQueue = new Queue<long>(100);
        private DateTime updateTime = DateTime.Now;
        /// <summary>
        /// Selects the tile package whose upload token GetBlobAccessTokenResource requests.
        /// </summary>
        private Guid _packageGuid;

        public BlobTransfer(Guid packageGuid)
        {
            _packageGuid = packageGuid;
        }
        
        public void UploadBlobAsync(CloudBlockBlob blob, string LocalFile)
        {
            TransferType = TransferTypeEnum.Upload;
            // Opening and closing the file at once makes a missing or unreadable file throw here,
            // on the caller's thread, before any worker starts.
            Stream fileStream = new FileStream(LocalFile, FileMode.Open, FileAccess.Read);
            fileStream.Close();
            m_Blob = blob;
            m_FileName = LocalFile;

            if (m_Blob.Exists())
            {
                MessageBox.Show("Unknown Error: Please try again");
            }

            BlobTransferWorkerDelegate worker = UploadBlobWorker;

            AsyncCallback completedCallback = TaskCompletedCallback;

            lock (_sync)
            {
                if (TaskIsRunning)
                {
                    throw new InvalidOperationException("The control is currently busy.");
                }

                // CreateOperation captures the current synchronization context, so progress and
                // completion posted later run on the thread that called this method, such as the
                // UI thread.
                AsyncOperation async = AsyncOperationManager.CreateOperation(null);
                MyAsyncContext context = new MyAsyncContext();

                bool cancelled;

                // BeginInvoke runs the worker on a thread-pool thread; the AsyncOperation goes
                // both to the worker and in as the state that TaskCompletedCallback reads back.
                worker.BeginInvoke(context, out cancelled, async, completedCallback, async);

                // Setting the flag after BeginInvoke cannot race the callback, because the
                // callback takes _sync before clearing it and must wait for this block to end.
                TaskIsRunning = true;
                TaskContext = context;
            }

        }

        public CloudBlockBlob GetBlobReference(BlobAccessTokenResource blobAccessTokenResource)
        {
			// The token serves as shared-access-signature credentials, the client points at the
			// scheme and host of BlobUri, and the blob is named after the resource ID inside the
			// named container.
			var tokenCreds = new StorageCredentials(blobAccessTokenResource.BlobAccessToken);
			var client = new CloudBlobClient(new Uri(blobAccessTokenResource.BlobUri.GetLeftPart(UriPartial.Authority)), tokenCreds);
			return client.GetContainerReference(blobAccessTokenResource.ContainerName).GetBlockBlobReference(blobAccessTokenResource.ID.ToString());
		}

		public async System.Threading.Tasks.Task<BlobAccessTokenResource> GetBlobAccessTokenResource()
        {
            HttpResponseMessage response = await MainWindowView.CreateHttpClient().GetAsync("api/BlobAccessToken?type=TilePackage&id=" + _packageGuid.ToString());
            // A success status yields the token resource; 401 or 403 become
            // UnauthorizedAccessException and any other status a plain Exception, and the upload
            // threads treat either as fatal when refreshing.
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<BlobAccessTokenResource>(new[] { MainWindowView.GetMediaTypeFormatter() });
            }
            else if(response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException();
            }
            else
            {
                throw new Exception();
            }
        }

        public bool IsBusy//an easier way for clients to determine if we are busy.
        {
            get { return TaskIsRunning; }
        }

        /// <summary>
        /// Cancellation is cooperative: it only sets the flag, upload threads stop before taking
        /// their next block, and blocks already in flight finish. Nothing happens when no upload is
        /// running.
        /// </summary>
        public void CancelAsync()
        {
            lock (_sync)
            {
                if (TaskContext != null)
                {
                    TaskContext.Cancel();
                }
            }
        }

        delegate void BlobTransferWorkerDelegate(MyAsyncContext asyncContext, out bool cancelled, AsyncOperation async);

        /// <summary>
        /// Runs the whole upload synchronously on the pool thread; cancelled reports whether
        /// cancellation had been requested by the time ParallelUploadFile returned. An exception
        /// from ParallelUploadFile leaves this method and surfaces in EndInvoke.
        /// </summary>
        private void UploadBlobWorker(MyAsyncContext asyncContext, out bool cancelled, AsyncOperation async)
        {
            cancelled = false;

            ParallelUploadFile(asyncContext, async);

            if (asyncContext.IsCancelling)
            {
                cancelled = true;
            }
        }

        /// <summary>
        /// Per-upload cancellation flag, shared by the caller and all upload threads and read under
        /// its own lock.
        /// </summary>
        internal class MyAsyncContext
        {
            readonly object _sync = new object();

            bool _isCancelling = false;

            public bool IsCancelling
            {
                get
                {
                    lock (_sync)
                    {
                        return _isCancelling;
                    }
                }
            }

            public void Cancel()
            {
                lock (_sync)
                {
                    _isCancelling = true;
                }
            }
        }

        private void TaskCompletedCallback(IAsyncResult ar)
        {
            // The AsyncResult carries the delegate that was invoked, which is needed to call
            // EndInvoke.
            BlobTransferWorkerDelegate worker = (BlobTransferWorkerDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate;

            AsyncOperation async = (AsyncOperation)ar.AsyncState;

            bool cancelled = false;
            Exception error = null;
            // EndInvoke returns the worker's cancelled flag. It also rethrows any exception that
            // was raised on the worker's own thread; that exception is passed on as the error.
            try
            {
                worker.EndInvoke(out cancelled, ar);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // Clearing state before raising the event lets a TransferCompleted handler start a new
            // upload without getting the busy exception.
            lock (_sync)
            {
                TaskIsRunning = false;
                TaskContext = null;
            }

            AsyncCompletedEventArgs completedArgs = new AsyncCompletedEventArgs(error, cancelled, null);
            // Posts to the context captured at start, so OnTaskCompleted and its handlers run
            // there rather than on this pool thread.
            async.PostOperationCompleted(e => OnTaskCompleted((AsyncCompletedEventArgs)e), completedArgs);
        }

        protected virtual void OnTaskCompleted(AsyncCompletedEventArgs e)
        {
            if (TransferCompleted != null)
            {
                TransferCompleted(this, e);
            }
        }

		/// <summary>
		/// Returns bytes per second over the kept window: the spread of cumulative byte counts
		/// divided by the spread of timestamps. With samples of 1,000,000 and 3,000,000 bytes taken
		/// two seconds apart, it gives 1,000,000. It returns 0 until more than two samples exist
		/// and keeps at most 80 by dropping the oldest pair. Its only caller holds AsyncUpdateLock,
		/// which serializes access to the queues.
		/// </summary>
		double CalculateSpeed(long BytesSent)
		{
			double ret = 0;

			if (timeQueue.Count == 80)
			{
				timeQueue.Dequeue();
				bytesQueue.Dequeue();
			}
			timeQueue.Enqueue(DateTime.Now.Ticks);
			bytesQueue.Enqueue(BytesSent);

            if (timeQueue.Count > 2)
			{
                updateTime = DateTime.Now;
                ret = (bytesQueue.Max() - bytesQueue.Min()) / TimeSpan.FromTicks(timeQueue.Max() - timeQueue.Min()).TotalSeconds;
			}

			return ret;
		}

		public class BlobTransferProgressChangedEventArgs : ProgressChangedEventArgs
        {
            private long m_BytesSent;
            private long m_TotalBytesToSend;
            private double m_Speed;

            public long BytesSent
            {
                get { return m_BytesSent; }
            }

            public long TotalBytesToSend
            {
                get { return m_TotalBytesToSend; }
            }

            public double Speed
            {
                get
                {
                    return m_Speed;
                }
            }

            /// <summary>
            /// Seconds left are remaining bytes over speed, truncated to int, with a speed of 0
            /// treated as 1 byte/s. Example: 2,000,000 bytes left at 500,000 bytes/s gives 4
            /// seconds.
            /// </summary>
            public TimeSpan TimeRemaining
            {
                get
                {
                    return new TimeSpan(0, 0, (int)((TotalBytesToSend - m_BytesSent) / (m_Speed == 0 ? 1 : m_Speed)));
                }
            }
			public BlobTransferProgressChangedEventArgs(long BytesSent, long TotalBytesToSend, int progressPercentage, double Speed, object userState)
			: base(progressPercentage, userState)
			{
                this.m_BytesSent = BytesSent;
                this.m_TotalBytesToSend = TotalBytesToSend;
                this.m_Speed = Speed;
            }
        }

        protected virtual void OnTaskProgressChanged(BlobTransferProgressChangedEventArgs e)
        {
            if (TransferProgressChanged != null)
            {
                TransferProgressChanged(this, e);
            }
        }

        /// <summary>
        /// Starts at 102,400 bytes and grows in 102,400-byte steps until the count floor(size /
        /// blockSize) + 1 is at most 49,999. Example: a 5,120,000,000-byte file needs 50,001 blocks
        /// at 102,400, so it moves to 204,800 with 25,001 blocks. Any result above 4,194,304
        /// throws, which makes 4,096,000 the largest size returned.
        /// </summary>
        private int GetBlockSize(long fileSize)
        {
            long blockSize = 100 * 1024; //100kb

            // Block size is either 100kb OR fileSize / 50,000.
            // Which ever is bigger
            long blockCount = (int)Math.Floor((double)(fileSize / blockSize)) + 1;
            while (blockCount > 49999)
            {
                blockSize += 100 * 1024;
                blockCount = (int)Math.Floor((double)(fileSize / blockSize)) + 1;
            }
            if (blockSize > 4194304)
            {
                throw new ArgumentException("Blob too big to upload.");
            }
            return (int)blockSize;
        }

        private void ParallelUploadFile(MyAsyncContext asyncContext, AsyncOperation asyncOp)
        {
            BlobTransferProgressChangedEventArgs eArgs = null;

            object AsyncUpdateLock = new object();

            // Maximum number of concurrent file upload threads to run
            int maxWorkerThreads = 10;

            // Get the file basic info
            FileInfo file = new FileInfo(m_FileName);

            // bytesToQueue counts down to zero. A zero-length file queues no blocks and commits an
            // empty block list.
            long bytesToQueue = file.Length;
            // Every block except possibly the last is exactly this size, and the read offsets
            // below rely on that.
            int maxBlockSize = GetBlockSize(bytesToQueue);

            // Track progress  
            long bytesUploaded = 0;

            int currentBlockSize = 0;
            // Each entry is (block index, byte length), with indexes running from 0 upward in file
            // order.
            Queue<KeyValuePair<int, int>> fileQueue = new Queue<KeyValuePair<int, int>>();
            List<string> blockIdList = new List<string>();

            int keyCounter = 0;
            // Enqueue all blocks (with their start positions)
            while (bytesToQueue > 0)
            {
                currentBlockSize = (int)Math.Min(maxBlockSize, bytesToQueue);
                // The ID is the base64 of "BlockId" plus the index padded to seven digits, so all
                // IDs have the same length, as the blob service requires within one blob; the
                // threads rebuild the same string from the index.
                string blockId = Convert.ToBase64String(Encoding.ASCII.GetBytes(String.Format("BlockId{0}", (keyCounter.ToString("0000000")))));
                KeyValuePair<int, int> newEntry = new KeyValuePair<int, int>(keyCounter++, currentBlockSize);
                //block index is the key and the block size is the value
                fileQueue.Enqueue(newEntry);

                // Track block Ids so we can do PutBlockList operation
                // to finalize the blob.
                blockIdList.Add(blockId);
                bytesToQueue -= currentBlockSize;
            }

            // Request retry policy - exponential backoff
            BlobRequestOptions options = new BlobRequestOptions()
            {
                RetryPolicy = new ExponentialRetry(),
                ServerTimeout = TimeSpan.FromSeconds(90)
            };

            // Shared by all threads and changed only through Interlocked.Increment, so exactly one
            // thread sees the count reach 100.
            int exceptionCount = 0;
            // Set by a worker thread that gives up; thrown once all threads have ended.
            Exception uploadError = null;
            List<Thread> threadList = new List<Thread>();

            for (int workerThreadCtr = 0; workerThreadCtr < maxWorkerThreads; workerThreadCtr++)
            {
                // Each thread opens its own FileStream, so seek-and-read pairs on different
                // threads do not move one shared position.
                Thread thread = new Thread(() =>
                {
                    using (var fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
                    {
                        while (true)
                        {
                            KeyValuePair<int, int> nextChunk;
                            // Cancellation is checked under the queue lock before each dequeue,
                            // and a thread ends once it finds the queue empty.
                            lock (fileQueue)
                            {
                                if (asyncContext.IsCancelling == true)
                                {
                                    return;
                                }

                                if (fileQueue.Count == 0)
                                {
                                    return;
                                }

                                nextChunk = fileQueue.Dequeue();
                            }

                            // Read next chunk
                            byte[] chunk;

                            try
                            {
                                chunk = new byte[nextChunk.Value];
                                BinaryReader reader = new BinaryReader(fs);
                                // Blocks are read from index × maxBlockSize. That works only
                                // because every block except the last is exactly maxBlockSize
                                // bytes. Example: block 3 with 204,800-byte blocks starts at byte
                                // 614,400. The index is cast to Int64 so that offsets past 2 GB do
                                // not overflow int.
                                fs.Seek((Int64)nextChunk.Key * maxBlockSize, SeekOrigin.Begin);
                                reader.Read(chunk, 0, nextChunk.Value);

                                using (MemoryStream ms = new MemoryStream(chunk, 0, nextChunk.Value))
                                {
                                    string blockId = Convert.ToBase64String(Encoding.ASCII.GetBytes(String.Format("BlockId{0}", (nextChunk.Key.ToString("0000000")))));
                                    // The base64 MD5 goes with PutBlock as the block's content
                                    // hash, so the service can check the bytes it received.
                                    string hash = GetMD5Hash(chunk);
                                    m_Blob.PutBlock(blockId, ms, hash, null, options);
                                }                                
                                
                                // The lock makes the running total, the speed sample and the event
                                // arguments one step per block, so the percentage follows
                                // bytesUploaded. Example: after 3,145,728 of 10,485,760 bytes the
                                // percentage is 30.
                                lock (AsyncUpdateLock)
								{
									bytesUploaded += nextChunk.Value;

									var progress = (int)(((double)bytesUploaded / file.Length) * 100.0);
									eArgs = new BlobTransferProgressChangedEventArgs(bytesUploaded, file.Length, progress, CalculateSpeed(bytesUploaded), null);
									// Post queues the handler on the captured context and returns,
									// so the upload thread does not wait for the UI.
									asyncOp.Post(e => OnTaskProgressChanged((BlobTransferProgressChangedEventArgs)e), eArgs);
								}
							}
							catch (StorageException ex) when (ex.RequestInformation.HttpStatusCode == 403 || ex.RequestInformation.HttpStatusCode == 401)
                            {
                                //401 or 403 unauthorized and forbidden happen when the token has expired we need to retry and get a new one
                                lock (fileQueue)
                                {
                                    //requeue the chunk we were trying to upload                                        
                                    fileQueue.Enqueue(nextChunk);
                                }
                                // .Result blocks this worker thread until a new token arrives.
                                // Other threads read m_Blob again for each block, so they move
                                // to the new reference on their next PutBlock. When no new token
                                // can be had, the upload fails with that error.
                                try
                                {
                                    m_Blob = GetBlobReference(GetBlobAccessTokenResource().Result);
                                }
                                catch (Exception tokenError)
                                {
                                    uploadError = tokenError;
                                    return;
                                }
                            }
                            catch (Exception e)
                            {
								// Any other failure puts the block back so a thread can retry it
								// later, on top of the ExponentialRetry policy already applied
								// inside PutBlock.
								lock (fileQueue)
								{
									//requeue the chunk we were trying to upload
									fileQueue.Enqueue(nextChunk);
                                }

                                //if the exceptionCount reaches 100 then the upload fails with an exception
                                if (Interlocked.Increment(ref exceptionCount) == 100)
                                {
                                    uploadError = new Exception("Received 100 exceptions while uploading. Cancelling upload.   " + e.ToString());
                                    return;
                                }
                                else if(exceptionCount>=100)
                                {
                                    //if we have received over 100 exceptions, the upload has already failed so we need to exit this thread
                                    return;
                                }
                            }
                        }
					}
				});
                thread.Start();
                threadList.Add(thread);
            }

            // Wait for all threads to complete
            foreach (Thread thread in threadList)
            {
                // Waits for all ten threads, whether they ran out of blocks, saw cancellation or
                // gave up.
                thread.Join();
            }

            // Rethrowing sends the error through EndInvoke to TaskCompletedCallback, which reports
            // it in TransferCompleted, and the block list is not committed.
            if (uploadError != null)
            {
                throw uploadError;
            }

            // After cancellation the uploaded blocks stay uncommitted and the blob's content does
            // not change.
            if (asyncContext.IsCancelling == false)
            {
                // Commit the blocks.  Blob content will not be updated until this is
                // done.
                m_Blob.PutBlockList(blockIdList, null, options);
            }
        }

        /// <summary>
        /// Returns the base64 form of the 16-byte MD5 digest, the format PutBlock takes as its
        /// content hash.
        /// </summary>
        private string GetMD5Hash(byte[] data)
		{
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

			byte[] hash = md5.ComputeHash(data);
			return Convert.ToBase64String(hash, 0, 16);
		}
	}
}
