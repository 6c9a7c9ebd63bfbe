/*
 * Enumerates four HTTP request methods: get, post, put and delete.
 */
namespace MELSALIO.Orbit.TaskServices
{
	public enum HttpVerb
	{
		Get,
		Post,
		Put,
		Delete
	}
}
