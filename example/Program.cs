// The start: plays the host's part. BepInEx adds the plugin to a GameObject, the game fills the body
// catalog with Bandit2Body and makes it available, then loads a language; this prints what came of it.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RustyGearsSkin;
using UnityEngine;

public static class Program
{
	public static void Main()
	{
		// Missing tokens print as themselves, since GetLocalizedStringByToken falls back to the
		// token.
		var language = new Language(new Dictionary<string, string> { ["BANDIT2_DEFAULT_SKIN_NAME"] = "Default" });
		GameObject body = BuildBandit2Body();
		Start(language, body);

		SkinDef[] skins = Skins(body);
		Console.WriteLine("Bandit2Body skins: " + string.Join(", ", skins.Select(s => s.name)));
		// The plugin's skin is appended after the default one, so it is taken last; with nothing
		// added this would be skinBandit2Default, whose skinDefParams is unset.
		SkinDef skin = skins.Last();
		SkinDefParams skinParams = skin.skinDefParams;
		Console.WriteLine($"Name token: {skin.nameToken} = {language.GetLocalizedStringByToken(skin.nameToken)}");
		Console.WriteLine("Base skin: " + skin.baseSkins[0].name);
		foreach (var activation in skinParams.gameObjectActivations)
		{
			// Anything that does not spawn a prefab is printed as hidden; shouldActivate is not
			// read.
			Console.WriteLine(activation.spawnPrefabOnModelObject
				? $"Spawns {activation.prefab.name} on {activation.gameObject.name} at {activation.localPosition}, rotation {activation.localRotation}, scale {activation.localScale}"
				: $"Hides {activation.gameObject.name}");
		}
		CharacterModel.RendererInfo rendererInfo = skinParams.rendererInfos[0];
		Console.WriteLine($"Renderer {rendererInfo.renderer.name}: {rendererInfo.defaultMaterial.name} with {rendererInfo.defaultMaterial.shader.name}");
		Console.WriteLine($"Mesh replacement on {skinParams.meshReplacements[0].renderer.name}: {skinParams.meshReplacements[0].mesh.name}");
	}

	/// <summary>
	/// Order matters here. AddComponent on an active GameObject wakes the plugin at once. The
	/// catalog is filled before MakeAvailable runs the queued CallWhenAvailable callbacks.
	/// LoadStrings comes last and clears tokens set earlier.
	/// </summary>
	public static void Start(Language language, params GameObject[] bodyPrefabs)
	{
		new GameObject("BepInEx_Manager").AddComponent<RustyGearsSkinPlugin>();
		BodyCatalog.SetBodyPrefabs(bodyPrefabs);
		BodyCatalog.availability.MakeAvailable();
		language.LoadStrings();
	}

	/// <summary>
	/// Returns the controller's own skins array, so an array replaced later shows up on the next
	/// call.
	/// </summary>
	public static SkinDef[] Skins(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins;

	// Bandit2Body as the game has it: a ModelLocator whose model holds the skin controller, the renderers and the bones.
	public static GameObject BuildBandit2Body()
	{
		var body = new GameObject("Bandit2Body");
		GameObject model = Child(body, "mdlBandit2");
		// The locator points at the mdlBandit2 child, which carries the skin controller, the
		// renderers and the bones.
		body.AddComponent<ModelLocator>().modelTransform = model.transform;
		SkinDef defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
		defaultSkin.name = "skinBandit2Default";
		model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
		foreach (var mesh in new[] { "Bandit2BodyMesh", "Bandit2HatMesh", "Bandit2ArmsMesh", "Bandit2CoatMesh", "Bandit2AccessoriesMesh" })
		{
			Child(model, mesh).AddComponent<SkinnedMeshRenderer>();
		}
		GameObject bone = model;
		// Each bone becomes a child of the one before, so toe.r ends up eight levels below the
		// model.
		foreach (var boneName in "BanditArmature/ROOT/base/pelvis/thigh.r/calf.r/foot.r/toe.r".Split('/'))
		{
			bone = Child(bone, boneName);
		}
		return body;
	}

	private static GameObject Child(GameObject parent, string name)
	{
		var child = new GameObject(name);
		child.transform.parent = parent.transform;
		return child;
	}
}
