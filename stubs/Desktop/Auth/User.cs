// Stand-in for the sign-in library MELSALIO.Geospatial.Desktop.Auth.
using System;
using System.Collections.Generic;

namespace MELSALIO.Geospatial.Desktop.Auth
{
	public class User
	{
		public TenantInfo TenantInfo { get; set; }

		/// <summary>
		/// The user's token for each service, by service name.
		/// </summary>
		public Dictionary<string, string> TokenCache { get; } = new Dictionary<string, string>();
	}

	public class TenantInfo
	{
		public ServiceInfo[] Services { get; set; }
	}

	public class ServiceInfo
	{
		public string Name { get; set; }

		public Uri Url { get; set; }
	}
}
