using System;
using System.Collections.Generic;
using System.IO;
using BelneTro.SotfCommon;
using Endnight.Rendering;
using HarmonyLib;
using KelvinFights.Logic;
using Sons.Gameplay.GrabBag;
using Sons.Inventory;
using Sons.Items.Core;
using TheForest.UI;
using UnityEngine;

namespace KelvinFights
{
    /// <summary>Places in the Give bag for weapons the game gives none there:
    /// each a copy of the template place, moved and scaled as the table in the
    /// embedded resource says, showing the weapon's backpack model. When the
    /// bag closes the places are hidden and the game's places hidden for
    /// Kelvin are shown again.</summary>
    internal static class BagPlaces
    {
        /// <summary>The place each weapon place is copied from.</summary>
        private const string Template = "CraftedAxeLayoutGroup";
        /// <summary>
        /// Manifest resource name; if no embedded file goes by this name, the table loads empty.
        /// </summary>
        private const string Resource = "KelvinFights.bag-places.txt";
        private static List<BagPlace> _table;
        private static readonly List<GrabBagLayoutItemGroup> Made = new List<GrabBagLayoutItemGroup>();
        /// <summary>
        /// Only the places this class switched off, so closing the bag shows again exactly those
        /// and no others.
        /// </summary>
        private static readonly List<GrabBagLayoutItemGroup> Hidden = new List<GrabBagLayoutItemGroup>();

        /// <summary>The controller the places were last built for.</summary>
        private static GrabBagController _builtFor;

        [HarmonyPatch(typeof(GrabBagController), nameof(GrabBagController.Close))]
        private static class BagClosed
        {
            private static void Postfix()
            {
                // Closing never destroys the made places: they stay in their pages, hidden, until
                // shown again.
                if (Made.Count > 0 || Hidden.Count > 0) SetShown(false);
            }
        }

        /// <summary>Hides the given places that are shown, to be shown again
        /// when the bag closes.</summary>
        internal static void Hide(List<GrabBagLayoutItemGroup> groups)
        {
            if (groups == null) return;
            // A place already hidden is skipped, so repeated calls never list one twice; the list
            // grows across calls until the bag closes.
            foreach (var g in groups)
                if (g != null && g.gameObject.activeSelf)
                {
                    g.gameObject.SetActive(false);
                    Hidden.Add(g);
                }
            if (ModLog.Full) ModLog.Trace($"Give bag: {Hidden.Count} of the game's places hidden for Kelvin (nothing he can fight with)");
        }

        /// <summary>Shows or hides the weapon places on the given bag. They
        /// are built the first time they are shown on a bag; hiding them also
        /// shows again the game's places hidden for Kelvin.</summary>
        internal static void Show(GrabBagController bag, bool on)
        {
            // Built once per bag: a bag of a later game or another player's gets its own places.
            if (on && bag != null && (_builtFor == null || _builtFor.Pointer != bag.Pointer)) Build(bag);
            SetShown(on);
        }

        private static void SetShown(bool on)
        {
            int made = 0;
            foreach (var g in Made)
                if (g != null)
                {
                    g.gameObject.SetActive(on);
                    made++;
                }
            if (Made.Count > 0) ModLog.Trace($"Give bag: {made} weapon places {(on ? "shown" : "hidden")}");
            // Showing leaves the hidden list alone; only hiding the weapon places restores the
            // game's places and empties it.
            if (on) return;
            foreach (var g in Hidden)
                if (g != null) g.gameObject.SetActive(true);
            Hidden.Clear();
        }

        /// <summary>Makes the places on the given controller from its template
        /// place, with the backpack models of the inventory's layout groups.</summary>
        private static bool Build(GrabBagController bag)
        {
            // Cleared first, so a failed build leaves no weapon places to show or hide.
            Made.Clear();
            _builtFor = bag;
            var table = Table();
            if (table.Count == 0 || bag._categoryGroups == null) return false;
            var groups = bag._categoryGroups;
            GrabBagLayoutItemGroup template = null;
            // The inner break ends one page; the outer condition then stops at the first page
            // holding the template.
            for (int i = 0; i < groups.Count && template == null; i++)
                for (int j = 0; groups[i]?._layoutItemGroups != null && j < groups[i]._layoutItemGroups.Count; j++)
                {
                    var g = groups[i]._layoutItemGroups[j];
                    if (g != null && g.gameObject.name == Template)
                    {
                        template = g;
                        break;
                    }
                }
            if (template == null)
            {
                Plugin.Logger.LogWarning($"Give bag: its {Template} place was not found, the weapons keep only the game's places");
                return false;
            }

            var backpack = new Dictionary<int, ItemRenderable>();
            foreach (var group in Resources.FindObjectsOfTypeAll<InventoryLayoutItemGroup>())
            {
                // Objects outside a valid scene are skipped, and the first group seen for an item
                // id wins.
                if (group == null || !group.gameObject.scene.IsValid() || backpack.ContainsKey(group.ItemId)) continue;
                var model = group.GetComponentInChildren<ItemRenderable>(true);
                if (model != null) backpack[group.ItemId] = model;
            }

            var root = new GameObject("KelvinFights bag places (asleep)");
            // Inactive, so copies instantiated under it start inactive in the hierarchy.
            // Destroying it at the end also removes any copy whose Make threw before it was moved
            // to its page.
            root.SetActive(false);
            try
            {
                foreach (var place in table)
                    try
                    {
                        Make(place, template, groups, backpack, root.transform);
                    }
                    catch (Exception e) { Plugin.Logger.LogError($"Give bag: place of item {place.ItemId} on {place.Page} not made: {e}"); }
            }
            finally { UnityEngine.Object.Destroy(root); }
            if (ModLog.Full) ModLog.Trace($"Give bag: {Made.Count} of {table.Count} weapon places made (template {Template})");
            return Made.Count > 0;
        }

