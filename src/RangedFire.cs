using System;
using System.Collections.Generic;
using BelneTro.SotfCommon;
using BepInEx.Core.Logging.Interpolation;
using KelvinFights.Logic;
using Sons.Ai.Vail;
using Sons.Items.Core;
using Sons.Weapon;
using UnityEngine;

namespace KelvinFights;

/// <summary>
/// Kelvin fires a held item with the game's own shot, from the game weapon its model is built of, made ready
/// to shoot: AI control, the item's data, the projectile's point, and ammunition. Where the shot cannot be made
/// he says so once per item and does not try that item again until it is taken back and given again.
/// </summary>
internal static class RangedFire
{
    /// <summary>
    /// Before each shot the ammunition count is raised to this if it is lower. It is never lowered.
    /// </summary>
    private const int AmmoKept = 1;

    /// <summary>
    /// Keyed by item id. An item stays here until Forget, so Fire gives up on it at once.
    /// </summary>
    private static readonly HashSet<int> Broken = new();
    private static readonly Dictionary<nint, RangedWeapon> Weapons = new();
    private static readonly HashSet<nint> Prepared = new();

    /// <summary>He cannot fire this item.</summary>
    internal static bool IsBroken(int itemId) => Broken.Contains(itemId);

    /// <summary>Triggers the held weapon at the target's part.</summary>
    internal static bool Fire(VailActor kelvin, VailActor target, StrikeTarget part)
    {
        int itemId = WeaponSlot.HeldItem(kelvin);
        GameObject model = WeaponSlot.HeldModel(kelvin);
        // An item id of zero or less counts as nothing held.
        if (itemId <= 0 || model == null || Broken.Contains(itemId))
            return false;
        // A cached null is looked up again rather than trusted.
        if (!Weapons.TryGetValue(model.Pointer, out var weapon) || weapon == null)
        {
            // the model is cached, but the weapon part under it may have been made after the first visit
            weapon = model.GetComponentInChildren<RangedWeapon>(includeInactive: true);
            // A null result is stored too, so the next shot searches the model again.
            Weapons[model.Pointer] = weapon;
        }
        if (weapon == null)
            return Fail(itemId, kelvin, "the item's model has no ranged weapon part");

        try
        {
            // Add is true only the first time, so Prepare runs once per weapon until Forget
            // removes it. If Prepare throws, the weapon stays marked and the item goes to Broken.
            if (Prepared.Add(weapon.Pointer))
                Prepare(weapon, itemId, kelvin);

            // one ready round
            RangedWeapon.Ammo? ammo = weapon.GetAmmo();
            // Unlimited shots: whatever the game spends, the next call tops it back up to one
            // round.
            if (ammo != null && ammo._currentCount < AmmoKept)
                ammo._currentCount = AmmoKept;

            Vector3 muzzle = weapon._projectileTransform != null
                ? weapon._projectileTransform.position
                : weapon.transform.position;
            Vector3 aim = StrikeAim.PointOn(target, muzzle, part);
            Vector3 direction = aim - muzzle;
            // Below 1e-6 squared, about 1 mm, the aim sits on the muzzle and has no usable
            // direction, so he shoots straight ahead.
            direction = direction.sqrMagnitude > 1e-6f ? direction.normalized : kelvin.transform.forward;

            weapon.Sons_Ai_Vail_IVailRangedWeapon_Shoot(aim, Vector3.zero, direction, kelvin.transform.right);

            if (ModLog.Full)
                ModLog.Trace($"{ActionLog.Who(kelvin)} fires item {itemId} at {ActionLog.Who(target)} ({part}, {(aim - muzzle).magnitude:0.0} m): " +
                    $"projectile {(weapon.LastFiredProjectile != null ? "out" : "not seen")}");
            return true;
        }
        catch (Exception e)
        {
            // Any exception from the game's shot marks the item broken, so it is not tried again
            // every frame.
            return Fail(itemId, kelvin, "the game's shot failed", e);
        }
    }

    /// <summary>Puts the weapon in the state the game gives one a carried item's model holds.</summary>
    /// <remarks>The projectile's item type is set from the weapon's first compatible ammunition, else the item itself,
    /// and the transform the projectile leaves from is found in the model, else the weapon's own.</remarks>
    private static void Prepare(RangedWeapon weapon, int itemId, VailActor kelvin)
    {
        ItemData? data = ItemDatabaseManager.ItemById(itemId);
        weapon._controlledByAI = true;
        // Item data already on the weapon is kept, not overwritten.
        if (weapon._itemData == null && data != null)
            weapon._itemData = data;
        if (weapon._projectileTransform == null)
            weapon.FindProjectileTransformInRenderable();
        // After this step the projectile point is never null, so Fire's fallback only matters
        // before Prepare.
        if (weapon._projectileTransform == null)
            weapon._projectileTransform = weapon.transform;

        RangedWeapon.Ammo? ammo = weapon.GetAmmo();
        // Existing ammunition that has properties is left as it is.
        if (ammo == null || ammo._properties == null)
        {
            if (data != null)
            {
                // ammunition the item takes, else the item itself
                var types = data.CompatibleAmmo;
                int ammoType = types is { Count: > 0 } ? types[0]._itemId : data.Id;
                ammo ??= new RangedWeapon.Ammo();
                // The result is only logged. Refresh and SetAmmo run either way.
                bool known = ammo.SetItemType(ammoType);
                ammo.Refresh();
                weapon.SetAmmo(ammo);

                if (ModLog.Full)
                    ModLog.Trace($"{ActionLog.Who(kelvin)}'s item {itemId}: ammo set to item {ammoType} (known {known})");
            }
        }

        if (ModLog.Full)
            ModLog.Trace($"{ActionLog.Who(kelvin)}'s item {itemId} made ready to shoot: item data {weapon._itemData != null}, model loaded {weapon._renderableIsLoaded}, " +
                $"projectile point {(weapon._projectileTransform != weapon.transform ? "found" : "the weapon itself")}, ammo {weapon.GetAmmo()?._properties != null}");
    }

    /// <summary>The shot failed: say so once per item and remember the item is broken.</summary>
    private static bool Fail(int itemId, VailActor kelvin, string why, Exception? e = null)
    {
        // Add is true only once per item, so the warning is written once until Forget clears it.
        if (Broken.Add(itemId))
            Plugin.Logger.LogWarning(
                $"{ActionLog.Who(kelvin)} cannot shoot item {itemId}: {why}; he fights with his own style while he holds it (take it back and give it again to retry){(e != null ? $" ({e})" : "")}");
        return false;
    }

    /// <summary>Kelvin stopped holding a weapon model: its cached weapon may be a different one if it is ever put back.</summary>
    internal static void Forget(GameObject? model, int itemId)
    {
        // The item is cleared even when no model is given.
        Broken.Remove(itemId);
        if (model == null)
            return;
        // Drop the prepared mark of the cached weapon before the cache entry that leads to it.
        if (Weapons.TryGetValue(model.Pointer, out var weapon) && weapon != null)
            Prepared.Remove(weapon.Pointer);
        Weapons.Remove(model.Pointer);
    }
}
