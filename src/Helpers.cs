/*
 * Utilities for building skin content at runtime: inactive prefab copies, fluent component adders,
 * checks that throw an ElementException carrying an element index, and a wrapper that turns any
 * failure into a FieldException named after the field being built. The plugin wraps each field's
 * setup in TryCatchThrow and calls the Throw helpers inside it. A caught FieldException whose
 * inner exception is an ElementException therefore identifies both the field and the array
 * element. InsertBones and AddDynamicColliders are components that find the model root through
 * ModelSkinController on Awake, then splice in extra bones or extra colliders.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RustyGearsSkin
{
	public static class Helpers
	{
		/// <summary>
		/// Created lazily by the first ClonePrefab call and shared by every later clone; Unity's
		/// truthiness check also recreates it if the object has been destroyed.
		/// </summary>
		private static GameObject prefabHolder;
		public static GameObject ClonePrefab(GameObject gameObject)
		{
			if (!prefabHolder)
			{
				prefabHolder = new GameObject("PrefabHolder");
				// Surviving scene loads keeps parked clones alive between scenes, and an inactive
				// parent keeps their components from running Awake or other callbacks, so they sit
				// idle like prefab assets.
				UnityEngine.Object.DontDestroyOnLoad(prefabHolder);
				prefabHolder.SetActive(false);
			}

			GameObject prefab = UnityEngine.Object.Instantiate(gameObject, prefabHolder.transform);
			// The stored copy is under an inactive parent, so this RemoveClone only wakes in
			// instances spawned from it later.
			prefab.AddComponent<RemoveClone>();
			prefab.name = gameObject.name;
			return prefab;
		}

		/// <summary>
		/// Returns the child and also hands it out through child, so a caller can descend a
		/// hierarchy inside one expression.
		/// </summary>
		public static Transform GetChild(this Transform transform, int index, out Transform child)
		{
			return child = transform.GetChild(index);
		}
		public static GameObject WithComponent<T>(this GameObject gameObject, Action<T> modifier = null) where T : Component
		{
			T component = gameObject.AddComponent<T>();
			modifier?.Invoke(component);
			return gameObject;
		}
		/// <summary>
		/// Unlike WithComponent, this adds nothing and skips the modifier when the object is
		/// missing or already has a T, so calling it twice is harmless; the object is returned
		/// either way for chaining.
		/// </summary>
		public static GameObject WithTryComponent<T>(this GameObject gameObject, Action<T> modifier = null) where T : Component
		{
			if (gameObject && !gameObject.GetComponent<T>())
			{
				T component = gameObject.AddComponent<T>();
				modifier?.Invoke(component);
			}
			return gameObject;
		}
		/// <summary>
		/// Throws when value equals expected, otherwise passes value through; index is the element
		/// position reported up to the caller.
		/// </summary>
		public static T ThrowIfEquals<T>(int index, string message, T value, T expected) where T : Enum
		{
			if (value.Equals(expected)) throw new ElementException(index, message);
			return value;
		}
		public static T ThrowIfOutOfBounds<T>(int index, string message, T[] array, int elementIndex) where T : class
		{
			// Example: with a two-item array, elementIndex 2 fails the length check and throws,
			// while elementIndex 1 returns the second item.
			if (array == null || array.Length <= elementIndex) throw new ElementException(index, message);
			return array[elementIndex];
		}
		public static T ThrowIfNull<T>(int index, string message, T value) where T : class
		{
			if (value == null) throw new ElementException(index, message);
			return value;
		}
		/// <summary>
		/// Any exception, including an ElementException from the Throw helpers, is wrapped with
		/// message as the field label; the original is kept as InnerException for the caller's
		/// logging.
		/// </summary>
		public static void TryCatchThrow(string message, Action action)
		{
			try
			{
				action?.Invoke();
			}
			catch (Exception e)
			{
				throw new FieldException(message, e);
			}
		}
	}
	public class RemoveClone : MonoBehaviour
	{
		public void Awake()
		{
			// 7 counts for "(Clone)".Length
			// Strips the suffix Instantiate adds, so copies made from a cloned prefab keep its
			// name.
			name = name.Substring(0, name.Length - 7);
		}
	}

	public class FieldException : Exception
	{
		public FieldException(string message, Exception innerException) : base(message, innerException) { }
	}
	public class ElementException : Exception
	{
		public int Index { get; }
		public ElementException(int index, string message) : base(message) { Index = index; }
	}
	/// <summary>
	/// Splices newBones into the bone list of each renderer named in rendererPaths, directly after
	/// the bone found at afterPath. OnDestroy takes them out again from the renderers recorded in
	/// modifiedRenderers.
	/// </summary>
	public class InsertBones : MonoBehaviour
	{
		private readonly List<SkinnedMeshRenderer> modifiedRenderers = new List<SkinnedMeshRenderer>();
		public List<string> rendererPaths = new List<string>();
		public List<Transform> newBones = new List<Transform>();
		public string afterPath;
		public void Awake()
		{
			var root = GetComponentInParent<RoR2.ModelSkinController>().transform;
			var after = root.Find(afterPath);
			foreach (var path in rendererPaths)
			{
				var renderer = root.Find(path)?.GetComponent<SkinnedMeshRenderer>();
				if (renderer)
				{
					var bones = renderer.bones;
					// IndexOf returns -1 when after is not among the bones, so index 0 means no
					// match and that renderer is left unchanged.
					var index = Array.IndexOf(bones, after) + 1;
					if (index != 0)
					{
						// Example: bones A,B,C with after B and two new bones. The array is
						// resized to five, C is shifted from slot 2 to slot 4, and the new bones
						// are copied into slots 2 and 3, giving A,B,N1,N2,C.
						Array.Resize(ref bones, bones.Length + newBones.Count);
						Array.Copy(bones, index, bones, index + newBones.Count, bones.Length - newBones.Count - index);
						newBones.CopyTo(bones, index);

						renderer.bones = bones;
						modifiedRenderers.Add(renderer);
					}
				}
			}
		}
		public void OnDestroy()
		{
			foreach (var renderer in modifiedRenderers)
			{
				if (renderer)
				{
					var bones = renderer.bones;
					// Locates this component's own transform in the bone list, shifts everything
					// after the removed block back by newBones.Count slots, then shrinks the array
					// by the same count.
					var index = Array.IndexOf(bones, transform);
					Array.Copy(bones, index + newBones.Count, bones, index, bones.Length - index - newBones.Count);
					Array.Resize(ref bones, bones.Length - newBones.Count);
					renderer.bones = bones;
				}
			}
			modifiedRenderers.Clear();
		}
	}

	/// <summary>
	/// On Awake, gathers every DynamicBoneCollider on the objects found at paths under the model
	/// root, skipping paths that are not found. It appends them to the collider list of each
	/// DynamicBone on this object.
	/// </summary>
	public class AddDynamicColliders : MonoBehaviour
	{
		public List<string> paths = new List<string>();
		public void Awake()
		{
			Transform root = GetComponentInParent<RoR2.ModelSkinController>().transform;
			var newColliders = new List<DynamicBoneCollider>();

			foreach (var path in paths)
			{
				Transform transform = root.Find(path);
				if (transform)
				{
					newColliders.AddRange(transform.GetComponents<DynamicBoneCollider>());
				}
			}

			foreach (DynamicBone dynamicBone in GetComponents<DynamicBone>())
			{
				dynamicBone.m_Colliders.AddRange(newColliders);
			}
		}
	}
}
