// Stand-in for GroupPrivilegeEvaluator of the sign-in library: groups are not checked.
using System.Collections.Generic;
using MELSALIO.Geospatial.Desktop.Auth;

namespace MELSALIO.Orbit.Desktop.Common.ViewModels
{
	public class GroupPrivilegeEvaluator : IMinimumRequirementsEvaluator
	{
		public GroupPrivilegeEvaluator(List<string> groups)
		{
		}
	}
}