        /// <summary>One place: a copy of the template on the place's page,
        /// showing the weapon's backpack model at the table's position,
        /// rotation and scale, measured in the page's root.</summary>
        private static void Make(BagPlace p, GrabBagLayoutItemGroup template,
            Il2CppSystem.Collections.Generic.List<GrabBagController.GrabBagCategoryGroup> groups,
            Dictionary<int, ItemRenderable> backpack, Transform asleep)
        {
            GrabBagController.GrabBagCategoryGroup category = null;
            // The table's page is matched as text against the category type's enum name.
            for (int k = 0; k < groups.Count; k++)
                if (groups[k] != null && groups[k]._categoryType.ToString() == p.Page)
                {
                    category = groups[k];
                    break;
                }
            if (category?._layoutGroupRoot == null || category._layoutItemGroups == null
                || !Hands.IsKelvinPage(p.Page))
            {
                Plugin.Logger.LogWarning($"Give bag: page {p.Page} not found (or Virginia's): no place for item {p.ItemId}");
                return;
            }
            if (!backpack.TryGetValue(p.ItemId, out ItemRenderable model))
            {
                Plugin.Logger.LogWarning($"Give bag: item {p.ItemId} has no backpack model: no place for it");
                return;
            }
            ItemData item = ItemDatabaseManager.ItemById(p.ItemId);
            if (item == null)
            {
                Plugin.Logger.LogWarning($"Give bag: item {p.ItemId} unknown to the game: no place for it");
                return;
            }

            // Made under the sleeping root, so the copy wakes nowhere before it is set up.
            GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, asleep, false);
            copy.name = "KelvinFights" + item.Name + "LayoutGroup";
            // The copy stays inactive on its page until the places are shown.
            copy.SetActive(false);
            var g = copy.GetComponent<GrabBagLayoutItemGroup>();
            var shown = copy.GetComponentInChildren<ItemRenderable>(true);
            g._itemId = p.ItemId;
            g._itemData = item;
            // The template model's children are destroyed now, from the last index down, so
            // indexes stay valid while removing; the fields below then take the backpack model's.
            int removed = shown.transform.childCount;
            for (int c = removed - 1; c >= 0; c--)
                UnityEngine.Object.DestroyImmediate(shown.transform.GetChild(c).gameObject);
            shown._itemId = model._itemId;
            shown._baseRenderable = model._baseRenderable;
            shown._hasVariations = model._hasVariations;
            shown._useVariations = model._useVariations;
            shown._renderableVariations = model._renderableVariations;
            shown._useAnimated = model._useAnimated;
            shown._animatedRenderable = model._animatedRenderable;
            shown._applyScale = model._applyScale;
            shown._scale = model._scale;
            // The copied template's own layout items are hidden, leaving only the weapon's model.
            for (int i = 0; i < g._layoutItems.Count; i++)
                g._layoutItems[i]?.gameObject.SetActive(false);

            Transform root = category._layoutGroupRoot.transform;
            copy.transform.SetParent(root, false);
            Transform t = shown.transform;
            // Table position and rotation are in the page root's space, converted here to world.
            t.SetPositionAndRotation(
                root.TransformPoint(p.X, p.Y, p.Z),
                root.rotation * new Quaternion(p.Qx, p.Qy, p.Qz, p.Qw));
            // Scale is read in the page root's units and turned into local scale by the parent's;
            // only x is used, so uniform scale is assumed. E.g. Scale 0.5, root 2, parent 4: local
            // 0.25, world 1 = 0.5 × 2.
            t.localScale = Vector3.one * (p.Scale * root.lossyScale.x / t.parent.lossyScale.x);
            // Snap anchors are moved onto the model, so snapping goes to its position rather than
            // the template's.
            foreach (var anchor in copy.GetComponentsInChildren<VirtualCursorSnapAnchor>(true))
                anchor.transform.position = t.position;
            // Listed in the page's groups alongside the game's places.
            category._layoutItemGroups.Add(g);
            Made.Add(g);
            if (ModLog.Full)
                ModLog.Trace($"Give bag: place made for {item.Name} (item {p.ItemId}) on {p.Page} at ({p.X:0.###}, {p.Y:0.###}, {p.Z:0.###}), scale {p.Scale:0.###}; template model children removed: {removed}");
        }

        /// <summary>The places table, read once from the embedded resource.</summary>
        private static List<BagPlace> Table()
        {
            // _table is set before loading, so a failed load is never retried; the empty list
            // stays.
            if (_table != null) return _table;
            _table = new List<BagPlace>();
            try
            {
                // A missing resource gives a null stream, which StreamReader rejects; the catch
                // then logs it.
                using (Stream stream = typeof(BagPlaces).Assembly.GetManifestResourceStream(Resource))
                using (var reader = new StreamReader(stream))
                {
                    var bad = new List<string>();
                    _table = BagPlaceTable.Parse(reader.ReadToEnd(), bad);
                    foreach (var line in bad)
                        Plugin.Logger.LogError($"Bag places: line '{line}' not understood");
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Bag places not loaded, the weapons keep only the game's places: {e}");
            }
            return _table;
        }
    }
}
