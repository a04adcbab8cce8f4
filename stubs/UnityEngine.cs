// Stand-in for the Unity engine, the host that runs the game's scripts. It is not Unity: it holds
// only the UnityEngine members that the game's code calls, and plays Unity's part for a script
// (Awake, Update, coroutines, OnDestroy) through MonoBehaviour.RunFrame, which one frame at a time
// advances the clock by a given delta. The example and the tests drive the game with it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	public class Object
	{
		public static void DontDestroyOnLoad(Object target)
		{
			// There are no scenes here, so every object already outlives a scene load.
		}

		/// <summary>
		/// Destroys at once: a GameObject takes its components with it. OnDestroy is called and
		/// the behaviour's coroutines stop.
		/// </summary>
		public static void Destroy(Object obj)
		{
			GameObject gameObject = obj as GameObject;
			List<MonoBehaviour> doomed = MonoBehaviour.s_live.FindAll(x => x == obj || x.gameObject == gameObject);
			foreach (MonoBehaviour behaviour in doomed)
			{
				MonoBehaviour.s_live.Remove(behaviour);
				MonoBehaviour.s_coroutines.RemoveAll(x => x.owner == behaviour);
				behaviour.Call("OnDestroy");
			}
		}
	}

	public class Component : Object
	{
		public GameObject gameObject;
	}

	public class GameObject : Object
	{
		public string name;

		public GameObject(string name)
		{
			this.name = name;
		}

		public T AddComponent<T>() where T : Component, new()
		{
			T component = new T();
			component.gameObject = this;
			MonoBehaviour behaviour = component as MonoBehaviour;
			if (behaviour != null)
			{
				MonoBehaviour.s_live.Add(behaviour);
				behaviour.Call("Awake");
			}
			return component;
		}
	}

	public class MonoBehaviour : Component
	{
		internal static List<MonoBehaviour> s_live = new List<MonoBehaviour>();
		internal static List<Coroutine> s_coroutines = new List<Coroutine>();

		internal class Coroutine
		{
			public MonoBehaviour owner;
			public Stack<IEnumerator> stack = new Stack<IEnumerator>();

			/// <summary>
			/// Runs up to the next yield. A yielded IEnumerator runs nested at once; any other
			/// value waits for the next frame. Returns false once the routine has ended.
			/// </summary>
			public bool Step()
			{
				while (stack.Count > 0)
				{
					IEnumerator top = stack.Peek();
					if (!top.MoveNext())
					{
						stack.Pop();
						continue;
					}
					IEnumerator nested = top.Current as IEnumerator;
					if (nested == null)
						return true;
					stack.Push(nested);
				}
				return false;
			}
		}

		public void StartCoroutine(IEnumerator routine)
		{
			Coroutine coroutine = new Coroutine() { owner = this };
			coroutine.stack.Push(routine);
			if (coroutine.Step())
				s_coroutines.Add(coroutine);
		}

		internal void Call(string message)
		{
			MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (method != null)
				method.Invoke(this, null);
		}

		/// <summary>
		/// Not a Unity member: plays one frame of deltaTime seconds. It advances the clock, calls
		/// Update on every live behaviour, then steps their coroutines.
		/// </summary>
		public static void RunFrame(float deltaTime)
		{
			Time.unscaledDeltaTime = deltaTime;
			Time.realtime += deltaTime;
			foreach (MonoBehaviour behaviour in s_live.ToArray())
				if (s_live.Contains(behaviour))
					behaviour.Call("Update");
			foreach (Coroutine coroutine in s_coroutines.ToArray())
				if (s_coroutines.Contains(coroutine) && !coroutine.Step())
					s_coroutines.Remove(coroutine);
		}
	}

	public static class Time
	{
		internal static double realtime;

		public static float unscaledDeltaTime { get; internal set; }

		public static float realtimeSinceStartup
		{
			get { return (float)realtime; }
		}
	}

	public static class Mathf
	{
		public static float Max(float a, float b)
		{
			return Math.Max(a, b);
		}

		public static float Abs(float f)
		{
			return Math.Abs(f);
		}

		public static int Abs(int value)
		{
			return Math.Abs(value);
		}

		public static int FloorToInt(float f)
		{
			return (int)Math.Floor(f);
		}

		public static int RoundToInt(float f)
		{
			return (int)Math.Round(f);
		}

		public static float Clamp01(float value)
		{
			return Math.Clamp(value, 0f, 1f);
		}
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}
	}

	public enum RuntimePlatform
	{
		OSXPlayer,
		WindowsPlayer,
		IPhonePlayer,
		Android,
		LinuxPlayer
	}

	public static class Application
	{
		private static string s_persistentDataPath;

		/// <summary>
		/// A setting here: it starts beside the built program, and tests point it at a fresh folder.
		/// </summary>
		public static string persistentDataPath
		{
			get
			{
				if (s_persistentDataPath == null)
					persistentDataPath = Path.Combine(AppContext.BaseDirectory, "persistent");
				return s_persistentDataPath;
			}
			set
			{
				Directory.CreateDirectory(value);
				s_persistentDataPath = value;
			}
		}

		public static string streamingAssetsPath
		{
			get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); }
		}

		public static string version
		{
			get { return "1.0"; }
		}

		public static RuntimePlatform platform
		{
			get { return OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer; }
		}
	}

	public static class SystemInfo
	{
		public static string deviceModel
		{
			get { return Environment.MachineName + " (" + RuntimeInformation.OSArchitecture + ")"; }
		}

		public static string operatingSystem
		{
			get { return RuntimeInformation.OSDescription; }
		}

		public static string graphicsDeviceName
		{
			get { return "none"; }
		}
	}

	public static class QualitySettings
	{
		public static int GetQualityLevel()
		{
			return 0;
		}
	}

	/// <summary>
	/// Values live in PlayerPrefs.json under persistentDataPath, rewritten on every change, so
	/// they outlive a restart.
	/// </summary>
	public static class PlayerPrefs
	{
		private static string s_path;
		private static Dictionary<string, object> s_values;

		private static Dictionary<string, object> Values
		{
			get
			{
				string path = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
				if (path != s_path)
				{
					s_path = path;
					s_values = File.Exists(path) ? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path)) : new Dictionary<string, object>();
				}
				return s_values;
			}
		}

		private static void Set(string key, object value)
		{
			Values[key] = value;
			File.WriteAllText(s_path, Newtonsoft.Json.JsonConvert.SerializeObject(s_values));
		}

		public static bool HasKey(string key)
		{
			return Values.ContainsKey(key);
		}

		public static float GetFloat(string key, float defaultValue = 0f)
		{
			object value;
			return Values.TryGetValue(key, out value) ? Convert.ToSingle(value) : defaultValue;
		}

		public static void SetFloat(string key, float value)
		{
			Set(key, value);
		}

		public static void SetInt(string key, int value)
		{
			Set(key, value);
		}

		public static string GetString(string key, string defaultValue = "")
		{
			object value;
			return Values.TryGetValue(key, out value) ? Convert.ToString(value) : defaultValue;
		}

		public static void SetString(string key, string value)
		{
			Set(key, value);
		}
	}

	/// <summary>
	/// POSTs postData to url. Unlike Unity's, the request is finished when the constructor returns;
	/// a failure is logged.
	/// </summary>
	public class WWW
	{
		private static HttpClient s_client = new HttpClient();

		public WWW(string url, byte[] postData)
		{
			try
			{
				s_client.Send(new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(postData) }).Dispose();
			}
			catch (Exception e)
			{
				Debug.Log("WWW " + url + ": " + e.Message);
			}
		}
	}
}
