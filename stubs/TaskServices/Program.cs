// Stand-in for the task service, the maker's server: hands out container access tokens for uploads
// and registers uploaded tile packages, against the blob storage of its settings (Azurite).
using System.Net.Http.Headers;
using MELSALIO.Orbit.TaskServices;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

var app = WebApplication.CreateBuilder(args).Build();

var storage = app.Configuration.GetSection("Storage");
var container = CloudStorageAccount.Parse(storage["ConnectionString"]).CreateCloudBlobClient().GetContainerReference(storage["ContainerName"]);
var tokenLifetime = TimeSpan.Parse(storage["TokenLifetime"]);
var registrations = new List<OrbitTilePackageResource>();

app.MapGet("api/BlobAccessToken", async (HttpRequest request, string type, string id) =>
{
	if (!HasBearerToken(request))
	{
		return Results.Unauthorized();
	}

	if (!Enum.IsDefined(typeof(UploadType), type) || !Guid.TryParse(id, out var packageGuid))
	{
		return Results.BadRequest();
	}

	await container.CreateIfNotExistsAsync();
	var token = container.GetSharedAccessSignature(new SharedAccessBlobPolicy
	{
		Permissions = SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Create | SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.Delete,
		SharedAccessExpiryTime = DateTimeOffset.UtcNow + tokenLifetime
	});

	return Results.Ok(new BlobAccessTokenResource { ID = packageGuid, BlobAccessToken = token, BlobUri = container.Uri, ContainerName = container.Name });
});

app.MapPost("api/OrbitTilePackages", async (HttpRequest request, OrbitTilePackageResource package) =>
{
	if (!HasBearerToken(request))
	{
		return Results.Unauthorized();
	}

	// Only a committed blob of this service's container can be registered.
	var blob = package.LocationUri == null ? null : container.GetBlockBlobReference(package.LocationUri.Segments.Last());
	if (string.IsNullOrWhiteSpace(package.DisplayName) || blob == null || blob.Uri != package.LocationUri || !await blob.ExistsAsync())
	{
		return Results.BadRequest();
	}

	lock (registrations)
	{
		registrations.Add(package);
	}
	Console.WriteLine($"Registered tile package \"{package.DisplayName}\" at {package.LocationUri}, activated on {package.ActivatedOn:u}");

	return Results.Created(package.LocationUri, package);
});

app.Run();

static bool HasBearerToken(HttpRequest request)
{
	return AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header)
		&& header.Scheme == "Bearer" && !string.IsNullOrEmpty(header.Parameter);
}
