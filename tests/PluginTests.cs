/*
 * Runs the plugin through Program.Start on the stub game and checks the added skin, its name token
 * after each LoadStrings, and the bundle material's shader. It also checks the log and the
 * untouched skins when one part is broken, and the helpers and bone components the plugin uses.
 * xUnit builds a new PluginTests per test, so the constructor's resets run before each one. Logs
 * are read by swapping Console.Out, where the stub logger writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.ContentManagement;
using RustyGearsSkin;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

// One class, so the tests run one after another: the plugin, the catalog and the prefab holder are static.
public class PluginTests
{
	private const string Token = "ALRALIX_SKIN_RUSTYMOD_DEFINITION_NAME";
	private readonly Language language = new Language(new Dictionary<string, string> { ["OWN"] = "own" });

	public PluginTests()
	{
		// A fresh instance that is not yet available. One left from an earlier test would already
		// be available, so any callback queued while the new plugin wakes would run before
		// SetBodyPrefabs fills the catalog.
		BodyCatalog.availability = new ResourceAvailability();
		ContentManager.unlockableDefs = new UnlockableDef[0];
	}

	// Starts the plugin as the example does and returns what it logged.
	private string StartLogged(GameObject body)
	{
		TextWriter console = Console.Out;
		var log = new StringWriter();
		Console.SetOut(log);
		try { Program.Start(language, body); }
		finally { Console.SetOut(console); }
		return log.ToString();
	}

	[Fact]
	public void StartGivesTheMaterialTheGameShader()
	{
		Program.Start(language);
		// Reads the plugin's private static bundle field by reflection; a renamed field leaves
		// GetField null and the test throws.
		var bundle = (AssetBundle)typeof(RustyGearsSkinPlugin).GetField("assetBundle", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		// The same object, since the stub Addressables and bundle each give one blank object per
		// path.
		Assert.Same(Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion(), bundle.LoadAsset<Material>("Assets/Material.016.mat").shader);
	}

	[Fact]
	public void EveryLoadStringsNamesTheSkin()
	{
		Program.Start(language);
		// This second load clears every token, so the skin's name must be set again on each load,
		// while the language's own OWN string stays.
		language.LoadStrings();
		Assert.Equal("Rusty", language.GetLocalizedStringByToken(Token));
		Assert.Equal("own", language.GetLocalizedStringByToken("OWN"));
	}

	[Fact]
	public void SkinIsAddedToBandit2Body()
	{
		var unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
		unlockable.cachedName = "Rusty";
		// The first unlockable has no cachedName; only the one named Rusty may be picked.
		ContentManager.unlockableDefs = new[] { ScriptableObject.CreateInstance<UnlockableDef>(), unlockable };
		GameObject body = Program.BuildBandit2Body();
		SkinDef baseSkin = Program.Skins(body)[0];
		Assert.Equal("", StartLogged(body));

		SkinDef[] skins = Program.Skins(body);
		Assert.Equal(2, skins.Length);
		SkinDef skin = skins[1];
		SkinDefParams skinParams = skin.skinDefParams;
		Transform model = body.GetComponent<ModelLocator>().modelTransform;
		Assert.Equal(("RustyMod_Definition", Token, model.gameObject), (skin.name, skin.nameToken, skin.rootObject));
		Assert.Same(unlockable, skin.unlockableDef);
		Assert.Equal(new[] { baseSkin }, skin.baseSkins);
		// Bandit2BodyMesh is not among these, since it stays and gets the new material and mesh;
		// toe.r is the one object with a prefab spawned on it.
		Assert.Equal(new[] { "Bandit2HatMesh", "Bandit2ArmsMesh", "Bandit2CoatMesh", "Bandit2AccessoriesMesh", "toe.r" }, skinParams.gameObjectActivations.Select(a => a.gameObject.name));
		Assert.Equal(new[] { false, false, false, false, true }, skinParams.gameObjectActivations.Select(a => a.spawnPrefabOnModelObject));
		GameObject flatR = skinParams.gameObjectActivations[4].prefab;
		Assert.Equal(("Assets/FlatR.prefab", false), (flatR.name, flatR.activeInHierarchy));
		CharacterModel.RendererInfo rendererInfo = Assert.Single(skinParams.rendererInfos);
		Assert.Same(model.Find("Bandit2BodyMesh").GetComponent<Renderer>(), rendererInfo.renderer);
		Assert.Equal("RoR2/Base/Shaders/HGStandard.shader", rendererInfo.defaultMaterial.shader.name);
		SkinDefParams.MeshReplacement meshReplacement = Assert.Single(skinParams.meshReplacements);
		Assert.Same(rendererInfo.renderer, meshReplacement.renderer);
		Assert.NotNull(meshReplacement.mesh);
		Assert.Empty(skinParams.lightReplacements);
		Assert.Empty(skinParams.minionSkinReplacements);
		Assert.Empty(skinParams.projectileGhostReplacements);
	}

	[Theory]
	[InlineData("Bandit2Body", "[Warning:Rusty Gears Skin] Failed to add \"RustyMod_Definition\" skin because \"Bandit2Body\" doesn't exist")]
	[InlineData("ModelLocator", "because it doesn't have \"ModelLocator\" component")]
	[InlineData("ModelSkinController", "because it doesn't have \"ModelSkinController\" component")]
	[InlineData("Bandit2HatMesh", "Field causing issue: Game Object Activations, element: 0\n[Warning:Rusty Gears Skin] There is no renderer with the name \"Bandit2HatMesh\"")]
	[InlineData("skins", "Field causing issue: Base Skins, element: 0")]
	[InlineData("unlockableDefs", "Field causing issue: Unlockable Name\n[Error  :Rusty Gears Skin] System.ArgumentNullException")]
	[InlineData("modelTransform", "skin to \"Bandit2Body\"\n[Error  :Rusty Gears Skin] System.NullReferenceException")]
	public void EachFaultIsLoggedAndLeavesTheSkins(string fault, string warning)
	{
		GameObject body = Program.BuildBandit2Body();
		Transform model = body.GetComponent<ModelLocator>().modelTransform;
		switch (fault)
		{
			case "skins": model.GetComponent<ModelSkinController>().skins = new SkinDef[0]; break;
			case "unlockableDefs": ContentManager.unlockableDefs = null; break;
			case "modelTransform": body.GetComponent<ModelLocator>().modelTransform = null; break;
			default:
				// Matches by object or type name, inactive objects included. A GameObject's
				// Transform comes first among its components, so Bandit2HatMesh and Bandit2Body
				// pick the Transform, while ModelLocator picks that component.
				Component broken = body.GetComponentsInChildren<Component>(true).First(c => c.name == fault || c.GetType().Name == fault);
				// A renamed Transform makes the lookup by that name miss; other components are
				// destroyed.
				if (broken is Transform) broken.name = "Renamed";
				else Object.Destroy(broken);
				break;
		}
		SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;

		// Line endings are turned into \n so that the multi-line expected texts match on Windows
		// too.
		Assert.Contains(warning, StartLogged(body).Replace("\r\n", "\n"));
		// The very same array: a failed add must not replace the skins.
		Assert.Same(skins, model.GetComponent<ModelSkinController>().skins);
	}

	[Fact]
	public void ClonePrefabStoresAnInactiveCopyThatKeepsItsName()
	{
		var source = new GameObject("FlatR");
		GameObject stored = Helpers.ClonePrefab(source);
		Assert.NotSame(source, stored);
		Assert.Equal("FlatR", stored.name);
		Assert.False(stored.activeInHierarchy);
		// The copy keeps the stored activeSelf, so it wakes under the active Scene only if the
		// stored object is kept inactive by a parent. A woken component must then restore the
		// name, as Instantiate sets it to FlatR(Clone).
		Assert.Equal("FlatR", Object.Instantiate(stored, new GameObject("Scene").transform).name);
	}

	[Fact]
	public void HelpersRules()
	{
		var root = new GameObject("Root");
		var child = new GameObject("Child");
		child.transform.parent = root.transform;
		Assert.Same(root.transform.GetChild(0, out Transform got), got);
		Assert.Same(child.transform, got);

		int modified = 0;
		root.WithTryComponent<Light>(light => modified++).WithTryComponent<Light>(light => modified++).WithComponent<Light>(light => modified++);
		Assert.Equal((2, 2), (modified, root.GetComponents<Light>().Length));

		var inner = new ElementException(3, "missing");
		FieldException wrapped = Assert.Throws<FieldException>(() => Helpers.TryCatchThrow("Field", () => throw inner));
		Assert.Equal(("Field", inner), (wrapped.Message, wrapped.InnerException));
		// Equal values throw with the given index, 3 here; unequal values return the first value,
		// as the next line shows.
		Assert.Equal(3, Assert.Throws<ElementException>(() => Helpers.ThrowIfEquals(3, "equal", ShadowCastingMode.On, ShadowCastingMode.On)).Index);
		Assert.Equal(ShadowCastingMode.On, Helpers.ThrowIfEquals(0, "equal", ShadowCastingMode.On, ShadowCastingMode.Off));
		// Index 1 of a one-element array and a null array both throw ElementException; index 0
		// returns the element.
		Assert.Throws<ElementException>(() => Helpers.ThrowIfOutOfBounds(0, "bounds", new[] { "a" }, 1));
		Assert.Throws<ElementException>(() => Helpers.ThrowIfOutOfBounds<string>(0, "bounds", null, 0));
		Assert.Equal("a", Helpers.ThrowIfOutOfBounds(0, "bounds", new[] { "a" }, 0));
		Assert.Throws<ElementException>(() => Helpers.ThrowIfNull<string>(0, "null", null));
	}

	// A model holding ModelSkinController, with a child per name; the last child is inactive so that
	// the component added to it wakes only when it is set active.
	private static Transform[] Model(params string[] names)
	{
		var model = new GameObject("Model").WithComponent<ModelSkinController>();
		Transform[] children = names.Select(name => new GameObject(name).transform).ToArray();
		foreach (var child in children) child.parent = model.transform;
		children.Last().gameObject.SetActive(false);
		return children;
	}

	[Fact]
	public void InsertBonesAddsAfterThePathAndTakesThemOutOnDestroy()
	{
		// t holds Body, Other, a, b and the inactive New.
		Transform[] t = Model("Body", "Other", "a", "b", "New");
		var body = t[0].gameObject.AddComponent<SkinnedMeshRenderer>();
		var other = t[1].gameObject.AddComponent<SkinnedMeshRenderer>();
		body.bones = new[] { t[2], t[3] };
		other.bones = new[] { t[3] };
		// Added while inactive, so it wakes only after its fields are set below.
		var insertBones = t[4].gameObject.AddComponent<InsertBones>();
		insertBones.afterPath = "a";
		insertBones.rendererPaths.AddRange(new[] { "Body", "Other", "Missing" });
		insertBones.newBones.Add(t[4]);

		t[4].gameObject.SetActive(true);
		// Body had a and b, so New goes after a; Other has no a and keeps its bones, and the
		// Missing path gives no error.
		Assert.Equal(new[] { t[2], t[4], t[3] }, body.bones);
		Assert.Equal(new[] { t[3] }, other.bones);
		// Destroy calls OnDestroy on the woken component, which takes New out of Body's bones
		// again.
		Object.Destroy(t[4].gameObject);
		Assert.Equal(new[] { t[2], t[3] }, body.bones);
	}

	[Fact]
	public void AddDynamicCollidersGivesEveryBoneTheFoundColliders()
	{
		Transform[] t = Model("Colliders", "Bone");
		DynamicBoneCollider[] colliders = { t[0].gameObject.AddComponent<DynamicBoneCollider>(), t[0].gameObject.AddComponent<DynamicBoneCollider>() };
		DynamicBone[] bones = { t[1].gameObject.AddComponent<DynamicBone>(), t[1].gameObject.AddComponent<DynamicBone>() };
		// Missing finds nothing and is skipped; Colliders supplies both of its colliders.
		t[1].gameObject.AddComponent<AddDynamicColliders>().paths.AddRange(new[] { "Missing", "Colliders" });

		t[1].gameObject.SetActive(true);
		Assert.All(bones, bone => Assert.Equal(colliders, bone.m_Colliders));
	}
}
