// Stand-in for Unity and its UnityEngine.UI, InputSystem and TMPro; Application.RunFrame, Input.Press and Quit drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class SerializeField : Attribute { }
	public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
	public class CreateAssetMenuAttribute : Attribute { public string menuName; }

	public interface ISerializationCallbackReceiver
	{
		void OnBeforeSerialize();
		void OnAfterDeserialize();
	}

	public record struct Vector2(float x, float y);

	public record struct Vector3(float x, float y, float z)
	{
		public static Vector3 zero => default;
		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
		public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
		public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
	}

	public struct Quaternion { public static Quaternion identity => default; }

	public record struct Color(float r, float g, float b, float a);

	public enum KeyCode { T }

	public static class Debug
	{
		public static void Log(object message, Object context = null) => Console.WriteLine(message);
		public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
		public static void LogError(object message, Object context = null) => Console.WriteLine("Error: " + message);
	}

	public static class Time
	{
		/// <summary>
		/// Fixed at 0.02 s, unlike Unity, where deltaTime is the measured length of the last frame.
		/// </summary>
		public static float deltaTime => 0.02f;
		internal static float realtime;
	}

	public static class Random
	{
		public static int Range(int min, int max) => System.Random.Shared.Next(min, max);
	}

	public static class Input
	{
		internal static KeyCode? down;
		public static bool GetKeyDown(KeyCode key) => down == key;
		public static void Press(KeyCode key) => down = key;
	}

	public static class Application
	{
		public static void RunFrame()
		{
			Time.realtime += Time.deltaTime;
			foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray())
			{
				if (behaviour && !behaviour.started)
				{
					behaviour.started = true;
					behaviour.Send("Start");
				}
				if (behaviour)
					behaviour.Send("Update");
			}
			foreach (Coroutine coroutine in Coroutine.running.ToArray())
				coroutine.Step();
			Input.down = null;
		}

		public static void Quit()
		{
			foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray())
				behaviour.Send("OnApplicationQuit");
			foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray())
				Object.Destroy(behaviour.gameObject);
		}
	}

	public class Object
	{
		internal bool destroyed;
		public string name { get; set; }

		public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

		public static void DontDestroyOnLoad(Object target) { }

		public static GameObject Instantiate(GameObject original, Transform parent)
		{
			GameObject copy = new GameObject(original.name + "(Clone)");
			copy.transform.SetParent(parent);
			foreach (Transform child in original.transform)
				Instantiate(child.gameObject, copy.transform);
			foreach (Component component in original.components)
			{
				Component clone = (Component)Activator.CreateInstance(component.GetType());
				foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
					if (field.IsPublic || field.IsDefined(typeof(SerializeField)))
						field.SetValue(clone, field.GetValue(component));
				copy.Add(clone);
			}
			return copy;
		}

		public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
		{
			GameObject copy = Instantiate(original, null);
			copy.transform.position = position;
			return copy;
		}

		/// <summary>
		/// Takes effect at once and sends OnDisable and OnDestroy immediately, unlike Unity, which
		/// destroys the object only after the current frame's updates.
		/// </summary>
		public static void Destroy(Object obj)
		{
			if (!obj)
				return;
			obj.destroyed = true;
			if (obj is GameObject gameObject)
			{
				gameObject.transform.SetParent(null);
				foreach (Transform child in gameObject.transform.children.ToArray())
					Destroy(child.gameObject);
				foreach (Component component in gameObject.components.ToArray())
					Destroy(component);
			}
			else if (obj is Component component)
			{
				component.gameObject.components.Remove(component);
				if (component is MonoBehaviour behaviour)
				{
					MonoBehaviour.live.Remove(behaviour);
					behaviour.Send("OnDisable");
					behaviour.Send("OnDestroy");
				}
			}
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		public Transform transform { get; }

		public GameObject(string name)
		{
			this.name = name;
			transform = new Transform { gameObject = this };
		}

		public T AddComponent<T>() where T : Component, new() => (T)Add(new T());

		internal Component Add(Component component)
		{
			component.gameObject = this;
			components.Add(component);
			if (component is MonoBehaviour behaviour)
			{
				MonoBehaviour.live.Add(behaviour);
				behaviour.Send("Awake");
				if (behaviour)
					behaviour.Send("OnEnable");
			}
			return component;
		}

		public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

		public T GetComponentInChildren<T>() where T : Component =>
			GetComponent<T>() ?? transform.children.Select(child => child.gameObject.GetComponentInChildren<T>()).FirstOrDefault(found => found != null);
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
		public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();
	}

	public class Transform : Component, IEnumerable
	{
		internal readonly List<Transform> children = new List<Transform>();
		public Vector3 position;
		Transform parent;

		public void SetParent(Transform transform)
		{
			parent?.children.Remove(this);
			parent = transform;
			transform?.children.Add(this);
		}

		public IEnumerator GetEnumerator() => children.GetEnumerator();
	}

	public class MonoBehaviour : Component
	{
		internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
		internal bool started;

		internal void Send(string message) =>
			GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

		public Coroutine StartCoroutine(IEnumerator routine) => new Coroutine(this, routine);
	}

	public class Coroutine
	{
		internal static readonly List<Coroutine> running = new List<Coroutine>();
		readonly MonoBehaviour owner;
		readonly IEnumerator routine;
		float waitUntil;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			this.routine = routine;
			running.Add(this);
			Step();
		}

		internal void Step()
		{
			if (Time.realtime < waitUntil)
				return;
			if (!owner || !routine.MoveNext())
				running.Remove(this);
			else if (routine.Current is WaitForSecondsRealtime wait)
				waitUntil = Time.realtime + wait.seconds;
		}
	}

	public class WaitForSecondsRealtime
	{
		internal readonly float seconds;
		public WaitForSecondsRealtime(float time) => seconds = time;
	}

	public class ScriptableObject : Object { }

	public class CanvasGroup : Component
	{
		public float alpha = 1;
	}

	public class Texture
	{
		public int width, height;
	}

	public class Texture2D : Texture
	{
		readonly Color[] pixels;

		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
			pixels = new Color[width * height];
		}

		public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
		public Color GetPixel(int x, int y) => pixels[y * width + x];
		public void Apply() { }
	}
}

namespace UnityEngine.UI
{
	public class RawImage : MonoBehaviour
	{
		public Color color = new Color(1, 1, 1, 1);
		public Texture texture;
	}
}

namespace UnityEngine.InputSystem
{
	public class PlayerInput : MonoBehaviour { }

	public class InputAction
	{
		public struct CallbackContext
		{
			readonly object value;
			public CallbackContext(object value) => this.value = value;
			public T ReadValue<T>() where T : struct => (T)value;
		}
	}
}

namespace TMPro
{
	public class TMP_Text : UnityEngine.MonoBehaviour
	{
		public string text;
	}
}
