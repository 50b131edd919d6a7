// Stand-in for BepInEx: the plug-in base class, its attributes, logging, paths and config files.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour { }
    [AttributeUsage(AttributeTargets.Class)] public class BepInPlugin : Attribute { public BepInPlugin(string guid, string name, string version) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class BepInDependency : Attribute { public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 } public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { } }
}
namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase { }
    public sealed class ConfigEntry<T> : ConfigEntryBase { }
}
namespace BepInEx.Bootstrap { public static class Chainloader { } }
namespace BepInEx.Logging { public class ManualLogSource { } }
