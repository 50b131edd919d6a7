/*
 * Runs a fire damage-over-time effect on non-player characters. Its stack count only rises, up to
 * MaxStacks, and ResetTime renews its lifetime. Only the client that owns the character's ZDO
 * deals the ticks. That client also publishes an expiry time and a stack count to the ZDO through
 * Write, so other clients can show the burn. Stop pulls that expiry back to the present and sets
 * the stacks to zero.
 */
using UnityEngine;

namespace RenteNix.Test
{
    public sealed class EnergyWaveBurnStatus : StatusEffect
    {
        internal int Stacks = 0;
        internal int Ticks = 0;
        internal int LastTickStacks = 0;
        internal float LastTick = 0f;
        private float timer = 0f;
        private Character attacker;
        private ZNetView view;

        public override bool CanAdd(Character character)
        {
            return character && !(character is Player) && base.CanAdd(character);
        }

        public override void Setup(Character character)
        {
            // m_ttl is set before base.Setup, and again in ResetTime, so every application and
            // every refresh starts from the configured linger time.
            m_ttl = EnergyWave.BurnLinger.Value;
            base.Setup(character);
            view = character ? character.GetComponent<ZNetView>() : null;
            timer = EnergyWave.BurnInterval.Value;
            if (character is Player)
            {
                // A player target gets a near-zero lifetime, so the effect lapses at once. Write
                // also skips any lifetime of 0.05 seconds or less, so nothing is published for it.
                m_ttl = 0.01f;
                return;
            }
            if (Stacks < 1)
            {
                Stacks = 1;
            }
            Write();
            Plugin.instance.InfoLog("ENERGY_WAVE_BURN_START target=" + (character ? character.name : "none"));
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Stacks never drop here. Example: Stacks 2 with itemLevel 5 and MaxStacks 4 gives max
            // 5, which is clamped to 4.
            Stacks = Mathf.Clamp(Mathf.Max(Stacks, itemLevel), 1, EnergyWave.MaxStacks.Value);
            Write();
        }

        public override void ResetTime()
        {
            m_ttl = EnergyWave.BurnLinger.Value;
            base.ResetTime();
            Write();
        }

        public override void SetAttacker(Character a)
        {
            base.SetAttacker(a);
            attacker = a;
        }

        public override string GetIconText()
        {
            return "x" + Stacks;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Only the ZDO owner deals damage, so each tick is applied by one client.
            if (!m_character || !view || !view.IsValid() || !view.IsOwner() || m_character.IsDead())
            {
                return;
            }
            timer -= dt;
            if (timer > 0f)
            {
                return;
            }
            // Adding the interval, rather than resetting the timer, keeps the cadence when a frame
            // overshoots.
            timer += EnergyWave.BurnInterval.Value;
            // Example: 3 stacks at FirePerStack 2 deal 6 fire before resistances.
            float damage = Stacks * EnergyWave.FirePerStack.Value;
            if (damage <= 0f)
            {
                return;
            }
            HitData hit = new HitData();
            hit.m_point = m_character.GetCenterPoint();
            hit.m_hitType = HitData.HitType.Burning;
            hit.m_damage.m_fire = damage;
            HitData.DamageModifier modifier;
            hit.ApplyResistance(m_character.GetDamageModifiers(), out modifier);
            if (attacker)
            {
                hit.SetAttacker(attacker);
            }
            LastTick = hit.GetTotalDamage();
            LastTickStacks = Stacks;
            ++Ticks;
            m_character.ApplyDamage(hit, true, false, modifier);
        }

        public override void Stop()
        {
            base.Stop();
            if (view && view.IsValid() && view.IsOwner())
            {
                ZDO z = view.GetZDO();
                // A future expiry is pulled back to now, so other clients stop treating the target
                // as burning. An expiry already in the past is left unchanged.
                if (z.GetLong(EnergyWave.BurnUntilHash, 0L) > EnergyWave.Now)
                {
                    z.Set(EnergyWave.BurnUntilHash, EnergyWave.Now);
                }
                z.Set(EnergyWave.BurnStacksHash, 0);
            }
        }

        private void Write()
        {
            if (!view || !view.IsValid() || !view.IsOwner() || !ZNet.instance || m_ttl <= 0.05f)
            {
                return;
            }
            ZDO z = view.GetZDO();
            // Remaining seconds times 10,000,000 gives 100-nanosecond ticks. With m_ttl 5 and
            // m_time 2, the expiry is Now plus 30,000,000.
            z.Set(EnergyWave.BurnUntilHash, EnergyWave.Now + (long)((m_ttl - m_time) * System.TimeSpan.TicksPerSecond));
            z.Set(EnergyWave.BurnStacksHash, Stacks);
        }
    }
}
