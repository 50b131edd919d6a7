// Stand-in for the game's characters, items, combat, status effects and AI (global namespace, as the
// plug-in uses them): a plain simulation, not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour { }
public class Humanoid : Character { }
public class Player : Humanoid { }
public class HitData { }
public class ItemDrop : MonoBehaviour { public class ItemData { } }
public class Inventory { }
public class StatusEffect : ScriptableObject { }
public class SE_Stats : StatusEffect { }
public class SE_Frost : StatusEffect { }
public class SEMan { }
public class EffectList { }
public class BaseAI : MonoBehaviour { }
public class MonsterAI : BaseAI { }
public class Projectile : MonoBehaviour { }
public class CharacterAnimEvent : MonoBehaviour { }
public class ZSyncAnimation : MonoBehaviour { }
public interface IDestructible { }
public enum DestructibleType { None }
public class WearNTear : MonoBehaviour { }
public interface Hoverable { }
public interface Interactable { }
