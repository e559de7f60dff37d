// Weapon slot: Kelvin takes a weapon from the give bag, holds its model in his
// hand and hands it back when asked.
using System;
using System.Collections.Generic;
using System.Linq;
using BelneTro.SotfCommon;
using BepInEx.Logging;
using Endnight.Types;
using HarmonyLib;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using Sons.Gameplay;
using Sons.Inventory;
using Sons.Items.Core;
using Sons.Weapon;
using Sons.Gameplay.GrabBag;
using Sons.Player;
using TheForest.Utils;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace KelvinFights;

internal static class WeaponSlot
{
    static List<int> _weaponIds;
    const string HandBone = "RightHandWeapon";
    const int NoItem = -1;

    static GrabBagController _bag;
    static List<GrabBagCategory> _autoPages;
    static List<GrabBagCategory> _pages;
    static HashSet<int> _greyIds;
    static List<GrabBagLayoutItemGroup> _hide;
    static bool _givingToKelvin;

    /// <summary>
    /// One held weapon per Kelvin, keyed by his native pointer. Reset does not clear it.
    /// </summary>
    static readonly Dictionary<IntPtr, Held> ByKelvin = new();
    static readonly Hands Hands = new();

    /// <summary>
    /// Item and frame of the last guest give or request seen on the host. FromGuest counts it only
    /// within that same frame, so an entry from an earlier frame never marks a later request as a
    /// guest's.
    /// </summary>
    static (int Item, int Frame) _guestItem = (NoItem, -1);

    /// <summary>
    /// Models shown on a guest's machine, kept apart so the host's store and Hands are never
    /// touched for them.
    /// </summary>
    static readonly Dictionary<IntPtr, Held> GuestModels = new();
    /// <summary>
    /// The clip found for each item id, null included.
    /// </summary>
    static readonly Dictionary<int, string> GripClips = new();

    sealed class Held
    {
        public int ItemId;
        public GameObject Model;
        public Robby Robby;
        /// <summary>
        /// Set by Show once Place has run. WeaponEnd waits for it.
        /// </summary>
        public bool Placed;
        public bool HasEnd;
        public Vector3 EndLocal;
        /// <summary>How long the weapon is along its own length, in metres. -1 not measured yet.</summary>
        public float Length = -1f;
        /// <summary>When the weapon's far end was last looked for, -1 not yet.</summary>
        public float EndTriedAt = -1f;
    }

    /// <summary>
    /// Forgets what was read from the item database and the give bag.
    /// </summary>
    internal static void Reset()
    {
        // Everything read from the database and the bag is read again on next use.
        _weaponIds = null;
        _autoPages = null;
        _greyIds = null;
        _pages = null;
        _hide = null;
    }

    /// <summary>
    /// The item a Kelvin is holding, -1 for nothing.
    /// </summary>
    internal static int HeldItem(VailActor kelvin) =>
        Hands.Held(kelvin.Pointer.ToInt64());

    internal static bool Holds(VailActor kelvin) =>
        kelvin != null && (HeldItem(kelvin) != NoItem || GuestModels.ContainsKey(kelvin.Pointer));

    internal static GameObject HeldModel(VailActor kelvin) =>
        ByKelvin.TryGetValue(kelvin.Pointer, out Held held) ? held.Model : null;

