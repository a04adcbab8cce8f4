using UnityEngine;

/// <summary>
/// The first use of Instance creates a GameObject holding T. Destroying it forgets the instance,
/// so the next use creates a new one.
/// </summary>
public class Singleton<T> : MonoBehaviour where T : MonoBehaviour, new()
{
	private static T s_instance;

	public static T Instance
	{
		get
		{
			if (s_instance == null)
				s_instance = new GameObject(typeof(T).Name).AddComponent<T>();
			return s_instance;
		}
	}

	protected virtual void OnDestroy()
	{
		if (s_instance == this)
			s_instance = null;
	}
}
