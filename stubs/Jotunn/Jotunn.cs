// Stand-in for Jotunn: commands, prefab, item, piece and status effect registration into the game's
// stand-in ObjectDB and ZNetScene.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn { public static class Main { public const string ModGuid = "com.jotunn.jotunn"; } public static class Logger { } }
namespace Jotunn.Configs { public class ItemConfig { } }
namespace Jotunn.Entities { public abstract class ConsoleCommand { } public class CustomItem { } }
namespace Jotunn.Managers { public class PrefabManager { } public class ItemManager { } public class CommandManager { } public class PieceManager { } public static class GUIManager { } }
namespace Jotunn.Utils { public static class ConfigManagerUtils { } }
namespace Jotunn.Extensions { public static class ObjectExtensions { } }
namespace Jotunn.GUI { public static class GUIUtils { } }
