/*
 * Reads a stored string by key through UnityEngine's PlayerPrefs.
 */
using UnityEngine;

public static class BlitzPlayerPrefs
{
	public static string GetString(string key)
	{
		return PlayerPrefs.GetString(key);
	}
}
