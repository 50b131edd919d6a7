// Stand-in for the game's network, world, scene, menus, HUD and console (global namespace, as the
// plug-in uses them): one local server, not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour { }
public class ZNetView : MonoBehaviour { }
public class ZDO { }
public struct ZDOID { }
public class ZPackage { }
public class ZRoutedRpc { }
public class Container : MonoBehaviour { }
public class InventoryGrid : MonoBehaviour { }
public class InventoryGui : MonoBehaviour { }
public class EnemyHud : MonoBehaviour { }
public class HotkeyBar : MonoBehaviour { }
public class GameCamera : MonoBehaviour { }
public class Heightmap : MonoBehaviour { }
public class EnvSetup { }
public struct Vector2i { }
