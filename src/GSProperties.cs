using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Game settings by name, from StreamingAssets/properties.json.
/// </summary>
public static class GSProperties
{
	private static Dictionary<string, int> s_properties;

	/// <summary>
	/// Returns 0 for a name that is not set.
	/// </summary>
	public static int ByIdAsInt(string name)
	{
		if (s_properties == null)
			s_properties = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, int>>(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "properties.json")));
		int value;
		s_properties.TryGetValue(name, out value);
		return value;
	}
}
