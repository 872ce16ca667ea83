// Stand-in for the game's assembly (RoR2.dll): pickups, directors, the teleporter, chat, orbs, projectiles and effects.
// Plain types with the members the plugin looks up; the host or a test calls them as the game would.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public struct PickupIndex
    {
        public PickupIndex(int value) { this.value = value; }
        public readonly int value;
    }

    /// <summary>An item drop in the air: it lands after a few ticks as a pickup and is gone.</summary>
    public class PickupDropletController : MonoBehaviour
    {
        public PickupIndex pickupIndex;
        private int ticks;

        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity)
        {
            var go = new GameObject("PickupDroplet");
            go.transform.position = position;
            go.AddComponent<Rigidbody>();
            go.AddComponent<PickupDropletController>().pickupIndex = pickupIndex;
        }

        private void Start() { }

        private void FixedUpdate()
        {
            // The droplet becomes a pickup after three physics ticks, wherever it is and whatever
            // it has hit. In the game, a droplet becomes a pickup when it collides with the
            // ground.
            if (++ticks < 3) return;
            var pickup = new GameObject("GenericPickup");
            pickup.transform.position = transform.position;
            pickup.AddComponent<GenericPickupController>().pickupIndex = pickupIndex;
            Object.Destroy(gameObject);
        }
    }

    public class GenericPickupController : MonoBehaviour
    {
        public PickupIndex pickupIndex;

        private void Start() { }

        public void AttemptGrant(CharacterBody body)
        {
            body.items.Add(pickupIndex);
            body.OnInventoryChanged();
            Object.Destroy(gameObject);
        }
    }

    public class MoneyPickup : MonoBehaviour { private void Start() { } }
    public class HealthPickup : MonoBehaviour { private void Start() { } }
    public class AmmoPickup : MonoBehaviour { private void Start() { } }
    public class BuffPickup : MonoBehaviour { private void Start() { } }
    public class GravitatePickup : MonoBehaviour { private void Start() { } }
    public class VelocityRandomOnStart : MonoBehaviour { private void Start() { } }

    /// <summary>A pull: every physics tick it looks for the bodies in its radius.</summary>
    public class RadialForce : MonoBehaviour
    {
        public float radius = 10f;
        public int inRange;

        private void Start() { }

        private void FixedUpdate()
        {
            inRange = 0;
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if ((body.transform.position - transform.position).sqrMagnitude <= radius * radius) inRange++;
        }
    }

    public class CombatDirector : MonoBehaviour
    {
        public float monsterCredit;

        /// <summary>
        /// Credit grows by one per simulated second, and each spawn attempt below costs a flat 1
        /// without choosing or creating any monster. The game's director picks spawn cards with
        /// their own costs and creates the monster.
        /// </summary>
        private void FixedUpdate() { monsterCredit += Time.fixedDeltaTime; }

        public bool AttemptSpawnOnTarget(Transform spawnTarget)
        {
            if (monsterCredit < 1f) return false;
            monsterCredit -= 1f;
            return true;
        }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        public bool isCharged;

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class SceneExitController : MonoBehaviour { }

    public abstract class ChatMessageBase
    {
        public abstract string ConstructChatString();
    }

    public static class Chat
    {
        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public override string ConstructChatString() { return baseToken; }
        }

        private static readonly List<string> log = new List<string>();
        public static ReadOnlyCollection<string> readOnlyLog { get; } = log.AsReadOnly();

        public static void SendBroadcastChat(ChatMessageBase message)
        {
            var text = message.ConstructChatString();
            log.Add(text);
            Debug.Log(text);
        }
    }

    public enum EffectIndex { Invalid = -1 }
    public class EffectData { public Vector3 origin; }
    public class EffectDef { public GameObject prefab; public string prefabName; }
    public class EffectComponent : MonoBehaviour { }

    public static class EffectCatalog
    {
        private static readonly List<EffectDef> defs = new List<EffectDef>();

        public static EffectDef GetEffectDef(EffectIndex effectIndex)
        {
            return effectIndex >= 0 && (int)effectIndex < defs.Count ? defs[(int)effectIndex] : null;
        }

        /// <summary>The stand-in's catalog is filled as prefabs are first spawned.</summary>
        internal static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
        {
            int i = defs.FindIndex(d => d.prefab == prefab);
            if (i < 0) { i = defs.Count; defs.Add(new EffectDef { prefab = prefab, prefabName = prefab.name }); }
            return (EffectIndex)i;
        }
    }

    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            SpawnEffect(EffectCatalog.FindEffectIndexFromPrefab(effectPrefab), effectData, transmit);
        }

        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            var def = EffectCatalog.GetEffectDef(effectIndex);
            if (def != null) Object.Instantiate(def.prefab, effectData == null ? Vector3.zero : effectData.origin);
        }
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public HurtBox target;
        public float duration = 1f;
        internal float age;
    }

    public class LightningOrb : Orb
    {
        public enum LightningType { Ukulele, Tesla, BFG, HuntressGlaive, Loader }
        public LightningType lightningType;
    }

    public class BounceOrb : Orb { }
    public class VoidLightningOrb : Orb { }
    public class MissileVoidOrb : Orb { }
    public class SimpleLightningStrikeOrb : Orb { }

    public class OrbManager : MonoBehaviour
    {
        public static OrbManager instance { get; private set; }
        private readonly List<Orb> travelingOrbs = new List<Orb>();

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }

        public void AddOrb(Orb orb) { travelingOrbs.Add(orb); }

        /// <summary>Orbs whose duration is over have arrived and are removed.</summary>
        private void FixedUpdate()
        {
            // Arrival here only removes the orb, and no arrival effect runs. In the game, an orb
            // does its work when it arrives.
            for (int i = travelingOrbs.Count - 1; i >= 0; i--)
                if ((travelingOrbs[i].age += Time.fixedDeltaTime) >= travelingOrbs[i].duration) travelingOrbs.RemoveAt(i);
        }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public GameObject owner;
        public float damage;
    }

    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance { get; private set; }

        private void Awake() { instance = this; }
        private void OnDestroy() { if (instance == this) instance = null; }

        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            if (NetworkServer.active) FireProjectileServer(fireProjectileInfo, null, 0, 0.0);
        }

        public void FireProjectileServer(FireProjectileInfo fireProjectileInfo, NetworkConnection clientAuthorityOwner, ushort predictionId, double fastForwardTime)
        {
            var go = Object.Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position);
            var controller = go.GetComponent<ProjectileController>();
            if (controller) controller.owner = fireProjectileInfo.owner;
        }
    }

    /// <summary>A projectile in flight; it ends itself after its lifetime.</summary>
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public float lifetime = 5f;
        private float age;

        private void Start() { }

        private void FixedUpdate()
        {
            if ((age += Time.fixedDeltaTime) >= lifetime) Object.Destroy(gameObject);
        }
    }

    /// <summary>A projectile that spawns an ally where it lands.</summary>
    public class ProjectileSpawnMaster : MonoBehaviour { }
}
