// Stand-in for MonoMod's hook API: HookEndpointManager.Add detours a method by handing on to Lib.Harmony.
// It takes the shape the plugin calls: an instance method with no other parameters, hooked by
// (orig, self) => ..., where orig runs the original (or the hook added before this one).
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour { }

namespace MonoMod.RuntimeDetour.HookGen
{
	public static class HookEndpointManager
	{
		private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
		private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();
		// How many hooks the call running now has passed through.
		[ThreadStatic] private static int depth;

		public static void Add(MethodBase method, Delegate hook)
		{
			if (!hooks.TryGetValue(method, out var methodHooks))
			{
				hooks[method] = methodHooks = new List<Delegate>();
				harmony.Patch(method, new HarmonyMethod(typeof(HookEndpointManager), nameof(Prefix)));
			}
			methodHooks.Add(hook);
		}

		// Runs the newest hook not yet passed; once all are passed, lets the original run.
		private static bool Prefix(object __instance, MethodBase __originalMethod)
		{
			List<Delegate> methodHooks = hooks[__originalMethod];
			int passed = depth;
			if (passed == methodHooks.Count) return true;
			Action<object> orig = self =>
			{
				depth = passed + 1;
				try { __originalMethod.Invoke(self, null); }
				finally { depth = passed; }
			};
			methodHooks[methodHooks.Count - 1 - passed].DynamicInvoke(orig, __instance);
			return false;
		}
	}
}