    /// <summary>
    /// How long the weapon he is holding is, in metres: the largest side of its meshes'
    /// bounds in the world's scale, measured once. 0 when he holds no model.
    /// </summary>
    internal static float WeaponLength(VailActor kelvin)
    {
        if (!ByKelvin.TryGetValue(kelvin.Pointer, out Held held) || held.Model == null)
        {
            return 0f;
        }

        // Measured once, a result of 0 included. A model with no active mesh stays 0.
        if (held.Length >= 0f)
        {
            return held.Length;
        }

        GameObject model = held.Model;
        float far = 0f;

        foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))
        {
            // activeSelf is the object's own flag, so a mesh under an inactive parent still
            // counts.
            if (filter.sharedMesh == null || !filter.gameObject.activeSelf)
            {
                continue;
            }

            // Example: bounds (0.1, 1.2, 0.05) at lossyScale 0.5 give a largest side of 0.6 m.
            Vector3 size = Vector3.Scale(filter.sharedMesh.bounds.size, filter.transform.lossyScale);
            far = Math.Max(far, Math.Max(size.x, Math.Max(size.y, size.z)));
        }

        held.Length = far;

        if (ModLog.Full)
        {
            ModLog.Trace($"{ActionLog.Who(kelvin)}'s weapon {model.name}: {far:0.00} m long, its blows reach that much past his hand");
        }

        return far;
    }

    /// <summary>
    /// The far tip of the weapon he is holding, in the world: of the eight corners of
    /// its meshes' bounds, the one farthest from his hand. Looked for at most once a
    /// second until found.
    /// </summary>
    internal static bool WeaponEnd(VailActor kelvin, out Vector3 end)
    {
        end = default;

        if (!ByKelvin.TryGetValue(kelvin.Pointer, out Held held) || held.Model == null || !held.Placed)
        {
            return false;
        }

        Transform hand = held.Model.transform.parent;

        if (hand == null)
        {
            return false;
        }

        // EndTriedAt starts at -1, so the first look always runs. After a miss, it is tried again
        // at most once a second.
        if (!held.HasEnd && Time.time - held.EndTriedAt >= 1f)
        {
            held.EndTriedAt = Time.time;
            // Any corner's squared distance is at least 0, so HasEnd stays false only when no
            // active mesh was found.
            float far = -1f;

            foreach (MeshFilter filter in held.Model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null || !filter.gameObject.activeSelf)
                {
                    continue;
                }

                Bounds bounds = filter.sharedMesh.bounds;

                // The bits of corner pick the sign on each axis: bit 0 for x, bit 1 for y, bit 2
                // for z. Corner 5 is (+x, -y, +z).
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));

                    Vector3 world = filter.transform.TransformPoint(local);
                    // Squared distances are enough to compare. The root is taken only for the log.
                    float distance = (world - hand.position).sqrMagnitude;

                    if (distance > far)
                    {
                        far = distance;
                        // Kept in the hand's space so the end follows the hand as it moves.
                        held.EndLocal = hand.InverseTransformPoint(world);
                    }
                }
            }

            held.HasEnd = far >= 0f;

            if (held.HasEnd)
            {
                ModLog.Trace($"{ActionLog.Who(kelvin)}'s weapon {held.Model.name}: its blows start at its far end, {Mathf.Sqrt(far):0.00} m from his hand");
            }
        }

        if (!held.HasEnd)
        {
            return false;
        }

        end = hand.TransformPoint(held.EndLocal);
        return true;
    }

    /// <summary>
    /// The give bag pages offered for Kelvin: the configured ones, or, when chosen
    /// automatically, the bag's pages holding something he can fight with (read once
    /// from the bag, the usual weapon pages until the bag is known).
    /// </summary>
    static IEnumerable<GrabBagCategory> Pages()
    {
        if (!Plugin.GivePagesAuto)
        {
            return Plugin.GivePages.Where(page => KelvinFights.Logic.Hands.IsKelvinPage(page.ToString()));
        }

        // The automatic list is reused only while the bag is known. A fallback answer is not
        // cached, so a later call reads the bag again.
        if (_autoPages != null && _bag != null)
        {
            return _autoPages;
        }

        try
        {
            GrabBagController bag = _bag;

            if (bag == null || bag._categoryGroups == null)
            {
                ModLog.Trace("Give bag not found yet: its usual weapon pages are offered");
                return Plugin.GivePagesFallback;
            }

            _autoPages = new List<GrabBagCategory>();

            for (int i = 0; i < bag._categoryGroups.Count; i++)
            {
                GrabBagController.GrabBagCategoryGroup group = bag._categoryGroups[i];

                // Several groups can share a page, and each page is added once.
                if (group?._layoutItemGroups == null || _autoPages.Contains(group._categoryType))
                {
                    continue;
                }

                if (!KelvinFights.Logic.Hands.IsKelvinPage(group._categoryType.ToString()))
                {
                    continue;
                }

                for (int k = 0; k < group._layoutItemGroups.Count; k++)
                {
                    GrabBagLayoutItemGroup place = group._layoutItemGroups[k];

                    if (place != null && Accepts(place.ItemId))
                    {
                        _autoPages.Add(group._categoryType);
                        break;
                    }
                }
            }

            if (ModLog.Full)
            {
                ModLog.Trace("Give bag pages with something Kelvin can fight with: " + string.Join(", ", _autoPages));
            }

            return _autoPages;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Give bag pages not read, its usual weapon pages are offered: {e.Message}");
            return Plugin.GivePagesFallback;
        }
    }

    /// <summary>
    /// The items Kelvin cannot fight with, on the bag's pages other than <paramref name="own"/>:
    /// refused at the click, and those on the pages added for him kept to be hidden.
    /// Worked out once.
    /// </summary>
    static void GreyIds(HashSet<GrabBagCategory> own)
    {
        if (_greyIds != null)
        {
            return;
        }

        _greyIds = new HashSet<int>();
        _hide = new List<GrabBagLayoutItemGroup>();

        try
        {
            GrabBagController bag = _bag;

            // Left null so the next call tries again once the bag is there.
            if (bag == null || bag._categoryGroups == null)
            {
                _greyIds = null;
                return;
            }

            for (int i = 0; i < bag._categoryGroups.Count; i++)
            {
                GrabBagController.GrabBagCategoryGroup group = bag._categoryGroups[i];

                if (group?._layoutItemGroups == null || own.Contains(group._categoryType))
                {
                    continue;
                }

                for (int k = 0; k < group._layoutItemGroups.Count; k++)
                {
                    GrabBagLayoutItemGroup place = group._layoutItemGroups[k];

                    if (place == null || Accepts(place.ItemId))
                    {
                        continue;
                    }

                    _greyIds.Add(place.ItemId);

                    // Hidden places are only found on pages already set in _pages, so those must
                    // be chosen before this runs.
                    if (_pages != null && _pages.Contains(group._categoryType))
                    {
                        _hide.Add(place);
                    }
                }
            }

            Plugin.Logger.LogInfo($"Give bag for Kelvin: {_hide.Count} of the game's places hidden on the pages added for him ({_greyIds.Count} kinds of items he cannot fight with, refused at the click too)");
        }
        catch (Exception e)
        {
            // Null again so nothing is refused at the click, and a later call works it out anew.
            _greyIds = null;
            _hide = null;
            Plugin.Logger.LogError($"Give bag sorting not worked out, everything on his pages stays offered: {e.Message}");
        }
    }

    /// <returns>True if he took the item.</returns>
    static bool Give(NpcItemManager manager, VailActor kelvin, ItemInstance item, out ItemInstance returned)
    {
        returned = null;
        int itemId = ItemIdOf(item);

        try
        {
            // The same item again is refused before his store is touched.
            if (ByKelvin.TryGetValue(kelvin.Pointer, out Held held) && held.ItemId == itemId)
            {
                Plugin.Logger.LogInfo($"{Who(kelvin)} already holds item {itemId}: refused, the giver keeps it");
                return false;
            }

            ItemInstanceManager store = StoreOf(kelvin);

            if (store == null)
            {
                store = manager.gameObject.AddComponent<ItemInstanceManager>();
                manager._actorItems[kelvin.UniqueId] = store;
            }

            // The new item goes into his store before the old one leaves, so a refused add leaves
            // his store and hand as they were.
            if (!store.TryAddItem(item, false))
            {
                Plugin.Logger.LogWarning($"{Who(kelvin)}: item {itemId} refused by his store, the giver keeps it");
                return false;
            }

            if (ByKelvin.TryGetValue(kelvin.Pointer, out Held previous))
            {
                // The very instance is handed back when the store has it. When only a pile of that
                // id is there, one of the pile is removed and a fresh instance is returned.
                returned = store.GetSingleInstance(previous.ItemId);

                // let go of this very instance, or else of one of the pile
                if (returned == null || !store.TryRemoveItem(returned))
                {
                    store.RemoveItems(previous.ItemId, 1, false);
                }

                returned ??= new ItemInstance(previous.ItemId);

                if (ModLog.Full)
                {
                    ModLog.Trace($"{Who(kelvin)} hands item {previous.ItemId} back for item {itemId}");
                }

                Drop(kelvin, previous);
            }

            Hold(kelvin, itemId);
            Kelvins.ShowDemo(kelvin, Kelvins.StyleOf(kelvin), false);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"{Who(kelvin)}: item {itemId} not given: {e}");
            return false;
        }
    }

    /// <summary>
    /// Takes his weapon back and gives it to whoever asked: into the local inventory when
    /// the local player asked and it takes it, otherwise a pickup on the ground.
    /// </summary>
    internal static void HandBack(VailActor kelvin, Transform asker)
    {
        if (!ByKelvin.TryGetValue(kelvin.Pointer, out Held held))
        {
            return;
        }

        ItemInstanceManager store = StoreOf(kelvin);
        // With no instance in his store, a fresh one of the same item is handed back.
        ItemInstance item = store?.GetSingleInstance(held.ItemId) ?? new ItemInstance(held.ItemId);

        if (store != null && !store.TryRemoveItem(item))
        {
            store.RemoveItems(held.ItemId, 1, false);
        }

        Drop(kelvin, held);
        ToPlayer(kelvin, item, asker);
    }

    /// <summary>
    /// <i>asker</i> null, or the local player, gets the item in the local inventory;
    /// anyone else, or a full inventory, gets it dropped at his feet.
    /// </summary>
    static void ToPlayer(VailActor kelvin, ItemInstance item, Transform asker)
    {
        int itemId = ItemIdOf(item);
        // The give menu passes null, which counts as the local player.
        bool mine = asker == null || (LocalPlayer.Transform != null && asker.Pointer == LocalPlayer.Transform.Pointer);

        try
        {
            if (mine && LocalPlayer.Inventory != null && LocalPlayer.Inventory.AddItem(itemId, 1, true, false, item))
            {
                Plugin.Logger.LogInfo($"{Who(kelvin)} gives item {itemId} back: into your inventory");
                return;
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"{Who(kelvin)}: item {itemId} not added to the inventory, dropped instead: {e.Message}");
        }

        // Another player's item is dropped at that player, the local player's at his feet.
        bool dropped = DropItem(kelvin, itemId, mine ? null : asker);
        Plugin.Logger.LogInfo($"{Who(kelvin)} gives item {itemId} back: {(dropped ? (mine ? "your inventory refused it, on the ground" : "at the guest's feet") : "NOT dropped (no pickup model): kept in his store")}");

        // Dropping failed after he let go, so the item sits in his store without a model. Restore
        // puts it back in his hand the next time he is attached or the stores load.
        if (!dropped)
        {
            // not lost: the item goes back into his store
            ItemInstanceManager store = StoreOf(kelvin);
            store?.TryAddItem(item, false);
        }
    }

    static int ItemIdOf(ItemInstance item) =>
        item?.Data != null ? item.Data.Id : NoItem;

    static bool FromGuest(int itemId) =>
        _guestItem.Item == itemId && _guestItem.Frame == Time.frameCount;

    /// <summary>
    /// Puts back in his hand a weapon his store still holds, as after loading a saved game.
    /// One in hand at a time: the first weapon found in the store.
    /// </summary>
    static void Restore(VailActor kelvin)
    {
        try
        {
            // One held weapon per Kelvin, and an existing hand is left alone.
            if (!Plugin.Enabled.Value || ByKelvin.ContainsKey(kelvin.Pointer))
            {
                return;
            }

            ItemInstanceManager store = StoreOf(kelvin);

            if (store == null)
            {
                return;
            }

            // The first weapon in item database order wins.
            foreach (int itemId in WeaponIds())
            {
                if (store.GetItemCount(itemId) <= 0)
                {
                    continue;
                }

                Hold(kelvin, itemId);
                if (ModLog.Full)    { ModLog.Trace($"{Who(kelvin)}: item {itemId} back in his hand from the saved game"); }

                // A Kelvin already dead when loaded does not keep his weapon. It falls where the
                // model is.
                if (kelvin.IsDead())
                {
                    DropOnGround(kelvin, ByKelvin[kelvin.Pointer], "died");
                }

                return;
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"{kelvin.name}: weapon not restored from the saved game: {e}");
        }
    }

    /// <summary>
    /// The held item leaves his store and his hand and lies on the ground, for when it cannot stay in his hand.
    /// </summary>
    static void DropOnGround(VailActor kelvin, Held held, string why)
    {
        // His store loses the item only once a pickup exists. Without a pickup model the item
        // stays in his store and hand, so it is neither lost nor doubled.
        if (!DropItem(kelvin, held.ItemId, held.Model != null ? held.Model.transform : null))
        {
            return;
        }

        // Removed after the pickup is made, so the pickup stands in for it.
        StoreOf(kelvin)?.RemoveItems(held.ItemId, 1, false);

        if (ModLog.Full)    { ModLog.Trace($"{Who(kelvin)} {why}: item {held.ItemId} dropped on the ground"); }

        Drop(kelvin, held);
    }

    /// <summary>
    /// Puts an item in the world as a pickup, at <paramref name="at"/> or else at the Kelvin.
    /// False when the item has no pickup model or dropping failed.
    /// </summary>
    static bool DropItem(VailActor kelvin, int itemId, Transform at = null)
    {
        try
        {
            ItemData item = ItemDatabaseManager.ItemById(itemId);
            Transform prefab = item != null ? item.PickupPrefab : null;

            if (prefab == null)
            {
                Plugin.Logger.LogWarning($"{Who(kelvin)}: item {itemId} has no pickup model, not dropped");
                return false;
            }

            if (at == null)
            {
                at = kelvin.transform;
            }

            VailActor.InstantiateDroppedItem(prefab.gameObject, at.position, at.rotation);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"{Who(kelvin)}: item {itemId} not dropped: {e}");
            return false;
        }
    }

    static ItemInstanceManager StoreOf(VailActor kelvin)
    {
        NpcItemManager npcItems;

        if (!NpcItemManager.TryGetInstance(out npcItems) || npcItems._actorItems == null)    { return null; }
        ItemInstanceManager store;
        return npcItems._actorItems.TryGetValue(kelvin.UniqueId, out store) ? store : null;
    }

    // Which items Kelvin takes: those whose name gives a style that has a reach,
    // and that are of an accepted type or have a held model.
    static bool Accepts(int itemId)
    {
        ItemData item = ItemDatabaseManager.ItemById(itemId);

        if (item == null)
        {
            return false;
        }

        string style = KelvinFights.Logic.ArmedStyles.For(item.Name, Plugin.ArmedStyleMap);
        if (style == null || Plugin.Strikes.Reach(style) <= 0f)    { return false; }
        // Both rules must hold: a style with reach, and an accepted type or a held model.
        return (item.Type & Plugin.AcceptedTypes) != 0 || item._heldPrefab != null;
    }

    /// <summary>
    /// Every item Kelvin can hold, read from the game's item database the first time
    /// it is asked for once the database is there.
    /// </summary>
    static List<int> WeaponIds()
    {
        if (_weaponIds != null)
        {
            return _weaponIds;
        }

        // The empty list is not cached, so the database is read as soon as it is there.
        if (ItemDatabaseManager._instance == null)
        {
            return new List<int>();
        }

        List<int> ids = new();
        Il2CppSystem.Collections.Generic.List<ItemData> items = ItemDatabaseManager.Items;

        for (int i = 0; i < items.Count; i++)
        {
            if (Accepts(items[i].Id))
            {
                ids.Add(items[i].Id);
            }
        }

        return _weaponIds = ids;
    }

    static void Hold(VailActor kelvin, int itemId)
    {
        // Recorded even when no model could be made, so he holds the item without showing it.
        Held held = new() { ItemId = itemId, Model = MakeModel(kelvin, itemId), Robby = Kelvins.RobbyOf(kelvin) };
        ByKelvin[kelvin.Pointer] = held;

        // Hands is keyed by the same pointer as a long. Drop clears both, and they must stay in
        // step.
        Hands.Give(kelvin.Pointer.ToInt64(), itemId);

        if (ModLog.Full)
        {
            ModLog.Trace($"{Who(kelvin)} holds item {itemId} (model: {(held.Model != null ? held.Model.name : "none")})");
        }

        ItemData holding = ItemDatabaseManager.ItemById(itemId);

        if (holding != null)
        {
            string style = KelvinFights.Logic.ArmedStyles.For(holding.Name, Plugin.ArmedStyleMap);
            Plugin.Logger.LogInfo($"{Who(kelvin)} holds {holding.Name} (item {itemId}): {FightDriver.Armed(kelvin, holding, style != null && Plugin.Strikes.Reach(style) > 0f ? style : null)}");
        }

        GuestView.Weapon(kelvin, itemId);
    }

    static void Drop(VailActor kelvin, Held held)
    {
        // Told before the model goes.
        RangedFire.Forget(held.Model, held.ItemId);

        if (held.Model != null)
        {
            UnityEngine.Object.Destroy(held.Model);
        }

        ByKelvin.Remove(kelvin.Pointer);
        Hands.Forget(kelvin.Pointer.ToInt64());

        if (ModLog.Full)    { ModLog.Trace($"{Who(kelvin)} no longer holds item {held.ItemId}"); }
        // Guests are told his hand is empty.
        GuestView.Weapon(kelvin, NoItem);
    }

    /// <summary>
    /// What the host says Kelvin holds, shown on a guest's machine.
    /// </summary>
    internal static void ShowOnGuest(VailActor kelvin, int itemId)
    {
        GuestModels.TryGetValue(kelvin.Pointer, out Held current);

        // A repeated message for the same item keeps the model already shown.
        if ((current != null ? current.ItemId : NoItem) == itemId)
        {
            return;
        }

        if (current?.Model != null)
        {
            UnityEngine.Object.Destroy(current.Model);
        }

        GuestModels.Remove(kelvin.Pointer);

        // Any id of 0 or below means nothing in his hand.
        if (itemId > 0)
        {
            GuestModels[kelvin.Pointer] = new Held { ItemId = itemId, Model = MakeModel(kelvin, itemId), Robby = Kelvins.RobbyOf(kelvin) };
        }

        if (ModLog.Full)
        {
            ModLog.Trace($"Multiplayer: {Who(kelvin)} shows {(itemId > 0 ? $"item {itemId}" : "nothing")} in his hand, as the host says");
        }
    }

    static GameObject MakeModel(VailActor kelvin, int itemId)
    {
        GameObject holder = null;

        try
        {
            ItemData item = ItemDatabaseManager.ItemById(itemId);
            Transform prefab = item._heldPrefab != null ? item._heldPrefab : item._pickupPrefab;
            Transform hand = FindBone(kelvin._animator.transform, HandBone);

            if (prefab == null || hand == null)
            {
                Plugin.Logger.LogWarning($"No model for item {itemId} in {kelvin.name}'s hand (model {prefab != null}, bone {hand != null})");
                return null;
            }

            // A parent that stays inactive, so the clone wakes only once
            // its scripts are gone
            holder = new GameObject("KelvinFightsModelHolder");
            holder.SetActive(false);

            // Not kept at world position, so the prefab's local pose is taken under the holder.
            GameObject model = UnityEngine.Object.Instantiate(prefab.gameObject, holder.transform, worldPositionStays: false);

            int stripped = 0;

            foreach (MonoBehaviour script in model.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (script == null || Kept(script))
                {
                    continue;
                }

                // DestroyImmediate, not Destroy, so that the check below sees at once which
                // scripts are really gone.
                UnityEngine.Object.DestroyImmediate(script);
                stripped++;
            }

            // a script that could not be removed: no model at all
            foreach (MonoBehaviour script in model.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (script == null || Kept(script))
                {
                    continue;
                }

                Plugin.Logger.LogWarning($"Model for item {itemId} not shown in {kelvin.name}'s hand: the game's script {script.GetIl2CppType().Name} could not be removed (it could take from a player's inventory)");
                UnityEngine.Object.Destroy(holder);
                return null;
            }

            // Colliders off, bodies kinematic: the model is in a hand,
            // not a thing in the world.
            foreach (Collider collider in model.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            foreach (Rigidbody body in model.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
            }

            // Hidden while his own axe is shown.
            Robby robby = Kelvins.RobbyOf(kelvin);
            // Set while still under the inactive holder. The model wakes in this state once it is
            // moved to the hand on the next line.
            model.SetActive(robby == null || !AxeShown(robby));
            model.transform.SetParent(hand, worldPositionStays: false);

            // The prefab's own scale, with the hand bone's scale undone
            Vector3 scale = hand.lossyScale;

            if (Mathf.Abs(scale.x) > 0.0001f && Mathf.Abs(scale.y) > 0.0001f && Mathf.Abs(scale.z) > 0.0001f)
            {
                Vector3 local = prefab.transform.localScale;
                model.transform.localScale = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }

            // Where the player holds it: the held locator of the player's
            // own prop for the item.
            Place(model, itemId);

            // The model has left the holder, so destroying the holder no longer takes the model
            // with it.
            UnityEngine.Object.Destroy(holder);

            if (ModLog.Full)
            {
                ModLog.Trace($"Model for item {itemId} in {kelvin.name}'s hand: {stripped} player script(s) removed; hand scale {scale}, model scale {model.transform.localScale}");
            }

            return model;
        }
        catch (Exception e)
        {
            if (holder != null)
            {
                UnityEngine.Object.Destroy(holder);
            }

            Plugin.Logger.LogError($"Model for item {itemId} in {kelvin.name}'s hand FAILED: {e}");
            return null;
        }
    }

    /// <summary>
    /// Places the model in his hand as the local player's prop for the item is held:
    /// its held locator's position, turn and scale, carried over from the player's
    /// hand scale to his. False only while the player's props are not there yet.
    /// </summary>
    static bool Place(GameObject model, int itemId)
    {
        InventoryProps props = LocalPlayer.Inventory != null ? LocalPlayer.Inventory.InventoryProps : null;
        Il2CppSystem.Collections.Generic.List<InventoryProps.PropDefinition> defs = props != null ? props._propDefinitions : null;

        // False only here, so Show keeps retrying until the player's props exist. Every other
        // outcome counts as placed.
        if (defs == null)
        {
            return false;
        }

        Transform locator = null;

        foreach (InventoryProps.PropDefinition def in defs)
        {
            if (def != null && def._itemId == itemId && def._heldLocator != null)
            {
                locator = def._heldLocator;
                break;
            }
        }

        if (locator == null)
        {
            ModLog.Once("no locator " + itemId, $"Item {itemId}: the game has no held locator for it, the model stays at his hand's tool mount", LogLevel.Warning);
            return true;
        }

        Transform hand = model.transform.parent;

        if (hand == null)
        {
            return true;
        }

        Vector3 heldScale = hand.lossyScale;
        Vector3 propScale = locator.parent != null ? locator.parent.lossyScale : Vector3.one;

        if (Mathf.Abs(heldScale.x) < 0.0001f || Mathf.Abs(heldScale.y) < 0.0001f || Mathf.Abs(heldScale.z) < 0.0001f)
        {
            return true;
        }

        // The locator's offset is taken in the player's hand scale and carried into his. Example:
        // locator y 0.1, player's hand scale 1, his 0.01 gives local y 10, which is 0.1 m in the
        // world on both.
        Vector3 position = locator.localPosition;

        model.transform.localPosition = new Vector3(position.x * propScale.x / heldScale.x, position.y * propScale.y / heldScale.y, position.z * propScale.z / heldScale.z);
        model.transform.localRotation = locator.localRotation;

        Vector3 itemScale = locator.localScale;
        model.transform.localScale = new Vector3(itemScale.x * propScale.x / heldScale.x, itemScale.y * propScale.y / heldScale.y, itemScale.z * propScale.z / heldScale.z);

        if (ModLog.Full)
        {
            ModLog.Trace($"Model for item {itemId} placed like the player's: locator '{locator.name}' at {position}, turn {locator.localRotation.eulerAngles}, scale {itemScale} (player's hand {propScale}, his {heldScale})");
        }

        return true;
    }

    /// <summary>
    /// Kept on the model: its rendering and the game's ranged weapon script.
    /// </summary>
    static bool Kept(MonoBehaviour script) =>
        script.TryCast<ItemRenderable>() != null ||
        script.TryCast<RangedWeapon>() != null;

    /// <summary>
    /// Places models not placed yet and shows or hides each as his axe is shown.
    /// </summary>
    internal static void ShowModels()
    {
        foreach (KeyValuePair<IntPtr, Held> pair in ByKelvin)
        {
            Show(pair.Value);
        }

        foreach (KeyValuePair<IntPtr, Held> pair in GuestModels)
        {
            Show(pair.Value);
        }
    }

    /// <summary>
    /// The clip of the first strike, other than a defence, of the style of the weapon
    /// shown in his hand; null when no weapon is shown or its style has none.
    /// </summary>
    internal static string GripClip(VailActor kelvin)
    {
        // The host's record first, then the one shown on a guest.
        if (!ByKelvin.TryGetValue(kelvin.Pointer, out Held held) && !GuestModels.TryGetValue(kelvin.Pointer, out held))
        {
            return null;
        }

        if (held?.Model == null || !held.Model.activeSelf)
        {
            return null;
        }

        if (GripClips.TryGetValue(held.ItemId, out string known))
        {
            return known;
        }

        string clip = null;
        ItemData item = ItemDatabaseManager.ItemById(held.ItemId);
        string style = item != null ? KelvinFights.Logic.ArmedStyles.For(item.Name, Plugin.ArmedStyleMap) : null;

        if (style != null)
        {
            foreach (KelvinFights.Logic.MoveTable.Strike strike in Plugin.Strikes.Of(style))
            {
                if (strike.Clip != null && strike.When != KelvinFights.Logic.StrikeWhen.Defend)
                {
                    clip = strike.Clip;
                    break;
                }
            }
        }

        // A null clip is cached too, so a style with none is not looked up again.
        GripClips[held.ItemId] = clip;
        return clip;
    }

    static void Show(Held held)
    {
        if (held == null || held.Model == null || held.Robby == null)
        {
            return;
        }

        if (!held.Placed)
        {
            // Placement is retried on each call until Place reports it done.
            held.Placed = Place(held.Model, held.ItemId);
        }

        bool shown = !AxeShown(held.Robby);

        // Changed only when it differs.
        if (held.Model.activeSelf != shown)
        {
            held.Model.SetActive(shown);
        }
    }

    static string Who(VailActor kelvin) =>
        $"{kelvin.name} (id {kelvin.UniqueId})";

    /// <summary>
    /// Whether the Robby's own axe is shown in his hand.
    /// </summary>
    static bool AxeShown(Robby robby) =>
        robby._axeHeld != null && robby._axeHeld.activeSelf;

    /// <summary>
    /// Down through the hierarchy by name, depth first.
    /// </summary>
    static Transform FindBone(Transform root, string name)
    {
        // Depth first, so the first match in child order wins.
        if (root.name == name)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindBone(root.GetChild(i), name);

            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// The give interaction opens: notes whether it is Kelvin being given to.
    /// </summary>
    [HarmonyPatch(typeof(ReceiveItemsInteractionTrigger), "BeginInteraction")]
    static class OpenBag
    {
        static void Prefix(ReceiveItemsInteractionTrigger __instance)
        {
            // Cleared on every open, so a flag from an earlier give to someone else does not
            // linger.
            _givingToKelvin = false;
            _pages = null;
            BagPlaces.Show(_bag, false);

            if (__instance == null || !Plugin.Enabled.Value || Plugin.HiddenForGuest || !__instance.TryGetVailActor(out VailActor kelvin) || !Kelvins.Is(kelvin))
            {
                return;
            }

            _givingToKelvin = true;
        }
    }

    /// <summary>
    /// Items Kelvin cannot fight with are refused at the click while giving to him.
    /// </summary>
    [HarmonyPatch(typeof(GrabBagController), "CanDoGiveInteraction")]
    static class GreyOut
    {
        static void Postfix(ItemInstance __0, ref bool __result)
        {
            // This only ever refuses. An item the game already refused stays refused.
            if (!__result || !_givingToKelvin || _greyIds == null || __0 == null || !Plugin.Enabled.Value)
            {
                return;
            }

            ItemData item = __0.Data;

            if (item != null && _greyIds.Contains(item.Id))
            {
                __result = false;
            }
        }
    }

    /// <summary>
    /// A weapon given to Kelvin goes into his hand; the one he held goes back to the player.
    /// </summary>
    [HarmonyPatch(typeof(NpcItemManager), "TryGiveActorItem")]
    static class Take
    {
        static bool Prefix(NpcItemManager __instance, VailActor __0, ItemInstance __1, ref ItemInstance __2, MonoBehaviourStimuli __3, ref bool __result)
        {
            int itemId = ItemIdOf(__1);

            if (!Plugin.Enabled.Value || __0 == null || !Kelvins.Is(__0) || !Accepts(itemId))
            {
                return true;
            }

            __result = Give(__instance, __0, __1, out ItemInstance returned);
            // Cleared so the game hands nothing back of its own. The weapon he let go of reaches
            // the local player through ToPlayer instead.
            __2 = null;

            if (returned != null)
            {
                ToPlayer(__0, returned, null);
            }

            if (__result)
            {
                // His reactions play only when he took the item.
                __instance.ActorReactions(__0, itemId, __3);
            }

            // False skips the game's own give for every item he accepts. Other items go the game's
            // way.
            return false;
        }
    }

    /// <summary>
    /// On the host: a guest gives Kelvin a weapon.
    /// </summary>
    [HarmonyPatch(typeof(CoopServerCallbacks), "OnEvent", new Type[] { typeof(PlayerGiveActorItem) })]
    static class GuestGives
    {
        static bool Prefix(PlayerGiveActorItem __0)
        {
            // Set before any check, so that even when the game's own handling runs in this frame,
            // a request for this item is seen as a guest's.
            _guestItem = (__0.ItemId, Time.frameCount);

            if (!Plugin.Enabled.Value || !CoopServerCallbacks.TryGetVailActor(__0.Actor, out VailActor kelvin, "KelvinFights") || !Kelvins.Is(kelvin) || !SingletonBehaviour<NpcItemManager>.TryGetInstance(out NpcItemManager manager))
            {
                return true;
            }

            if (!Accepts(__0.ItemId))
            {
                Plugin.Logger.LogInfo($"Multiplayer: {Who(kelvin)}: a guest gave item {__0.ItemId}, which this host's settings do not let him hold: the game's own give (a weapon goes back to the guest)");
                return true;
            }

            Plugin.Logger.LogInfo($"Multiplayer: {Who(kelvin)}: a guest gives item {__0.ItemId}");

            // The guest's own instance when the event carries one, else a fresh instance of the
            // same item.
            ItemInstance item = __0.ItemInstance?.TryCast<ItemInstanceBoltDataToken>()?.ItemInstance ?? new ItemInstance(__0.ItemId);

            if (Plugin.HostOnly)
            {
                Plugin.Logger.LogInfo($"Multiplayer: {Who(kelvin)}: the guest's item {__0.ItemId} put on the ground (WhoCanChange = HostOnly)");
                // With HostOnly, a guest's weapon lies at his feet and his hand is unchanged.
                DropItem(kelvin, __0.ItemId, null);
                return false;
            }

            // A refused give drops the guest's item at his feet, so it is not lost. The weapon he
            // let go of is dropped too, since the guest's inventory is on another machine.
            if (!Give(manager, kelvin, item, out ItemInstance returned))
            {
                DropItem(kelvin, __0.ItemId, null);
            }
            else if (returned != null)
            {
                DropItem(kelvin, ItemIdOf(returned), null);
            }

            return false;
        }
    }

    /// <summary>
    /// Asked for his weapon back: he lets go of it and the game hands it over.
    /// </summary>
    [HarmonyPatch(typeof(VailActor), "TryRequestItemBack")]
    static class GiveBack
    {
        static bool Prefix(VailActor __instance, int itemId, ref int outItemReturned, ref bool __result)
        {
            if (!Kelvins.Is(__instance) || !Accepts(itemId))
            {
                return true;
            }

            // Set first so that every early return below reports that nothing was handed over.
            outItemReturned = 0;
            __result = false;

            if (Plugin.HostOnly && FromGuest(itemId))
            {
                ModLog.Trace($"{Who(__instance)} keeps item {itemId}: a guest asked (WhoCanChange = HostOnly)");
                return false;
            }

            ItemInstanceManager store = StoreOf(__instance);

            if (store == null || store.GetItemCount(itemId) <= 0)
            {
                ModLog.Trace($"{Who(__instance)} has no item {itemId} to give back");
                return false;
            }

            // His hand is emptied only when Hands lets go of this item. His store is left as it is
            // here.
            if (Hands.TakeBack(__instance.Pointer.ToInt64(), itemId))
            {
                // ByKelvin holds him whenever Hands let go, so the lookup finds him.
                Drop(__instance, ByKelvin[__instance.Pointer]);
            }

            outItemReturned = itemId;
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// On the host: notes a guest asking for an item back, for <see cref="FromGuest"/>.
    /// </summary>
    [HarmonyPatch(typeof(CoopServerCallbacks), "OnEvent", new Type[] { typeof(PlayerRequestActorItem) })]
    static class GuestTakesBack
    {
        static void Prefix(PlayerRequestActorItem __0)
        {
            _guestItem = (__0.ItemId, Time.frameCount);
        }
    }

    /// <summary>
    /// A Kelvin comes into being: what was known of him is forgotten, and on the
    /// host his weapon is put back in his hand.
    /// </summary>
    [HarmonyPatch(typeof(Robby), "Attached")]
    static class KelvinAttached
    {
        static void Postfix(Robby __instance)
        {
            VailActor kelvin = __instance._actor;

            if (kelvin == null)
            {
                return;
            }

            Kelvins.Track(kelvin, __instance);
            FightDriver.Forget(kelvin);
            MovePlayer.Forget(kelvin);
            CannibalSteps.Forget(kelvin);
            GuestView.Forget(kelvin);
            // A newly attached Kelvin starts with no guest model and with forgotten state, since
            // his pointer may be one seen before.
            GuestModels.Remove(kelvin.Pointer);

            // Guests take his weapon from the host's messages, not from a store.
            if (Plugin.IsGuest)
            {
                return;
            }

            // A record made with another Robby belongs to an old rig, so its model is dropped
            // before the weapon is restored.
            if (ByKelvin.TryGetValue(kelvin.Pointer, out Held held) && held.Robby != __instance)
            {
                Drop(kelvin, held);
            }

            Restore(kelvin);
            HostInfo.Advertise();
        }
    }

    /// <summary>
    /// The Kelvins' stores are loaded: their weapons go back in their hands.
    /// </summary>
    [HarmonyPatch(typeof(NpcItemManager), "OnPostLoad")]
    static class StoreLoaded
    {
        static void Postfix()
        {
            // Only the host owns the stores.
            if (Plugin.IsGuest)
            {
                return;
            }

            foreach (VailActor kelvin in Kelvins.All())
            {
                Restore(kelvin);
            }
        }
    }

    /// <summary>
    /// A Kelvin dies: his weapon falls to the ground.
    /// </summary>
    [HarmonyPatch(typeof(VailActor), "SetDead")]
    static class Dies
    {
        static void Postfix(VailActor __instance, bool __0)
        {
            // __0 true means he is now dead. Only the host drops the pickup.
            if (__0 && !Plugin.IsGuest && ByKelvin.TryGetValue(__instance.Pointer, out Held held))
            {
                DropOnGround(__instance, held, "died");
            }
        }
    }

    /// <summary>
    /// While giving to Kelvin, the pages he can be given weapons from are added to the game's own:
    /// on them what he cannot fight with is greyed out and its places hidden, and the weapon places
    /// are shown with WeaponPlaces on.
    /// </summary>
    [HarmonyPatch(typeof(GiveItemsController), "GetValidGrabBagCategories")]
    static class BagPages
    {
        static void Postfix(GiveItemsController __instance, Il2CppSystem.Collections.Generic.List<GrabBagCategory> __result)
        {
            if (!_givingToKelvin || __result == null || !Plugin.Enabled.Value || Plugin.HiddenForGuest)
            {
                return;
            }

            _bag = __instance._grabBagController;
            // The weapon places come first: made before the pages are chosen, so a page holding
            // only them is chosen too, and shown or hidden before the game's places are hidden,
            // since hiding them shows the game's hidden places again.
            BagPlaces.Show(_bag, Plugin.WeaponPlaces.Value);
            // The game's own pages are taken before any is added: only items off them are greyed
            // out.
            var own = new HashSet<GrabBagCategory>();

            for (int i = 0; i < __result.Count; i++)
            {
                own.Add(__result[i]);
            }

            _pages = Pages().ToList();

            foreach (GrabBagCategory page in _pages)
            {
                if (!own.Contains(page))
                {
                    __result.Add(page);
                }
            }

            GreyIds(own);
            BagPlaces.Hide(_hide);
        }
    }
}
