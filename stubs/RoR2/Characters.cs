// Stand-in for the game's assembly (RoR2.dll): characters, money, prices, damage and the on-kill explosion.
// Plain types with the members the plugin looks up; the host or a test calls them as the game would.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    public class CharacterMaster : MonoBehaviour
    {
        private static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static ReadOnlyCollection<CharacterMaster> readOnlyInstancesList { get; } = instancesList.AsReadOnly();
        private uint _money;

        public uint money { get { return _money; } set { _money = value; } }
        public PlayerCharacterMasterController playerCharacterMasterController { get { return GetComponent<PlayerCharacterMasterController>(); } }

        public void GiveMoney(uint amount) { money = unchecked(money + amount); }

        private void OnEnable() { instancesList.Add(this); }
        private void OnDisable() { instancesList.Remove(this); }
    }

    public class PlayerCharacterMasterController : MonoBehaviour { }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public float difficultyCoefficient = 1f;

        /// <summary>baseCost × coefficient^1.25; past int range the game's runtime gives int.MinValue (.NET 10 would saturate).</summary>
        public int GetDifficultyScaledCost(int baseCost)
        {
            float cost = baseCost * (float)Math.Pow(difficultyCoefficient, 1.25);
            return cost >= -2147483648f && cost < 2147483648f ? (int)cost : int.MinValue;
        }

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public int cost;
        public int Networkcost { get { return cost; } set { cost = value; } }
    }

    public enum TeamIndex { None = -1, Neutral, Player, Monster }

    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex; }
    public class Deployable : MonoBehaviour { }

    public class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static ReadOnlyCollection<CharacterBody> readOnlyInstancesList { get; } = instancesList.AsReadOnly();
        public bool isPlayerControlled;
        /// <summary>How many of the on-kill explosion item the body carries.</summary>
        public int igniteOnKillCount;
        public readonly List<PickupIndex> items = new List<PickupIndex>();
        public float damage = 10f;

        public TeamComponent teamComponent { get { return GetComponent<TeamComponent>(); } }
        public HealthComponent healthComponent { get { return GetComponent<HealthComponent>(); } }

        public void RecalculateStats() { damage = 10f + items.Count; }

        public void OnInventoryChanged() { RecalculateStats(); }

        private void OnEnable() { instancesList.Add(this); }
        private void OnDisable() { instancesList.Remove(this); }
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public Vector3 position;
    }

    public class DamageReport
    {
        public DamageReport(DamageInfo damageInfo, HealthComponent victim)
        {
            this.damageInfo = damageInfo;
            victimBody = victim.body;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
        }

        public readonly DamageInfo damageInfo;
        public readonly CharacterBody victimBody;
        public readonly CharacterBody attackerBody;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;
        public bool alive { get { return health > 0f; } }
        public CharacterBody body { get { return GetComponent<CharacterBody>(); } }

        /// <summary>At 0 health the body dies: the death event runs, then the object is destroyed.</summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive) return;
            health -= damageInfo.damage;
            if (alive) return;
            if (GlobalEventManager.instance) GlobalEventManager.instance.OnCharacterDeath(new DamageReport(damageInfo, this));
            Object.Destroy(gameObject);
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;

        /// <summary>Reads through healthComponent, so a hurt box without one throws NullReferenceException.</summary>
        public bool SimpleColliderBlockFilter(Collider collider) { return healthComponent.alive && collider; }
    }

    public class AttackSpeedPerNearbyCollider : MonoBehaviour
    {
        public CharacterBody body;
        public int stacks;

        /// <summary>Reads through body, so a missing body throws NullReferenceException.</summary>
        public void ServerUpdateValuesFromInventory() { stacks = body.items.Count; }
    }

    public class DotController : MonoBehaviour
    {
        public static void InflictDot(GameObject victim, GameObject attacker, float duration, float damageMultiplier)
        {
            if (victim) (victim.GetComponent<DotController>() ?? victim.AddComponent<DotController>()).remaining = duration;
        }

        public float remaining;
    }

    public class BulletAttack
    {
        public GameObject owner;

        public void Fire() { }
    }

    public class BlastAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public TeamIndex teamIndex;

        /// <summary>Damages every body of another team within the radius.</summary>
        public void Fire()
        {
            foreach (var body in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
            {
                if (!body || (body.transform.position - position).sqrMagnitude > radius * radius) continue;
                var team = body.teamComponent;
                if (team && team.teamIndex == teamIndex) continue;
                var health = body.healthComponent;
                if (health) health.TakeDamage(new DamageInfo { attacker = attacker, inflictor = inflictor, damage = baseDamage, position = position });
            }
        }
    }

    public class OverlapAttack
    {
        public GameObject attacker;

        public bool Fire(List<HurtBox> hitResults) { return hitResults != null && hitResults.Count > 0; }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }

        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        /// <summary>A kill by a body carrying the on-kill item sets off the explosion.</summary>
        public void OnCharacterDeath(DamageReport damageReport)
        {
            var attacker = damageReport.attackerBody;
            if (!attacker || attacker.igniteOnKillCount <= 0) return;
            var team = attacker.teamComponent;
            ProcIgniteOnKill(damageReport, attacker.igniteOnKillCount, damageReport.victimBody, team ? team.teamIndex : TeamIndex.None);
        }

        /// <summary>The on-kill explosion: a blast around the victim, whose kills can explode again.</summary>
        public static void ProcIgniteOnKill(DamageReport damageReport, int igniteOnKillCount, CharacterBody victimBody, TeamIndex attackerTeamIndex)
        {
            new BlastAttack
            {
                attacker = damageReport.damageInfo.attacker,
                position = victimBody.transform.position,
                radius = 8f + 4f * igniteOnKillCount,
                baseDamage = 1.5f * igniteOnKillCount * (damageReport.attackerBody ? damageReport.attackerBody.damage : 1f),
                teamIndex = attackerTeamIndex,
            }.Fire();
        }
    }
}
