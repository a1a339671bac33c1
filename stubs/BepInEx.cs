// Stand-in for BepInEx, the plugin loader: the plugin attribute, the plugin base class and its logger.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public string Name { get; }
		/// <summary>
		/// Keeps only Name; the real BepInPlugin also holds GUID and Version.
		/// </summary>
		public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
	}

	public class BaseUnityPlugin : MonoBehaviour
	{
		protected ManualLogSource Logger { get; }
		protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		public string SourceName { get; }
		public ManualLogSource(string sourceName) { SourceName = sourceName; }
		public void LogWarning(object data) => Log("Warning", data);
		public void LogError(object data) => Log("Error", data);
		private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
	}
}
