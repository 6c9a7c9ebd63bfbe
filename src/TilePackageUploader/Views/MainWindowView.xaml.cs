/*
 * Drives the main window of a tile package uploader. The user logs in, picks a .tpk file and a
 * display name, and the file goes to blob storage through a BlobTransfer and is then registered
 * with the task service over HTTP. Login and logout events from the auth manager switch between
 * the login and uploader forms and keep the current user and bearer token in static fields, which
 * CreateHttpClient reads when it builds requests. The upload button becomes a cancel button while
 * a transfer runs. A blob reference is rebuilt from a freshly fetched access token for the upload,
 * for registration and for cleanup.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Caliburn.Micro;
using Microsoft.Win32;
using Newtonsoft.Json;
using TilePackageUploader.ViewModels;
using MELSALIO.Geospatial.Desktop.Auth;
using MELSALIO.Orbit.TaskServices;

namespace TilePackageUploader.Views
{
	/// <summary>
	///     Interaction logic for MainWindowView.xaml
	/// </summary>
	public partial class MainWindowView : Window
	{
		/// <summary>
		/// Accept header sent on every task service request; the constructor adds a version
		/// parameter to it.
		/// </summary>
		public static readonly MediaTypeWithQualityHeaderValue OrbitMediaTypeHeader =
				new MediaTypeWithQualityHeaderValue("application/vnd.zallanex-electric.orbit+json");

		/// <summary>
		/// A new one is created for each upload attempt; it stays null until the first attempt, and
		/// its IsBusy state decides whether the upload button cancels.
		/// </summary>
		private BlobTransfer uploader = null;

		/// <summary>
		/// Unique guid of the Tile pakage, a directory within the source container.
		/// </summary>
		private Guid _packageGuid = Guid.Empty;

		/// <summary>
		/// Resolved from the IoC container in OnInitialized, so it is null until the window has
		/// been initialized.
		/// </summary>
		private IAuthManager _authManager = null;

		public MainWindowView()
		{
			InitializeComponent();
			// The header object is static, so this parameter applies to every client that
			// CreateHttpClient builds.
			OrbitMediaTypeHeader.Parameters.Add(new NameValueHeaderValue("version", "1"));
		}

		/// <summary>
		/// Set by the LoggedIn and TokenRefreshed handlers; CreateHttpClient reads its tenant
		/// services to find the base address.
		/// </summary>
		private static User _user;
		/// <summary>
		/// Bearer token taken from the TaskServices entry of the user's token cache; it is set to
		/// an empty string on logout.
		/// </summary>
		private static String JWT { get; set; }

		private void ChooseFileButton_Click(object sender, RoutedEventArgs e)
		{
			var openFileDialog = new OpenFileDialog
			{
				DefaultExt = ".tpk",
				Filter = "TilePackage (.tpk)|*.tpk"
			};

			var result = openFileDialog.ShowDialog();

			// ShowDialog returns a nullable bool, so only a confirmed choice fills in the path;
			// cancelling keeps the previous path.
			if (result == true)
			{
				UploadFileName.Text = openFileDialog.FileName;
			}

		}

		private async void UploadButton_Click(object sender, RoutedEventArgs e)
		{
			// While a transfer runs this button cancels it, and its label is reset here at once.
			if (uploader != null && uploader.IsBusy)
			{
				uploader.CancelAsync();
				UploadButton.Content = "Upload";
			}
			else if(UploadFileName.Text.Trim() == "")
			{
				MessageBox.Show("Please choose a tpk to upload");
			}
			else if(DisplayName.Text.Trim() == "")
			{
				MessageBox.Show("Please provide a display name");
			}
			else if (System.IO.File.Exists(UploadFileName.Text))
			{
				// Each attempt gets a fresh guid and a fresh BlobTransfer, so state from an
				// earlier upload is not reused.
				_packageGuid = Guid.NewGuid();
				uploader = new BlobTransfer(_packageGuid);

				var blobAccessTokenResource = await GetBlobAccessTokenResource();

				// A null result means the token request already failed, and an authorization
				// failure has already been shown to the user.
				if (blobAccessTokenResource != null)
				{
					UploadButton.Content = "Cancel";

					var blob = uploader.GetBlobReference(blobAccessTokenResource);

					// The handlers go on the BlobTransfer that was just created, so each is
					// attached once per attempt.
					uploader.TransferProgressChanged += this.uploader_TransferProgressChanged;
					uploader.TransferCompleted += this.uploader_TransferCompleted;

					// It throws here, before any work starts, when the file cannot be opened or
					// the storage cannot be reached.
					try
					{
						uploader.UploadBlobAsync(blob, UploadFileName.Text);
					}
					catch (Exception)
					{
						this.PercentCompleted.Text = "Error, Try Again";
						UploadButton.Content = "Upload";
					}
				}
			}
			else
			{
				MessageBox.Show("File not found");
			}
		}

		/// <summary>
		/// A completed transfer is only kept if the package registers; otherwise the blob is
		/// deleted so storage does not hold unregistered packages. A failed transfer is not
		/// registered.
		/// </summary>
		private async void uploader_TransferCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// Every branch restores the button label; only a transfer that was neither cancelled
			// nor failed goes on to registration.
			if (e.Cancelled)
			{
				this.PercentCompleted.Text = "Cancelled";
				this.UploadButton.Content = "Upload";
			}
			else if (e.Error != null)
			{
				this.PercentCompleted.Text = "Error, Try Again";
				this.UploadButton.Content = "Upload";
			}
			else
			{
				//register the uploaded tile package
				var success = await PostTilePackageMetadataToOrbit();

				if (success)
				{
					this.PercentCompleted.Text = "Done";
					this.UploadButton.Content = "Upload";
				}
				else
				{
					this.PercentCompleted.Text = "Error, Try Again";
					this.UploadButton.Content = "Upload";

					// A new token is needed to get a blob reference for the delete; if none is
					// obtained, the blob stays in storage.
					var blobAccessTokenResource = await GetBlobAccessTokenResource();

					if (blobAccessTokenResource != null)
					{
						//Blob failed to upload remove the folder from azure
						var blobReference = this.uploader.GetBlobReference(blobAccessTokenResource);

						blobReference.DeleteIfExists();
					}
				}
			}
		}

		/// <summary>
		/// Returns false when no token can be obtained, the task service cannot be reached or it
		/// answers with a non-success status.
		/// </summary>
		private async Task<bool> PostTilePackageMetadataToOrbit()
		{
			var blobAccessTokenResource = await GetBlobAccessTokenResource();

			if (blobAccessTokenResource == null)
			{
				return false;
			}

			var cloudBlockBlob = uploader.GetBlobReference(blobAccessTokenResource);

			// LocationUri is the URI of a blob reference from the same uploader that performed the
			// transfer.
			var tileResource = new OrbitTilePackageResource
			{
				LocationUri = cloudBlockBlob.Uri,
				DisplayName = DisplayName.Text,
				ActivatedOn = DateTime.UtcNow
			};

			try
			{
				using (var client = CreateHttpClient())
				using (var response = await client.PostAsync<TilePackageResource>("api/OrbitTilePackages", tileResource, GetMediaTypeFormatter()))
				{
					return response.IsSuccessStatusCode;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		private async Task<BlobAccessTokenResource> GetBlobAccessTokenResource()
		{
			BlobAccessTokenResource blobAccessTokenResource;
			try
			{
				// Every exception becomes null; only an authorization failure is reported to the
				// user, and the rest fail silently.
				blobAccessTokenResource = await uploader.GetBlobAccessTokenResource();
			}
			catch (UnauthorizedAccessException)
			{
				MessageBox.Show("You are unathorized to upload tile packages");
				blobAccessTokenResource = null;
			}
			catch (Exception)
			{
				blobAccessTokenResource = null;
			}

			return blobAccessTokenResource;
		}


		private void uploader_TransferProgressChanged(object sender,
				BlobTransfer.BlobTransferProgressChangedEventArgs e)
		{
			// Shows at most one decimal place, for example 42.57 becomes 42.6%.
			this.PercentCompleted.Text = e.ProgressPercentage.ToString("0.#") + "%";
			this.progressBar1.Value = e.ProgressPercentage;
			this.TimeRemaining.Text = e.TimeRemaining.ToString();
			// Divides by 1024 before formatting, for example 51200 becomes 50.00KB/s.
			this.Speed.Text = (e.Speed / 1024.0).ToString("0.00") + "KB/s";
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			if (uploader != null)
			{
				// Closing cancels any transfer, and Window_Closed then shuts down the whole
				// application.
				uploader.CancelAsync();
			}
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			Application.Current.Shutdown();
		}

		public static HttpClient CreateHttpClient()
		{
			return new HttpClient
			{
				BaseAddress =
						_user.TenantInfo.Services.First(s => s.Name == "TaskServices").Url,
				DefaultRequestHeaders =
						{
							Authorization = new AuthenticationHeaderValue("Bearer", JWT),
							Accept = {OrbitMediaTypeHeader}
						}
			};
		}

		public static JsonMediaTypeFormatter GetMediaTypeFormatter()
		{
			var mediaTypeFormatter = new JsonMediaTypeFormatter();
			// Plain JSON stays supported; this adds the custom media type on top of it.
			mediaTypeFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/vnd.zallanex-electric.orbit+json"));

			return mediaTypeFormatter;
		}

		protected override void OnInitialized(EventArgs e)
		{
			// Events from this manager are the only places where _user and JWT are assigned.
			_authManager = IoC.Get<IAuthManager>();
			_authManager.LoggedIn += _authManager_LoggedIn;
			_authManager.LoggedOut += _authManager_LoggedOut;
			_authManager.TokenRefreshed += _authManager_TokenRefreshed;

			base.OnInitialized(e);
		}

		private void _authManager_TokenRefreshed(User loggedInUser)
		{
			// Touches only static fields and no controls, so it runs without the dispatcher.
			_user = loggedInUser;

			JWT = loggedInUser.TokenCache["TaskServices"];
		}

		private void _authManager_LoggedOut()
		{
			// Control changes go through the dispatcher so the handler still works when it is
			// raised off the UI thread.
			this.Dispatcher.Invoke(() =>
			{
				UploaderForm.Visibility = Visibility.Collapsed;
				LoginForm.Visibility = Visibility.Visible;
				// Only the token is cleared; _user keeps the last logged-in user.
				JWT ="";

			});
		}

		private void _authManager_LoggedIn(User loggedInUser)
		{
			_user = loggedInUser;

			this.Dispatcher.Invoke(() =>
			{
				UploaderForm.Visibility = Visibility.Visible;
				LoginForm.Visibility = Visibility.Collapsed;

				JWT = loggedInUser.TokenCache["TaskServices"];
			});
		}

		private async void LogoutButton_Click(object sender, RoutedEventArgs e)
		{
			await _authManager.LogoutAsync();
		}
	}
}
