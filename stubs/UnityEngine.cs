// Stand-in for the Unity engine: a plain in-memory version of the members this project calls. It renders
// nothing; objects, hierarchy, components, their life cycle and blank assets are held in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;
		public virtual string name { get; set; }
		public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
		public static GameObject Instantiate(GameObject original, Transform parent = null)
		{
			GameObject copy = Copy(original, parent);
			copy.name = original.name + "(Clone)";
			copy.Wake();
			return copy;
		}
		private static GameObject Copy(GameObject original, Transform parent)
		{
			var copy = new GameObject(original.name) { activeSelf = original.activeSelf };
			copy.transform.parent = parent;
			foreach (var component in original.components.Skip(1))
			{
				// This is a shallow copy: lists and arrays stay shared, and references into the
				// original hierarchy are not remapped to the copy as they are in Unity.
				var clone = (Component)component.MemberwiseClone();
				clone.gameObject = copy;
				if (clone is MonoBehaviour behaviour) behaviour.awake = false;
				copy.components.Add(clone);
			}
			foreach (var child in original.transform.children) Copy(child.gameObject, copy.transform);
			return copy;
		}
		public static void DontDestroyOnLoad(Object target) { }
		public static void Destroy(Object obj)
		{
			// Destroys and calls OnDestroy at once, where Unity waits for the end of the frame;
			// destroyed components stay listed, so GetComponent still returns them, though they
			// test false.
			foreach (var component in obj is GameObject gameObject ? gameObject.GetComponentsInChildren<Component>(true) : new[] { (Component)obj })
			{
				if (component is MonoBehaviour behaviour && behaviour.awake) behaviour.Call("OnDestroy");
				component.destroyed = true;
				if (obj is GameObject) component.gameObject.destroyed = true;
			}
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		public Transform transform { get; }
		public bool activeSelf { get; internal set; } = true;
		public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
		public GameObject() { transform = new Transform { gameObject = this }; components.Add(transform); }
		public GameObject(string name) : this() { this.name = name; }
		public void SetActive(bool value) { activeSelf = value; Wake(); }
		internal void Wake()
		{
			if (activeInHierarchy) foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>()) behaviour.Wake();
		}
		public T AddComponent<T>() where T : Component
		{
			T component = Activator.CreateInstance<T>();
			component.gameObject = this;
			components.Add(component);
			if (activeInHierarchy) (component as MonoBehaviour)?.Wake();
			return component;
		}
		public T GetComponent<T>() where T : class => GetComponents<T>().FirstOrDefault();
		public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
			(includeInactive || activeInHierarchy ? GetComponents<T>() : new T[0])
				.Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
		public T GetComponentInParent<T>() where T : class => GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }
		public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
		public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
		public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
	}

	public class Transform : Component
	{
		private Transform parentTransform;
		internal readonly List<Transform> children = new List<Transform>();
		public Transform parent
		{
			get => parentTransform;
			set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
		}
		public Transform GetChild(int index) => children[index];
		public Transform Find(string path) => path.Split('/').Aggregate(this, (transform, name) => transform?.children.Find(child => child.name == name));
	}

	public class MonoBehaviour : Component
	{
		internal bool awake;
		internal void Wake()
		{
			if (awake) return;
			awake = true;
			Call("Awake");
			// Start runs straight after Awake here; Unity waits until just before the object's
			// first frame update.
			Call("Start");
		}
		internal void Call(string method) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
	}

	public class Renderer : Component { }
	public class SkinnedMeshRenderer : Renderer
	{
		public Transform[] bones = new Transform[0];
	}
	public class Light : Component { }
	public class Material : Object
	{
		public Shader shader;
	}
	public class Shader : Object { }
	public class Mesh : Object { }
	public class Sprite : Object { }

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public override string ToString() => $"({x}, {y}, {z})";
	}

	public class AssetBundle : Object
	{
		private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
		/// <summary>
		/// Ignores the stream's content; LoadAsset then makes a blank asset named by its path,
		/// where Unity returns null for an asset the bundle lacks.
		/// </summary>
		public static AssetBundle LoadFromStream(Stream stream) => stream == null ? throw new ArgumentNullException(nameof(stream)) : new AssetBundle();
		public T LoadAsset<T>(string name) where T : Object => Load<T>(assets, name);
		// A blank asset named by its path, the same object for the same path every time.
		internal static T Load<T>(Dictionary<string, Object> assets, string path) where T : Object
		{
			if (!assets.TryGetValue(path, out Object asset))
			{
				assets[path] = asset = Activator.CreateInstance<T>();
				asset.name = path;
			}
			return (T)asset;
		}
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.AddressableAssets
{
	public static class Addressables
	{
		private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
		/// <summary>
		/// Completes at once with a blank asset, and the key must be a string.
		/// </summary>
		public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object => new AsyncOperationHandle<T>(AssetBundle.Load<T>(assets, (string)key));
	}
	public readonly struct AsyncOperationHandle<T>
	{
		private readonly T result;
		public AsyncOperationHandle(T result) { this.result = result; }
		public T WaitForCompletion() => result;
	}
}
