// Stand-in for the game's characters (RoR2.dll): masters, bodies, teams, minion ownership,
// inventories and summoning, as plain components. Not the real game.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral,
        Player,
        Monster,
        Lunar,
        Void
    }

    public class CharacterMaster : MonoBehaviour
    {
        public static event Action<CharacterMaster> onStartGlobal;

        public TeamIndex teamIndex;
        public GameObject bodyPrefab;
        private CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();

        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody() => body;

        // A master always carries an inventory and a minion ownership.
        private void Awake()
        {
            gameObject.AddComponent<Inventory>();
            gameObject.AddComponent<MinionOwnership>();
        }

        private void Start()
        {
            onStartGlobal?.Invoke(this);
        }

        // Spawns the master's body, named after its body prefab, on the master's team.
        public CharacterBody SpawnBody()
        {
            GameObject bodyObject = new GameObject(bodyPrefab != null ? bodyPrefab.name + "(Clone)" : name + "Body");
            bodyObject.AddComponent<TeamComponent>().teamIndex = teamIndex;
            bodyObject.AddComponent<HealthComponent>();
            body = bodyObject.AddComponent<CharacterBody>();
            body.master = this;
            return body;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0,
            Devotion = 1u << 13,
            Drone = 1u << 22,
            Turret = 1u << 25
        }

        public BodyFlags bodyFlags;
        public CharacterMaster master;

        public TeamComponent teamComponent => GetComponent<TeamComponent>();

        // Base class of the behaviours that items add to a body.
        public class ItemBehavior : MonoBehaviour
        {
            public CharacterBody body;
            public int stack;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body => GetComponent<CharacterBody>();
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
    }

    public class MinionOwnership : MonoBehaviour
    {
        public static event Action<MinionOwnership> onMinionOwnerChangedGlobal;

        public CharacterMaster ownerMaster { get; private set; }

        public void SetOwner(CharacterMaster newOwnerMaster)
        {
            ownerMaster = newOwnerMaster;
            onMinionOwnerChangedGlobal?.Invoke(this);
        }
    }

    public class Inventory : MonoBehaviour
    {
        public static event Action<Inventory> onInventoryChangedGlobal;

        private readonly Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();

        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

        public int GetItemCountPermanent(ItemIndex itemIndex)
        {
            return items.TryGetValue(itemIndex, out int count) ? count : 0;
        }

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None || count <= 0)
            {
                return;
            }
            items[itemIndex] = GetItemCountPermanent(itemIndex) + count;
            onInventoryChangedGlobal?.Invoke(this);
        }

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            int held = GetItemCountPermanent(itemIndex);
            if (held <= 0 || count <= 0)
            {
                return;
            }
            if (count >= held)
            {
                items.Remove(itemIndex);
            }
            else
            {
                items[itemIndex] = held - count;
            }
            onInventoryChangedGlobal?.Invoke(this);
        }

        public void SetEquipmentIndex(EquipmentIndex equipmentIndex)
        {
            if (currentEquipmentIndex == equipmentIndex)
            {
                return;
            }
            currentEquipmentIndex = equipmentIndex;
            onInventoryChangedGlobal?.Invoke(this);
        }
    }

    // Spawns a master named after its prefab, on the summoner's team and owned by the summoner
    // body's master.
    public class MasterSummon
    {
        public GameObject masterPrefab;
        public GameObject summonerBodyObject;

        public CharacterMaster Perform()
        {
            if (masterPrefab == null)
            {
                return null;
            }
            CharacterMaster master = new GameObject(masterPrefab.name + "(Clone)").AddComponent<CharacterMaster>();
            CharacterBody summonerBody = summonerBodyObject != null ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            if (summonerBody != null && summonerBody.master != null)
            {
                master.teamIndex = summonerBody.master.teamIndex;
                master.minionOwnership.SetOwner(summonerBody.master);
            }
            return master;
        }
    }
}
