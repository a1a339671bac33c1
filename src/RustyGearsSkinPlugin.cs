/*
 * Adds a skin to the Bandit2 body from an embedded asset bundle. Start loads the bundle, hooks
 * Language.LoadStrings to register the skin's display name, defers skin creation until BodyCatalog
 * is available, and swaps the game's HGStandard shader onto a bundled material. Skin creation
 * builds a SkinDef and its SkinDefParams field by field, each inside Helpers.TryCatchThrow, then
 * appends it to the body model's ModelSkinController.skins. Any failure is logged with the field
 * name and, where known, the element index, and the skin is not added.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using RoR2;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine.AddressableAssets;
using RoR2.ContentManagement;
using UnityEngine.Rendering;

namespace RustyGearsSkin
{
	[BepInPlugin("com.AlraLix.RustyGearsSkin", "Rusty Gears Skin", "1.0.1")]
	public class RustyGearsSkinPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// Loaded once in Start and read by every later asset lookup, so shader replacement and
		/// skin creation both depend on Start having run first.
		/// </summary>
		private static AssetBundle assetBundle;
		internal static RustyGearsSkinPlugin Instance { get; private set; }
		internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;
		private void Start()
		{
			Instance = this;

			using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RustyGearsSkin.alralixrustygearsskin"))
			{
				assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
			}

			// Defers BodyCatalogInit until BodyCatalog reports availability, because
			// FindBodyPrefab needs the catalog to resolve the body by name.
			BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

			// MonoMod wraps Language.LoadStrings with LanguageLoadStrings, which receives the
			// original method as orig and the language instance as self.
			HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

			ReplaceShaders();
		}
		private static void ReplaceShaders()
		{
			LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader"
				, "Assets/Material.016.mat"
			);
		}
		private static readonly List<Material> materialsWithRoRShader = new List<Material>();
		/// <summary>
		/// Loads the shader synchronously through Addressables, then assigns it to each named
		/// bundle material and records that material in materialsWithRoRShader.
		/// </summary>
		private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
		{
			Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
			foreach (var materialPath in materialPaths)
			{
				Material material = assetBundle.LoadAsset<Material>(materialPath);
				material.shader = shader;
				materialsWithRoRShader.Add(material);
			}
		}
		private static void LanguageLoadStrings(Action<Language> orig, Language self)
		{
			// The original runs first, so the skin's name is set after the language's own strings
			// have loaded and is not overwritten by them.
			orig(self);
			self.SetStringByToken("ALRALIX_SKIN_RUSTYMOD_DEFINITION_NAME", "Rusty");
		}
		private static void BodyCatalogInit()
		{
			AddBandit2BodyRustyMod_DefinitionSkin();
		}
		/// <summary>
		/// Renderers and lights are gathered including inactive children, so hidden parts can still
		/// be matched by name. Each field is set inside TryCatchThrow under its own label, so the
		/// first failure stops the build and tells the caller which field broke.
		/// </summary>
		private static SkinDef CreateBandit2BodyRustyMod_DefinitionSkin(GameObject mdl, ModelSkinController skinController)
		{
			Renderer[] renderers = mdl.GetComponentsInChildren<Renderer>(true);
			Light[] lights = mdl.GetComponentsInChildren<Light>(true);
			SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

			SkinDefParams skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
			skin.skinDefParams = skinParams;

			skin.name = "RustyMod_Definition";
			skin.nameToken = "ALRALIX_SKIN_RUSTYMOD_DEFINITION_NAME";
			skin.rootObject = mdl;
			Helpers.TryCatchThrow("Icon", () =>
			{
				skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\RustyGearsSkin\\Icons\\RustyMod_DefinitionIcon.png");
			});
			Helpers.TryCatchThrow("Unlockable Name", () =>
			{
				// FirstOrDefault leaves unlockableDef null when no unlockable has that cached
				// name, and that case does not throw.
				skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Rusty");
			});
			Helpers.TryCatchThrow("Base Skins", () =>
			{
				// Uses the body's existing first skin as the base skin; a null or empty skins
				// array throws an ElementException with index 0.
				skin.baseSkins = new SkinDef[]
				{
					Helpers.ThrowIfOutOfBounds(0, "Index 0 is out of bounds of skins array", skinController.skins, 0),
				};
			});
			Helpers.TryCatchThrow("Game Object Activations", () =>
			{
				// The first four entries deactivate the named Bandit2 meshes. The last targets the
				// toe bone and, with spawnPrefabOnModelObject set, attaches a copy of the cloned
				// FlatR prefab there at the given local position, rotation and scale.
				skinParams.gameObjectActivations = new SkinDefParams.GameObjectActivation[]
				{
					new SkinDefParams.GameObjectActivation
					{
						// Each ThrowIfNull index equals the entry's position in this array, so the
						// element number in a log points straight to the missing object.
						gameObject = Helpers.ThrowIfNull(0, "There is no renderer with the name \"Bandit2HatMesh\"", renderers.FirstOrDefault(r => r.name == "Bandit2HatMesh")).gameObject,
						shouldActivate = false,
						spawnPrefabOnModelObject = false,
					},
					new SkinDefParams.GameObjectActivation
					{
						gameObject = Helpers.ThrowIfNull(1, "There is no renderer with the name \"Bandit2ArmsMesh\"", renderers.FirstOrDefault(r => r.name == "Bandit2ArmsMesh")).gameObject,
						shouldActivate = false,
						spawnPrefabOnModelObject = false,
					},
					new SkinDefParams.GameObjectActivation
					{
						gameObject = Helpers.ThrowIfNull(2, "There is no renderer with the name \"Bandit2CoatMesh\"", renderers.FirstOrDefault(r => r.name == "Bandit2CoatMesh")).gameObject,
						shouldActivate = false,
						spawnPrefabOnModelObject = false,
					},
					new SkinDefParams.GameObjectActivation
					{
						gameObject = Helpers.ThrowIfNull(3, "There is no renderer with the name \"Bandit2AccessoriesMesh\"", renderers.FirstOrDefault(r => r.name == "Bandit2AccessoriesMesh")).gameObject,
						shouldActivate = false,
						spawnPrefabOnModelObject = false,
					},
					new SkinDefParams.GameObjectActivation
					{
						gameObject = Helpers.ThrowIfNull(4, "There is no renderer at path \"BanditArmature/ROOT/base/pelvis/thigh.r/calf.r/foot.r/toe.r\"", mdl.transform.Find("BanditArmature/ROOT/base/pelvis/thigh.r/calf.r/foot.r/toe.r")).gameObject,
						shouldActivate = false,
						spawnPrefabOnModelObject = true,
						localPosition = new Vector3(0.1172731f, -0.0001776396f, -0.02491503f),
						localRotation = new Vector3(5.805658e-05f, 0.0001216628f, 180f),
						localScale = new Vector3(1f, 1f, 1f),
						prefab = Helpers.ClonePrefab(assetBundle.LoadAsset<GameObject>("Assets/FlatR.prefab")),
					},
				};
			});
			Helpers.TryCatchThrow("Renderer Infos", () =>
			{
				skinParams.rendererInfos = new CharacterModel.RendererInfo[]
				{
					new CharacterModel.RendererInfo
					{
						// This is the bundle material whose shader ReplaceShaders swapped for the
						// game's HGStandard shader.
						defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Material.016.mat"),
						defaultShadowCastingMode = ShadowCastingMode.On,
						ignoreOverlays = false,
						renderer = Helpers.ThrowIfNull(0, "There is no renderer with the name \"Bandit2BodyMesh\"", renderers.FirstOrDefault(r => r.name == "Bandit2BodyMesh")),
						hideOnDeath = false,
						ignoresMaterialOverrides = false,
					},
				};
			});
			Helpers.TryCatchThrow("MeshReplacements", () =>
			{
				skinParams.meshReplacements = new SkinDefParams.MeshReplacement[]
				{
					new SkinDefParams.MeshReplacement
					{
						// Swaps the mesh on the same Bandit2BodyMesh renderer that receives the
						// new material above.
						mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\RustyGearsSkin\\Meshes\\Bandit2BodyMesh.mesh"),
						renderer = Helpers.ThrowIfNull(0, "There is no renderer with the name \"Bandit2BodyMesh\"", renderers.FirstOrDefault(r => r.name == "Bandit2BodyMesh")),
					},
				};
			});
			Helpers.TryCatchThrow("Light Infos", () =>
			{
				// Empty arrays rather than null, so these lists exist but replace nothing.
				skinParams.lightReplacements = Array.Empty<CharacterModel.LightInfo>();
			});
			Helpers.TryCatchThrow("Minion Skin Replacements", () =>
			{
				skinParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
			});
			Helpers.TryCatchThrow("Projectile Ghost Replacements", () =>
			{
				skinParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
			});

			return skin;
		}
		/// <summary>
		/// Looks up the body, its model and its skin controller in turn. If any of them is missing,
		/// it logs a warning and returns without adding a skin.
		/// </summary>
		private static void AddBandit2BodyRustyMod_DefinitionSkin()
		{
			string bodyName = "Bandit2Body";
			string skinName = "RustyMod_Definition";
			GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
			if (!bodyPrefab)
			{
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
				return;
			}

			try
			{
				var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
				if (!modelLocator)
				{
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelLocator\" component");
					return;
				}

				// A null modelTransform would throw here and be reported by the general catch
				// below.
				GameObject model = modelLocator.modelTransform.gameObject;
				ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;
				if (!skinController)
				{
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"ModelSkinController\" component");
					return;
				}

				SkinDef skin = CreateBandit2BodyRustyMod_DefinitionSkin(model, skinController);
				// Arrays are fixed-size, so the controller's array is grown by one and the new
				// skin is placed last; for example, four skins become five, with the new one at
				// index 4.
				Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
				skinController.skins[skinController.skins.Length - 1] = skin;
			}
			catch (FieldException e)
			{
				// The FieldException message names the failing field; an inner ElementException
				// adds which element failed, for example "Game Object Activations" element 2 when
				// the coat mesh is missing.
				if (e.InnerException is ElementException elementException)
				{
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
					InstanceLogger.LogWarning($"Field causing issue: {e.Message}, element: {elementException.Index}");
					InstanceLogger.LogWarning(elementException.Message);
					InstanceLogger.LogError(e.InnerException);
				}
				else
				{
					InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
					InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
					InstanceLogger.LogError(e.InnerException);
				}
			}
			catch (Exception e)
			{
				InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
				InstanceLogger.LogError(e);
			}
		}
	}
}
