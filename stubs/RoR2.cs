// Stand-in for the game: plain in-memory versions of the game's types that the plugin and its host use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
	public class ResourceAvailability
	{
		private bool available;
		private Action onAvailable;
		public void CallWhenAvailable(Action callback)
		{
			if (available) callback();
			else onAvailable += callback;
		}
		public void MakeAvailable()
		{
			available = true;
			Action callbacks = onAvailable;
			onAvailable = null;
			callbacks?.Invoke();
		}
	}

	public static class BodyCatalog
	{
		public static ResourceAvailability availability = new ResourceAvailability();
		private static GameObject[] bodyPrefabs = new GameObject[0];
		// The game's own way to fill the catalog, before it makes it available.
		public static void SetBodyPrefabs(GameObject[] newBodyPrefabs) => bodyPrefabs = newBodyPrefabs;
		public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(prefab => prefab.name == bodyName);
	}

	public class Language
	{
		private readonly Dictionary<string, string> ownStrings;
		private readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();
		public Language(Dictionary<string, string> ownStrings) { this.ownStrings = ownStrings; }
		// Loads the language's own strings afresh; a token set before is gone.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LoadStrings()
		{
			// Copies the strings given to the constructor; the game's Language reads its strings
			// from language files instead.
			stringsByToken.Clear();
			foreach (var pair in ownStrings) stringsByToken[pair.Key] = pair.Value;
		}
		public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;
		public string GetLocalizedStringByToken(string token) => stringsByToken.TryGetValue(token, out string value) ? value : token;
	}

	public class UnlockableDef : ScriptableObject
	{
		public string cachedName;
	}

	/// <summary>
	/// Holds data only; the game's SkinDef also applies itself to a model, which nothing does here.
	/// </summary>
	public class SkinDef : ScriptableObject
	{
		public SkinDefParams skinDefParams;
		public string nameToken;
		public GameObject rootObject;
		public Sprite icon;
		public UnlockableDef unlockableDef;
		public SkinDef[] baseSkins;
	}

	public class SkinDefParams : ScriptableObject
	{
		public GameObjectActivation[] gameObjectActivations;
		public CharacterModel.RendererInfo[] rendererInfos;
		public MeshReplacement[] meshReplacements;
		public CharacterModel.LightInfo[] lightReplacements;
		public MinionSkinReplacement[] minionSkinReplacements;
		public ProjectileGhostReplacement[] projectileGhostReplacements;
		public struct GameObjectActivation
		{
			public GameObject gameObject;
			public bool shouldActivate;
			public bool spawnPrefabOnModelObject;
			public GameObject prefab;
			public Vector3 localPosition;
			public Vector3 localRotation;
			public Vector3 localScale;
		}
		public struct MeshReplacement
		{
			public Renderer renderer;
			public Mesh mesh;
		}
		public struct MinionSkinReplacement { }
		public struct ProjectileGhostReplacement { }
	}

	public class CharacterModel : MonoBehaviour
	{
		public struct RendererInfo
		{
			public Renderer renderer;
			public Material defaultMaterial;
			public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
			public bool ignoreOverlays;
			public bool hideOnDeath;
			public bool ignoresMaterialOverrides;
		}
		public struct LightInfo { }
	}

	public class ModelLocator : MonoBehaviour
	{
		public Transform modelTransform;
	}

	public class ModelSkinController : MonoBehaviour
	{
		public SkinDef[] skins = new SkinDef[0];
	}
}

namespace RoR2.ContentManagement
{
	public static class ContentManager
	{
		public static UnlockableDef[] unlockableDefs = new UnlockableDef[0];
	}
}
