/*
 * A status effect that passes its Factor to ApplyModifier on every hit its bearer takes.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace RenteNix.Test {
public sealed class BeaconTestModifier : StatusEffect { public float Factor=1; public override void OnDamaged(HitData hit,Character attacker){hit.ApplyModifier(Factor);} }
}
