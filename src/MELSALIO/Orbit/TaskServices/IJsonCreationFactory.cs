using Newtonsoft.Json.Linq;

namespace MELSALIO.Orbit.TaskServices
{
	/// <summary>
	/// Lets deserialization pick a concrete type from the JSON content for T.
	/// </summary>
	public interface IJsonCreationFactory<out T>
	{
		/// <summary>
		/// Creates an instance of T (usually a derived type).
		/// </summary>
		/// <param name="objectType">The type to create</param>
		/// <param name="token">A JToken holding the object to be deserialized</param>
		/// <returns>The created instance</returns>
		T Create(System.Type objectType, JToken token);
	}
}
