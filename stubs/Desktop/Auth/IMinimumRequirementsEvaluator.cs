// Stand-in for the sign-in library MELSALIO.Geospatial.Desktop.Auth: nothing is evaluated.
namespace MELSALIO.Geospatial.Desktop.Auth
{
	public interface IMinimumRequirementsEvaluator
	{
	}
}
