/*
 * Holds a weapon's tuning as inspector fields grouped by header (class and tier, skins, fire
 * timing, ballistics, hip and aim handling, magazine, sounds and prefabs) on top of the ItemData
 * fields. GetActiveVariant gets the skin id equipped for this weapon's itemName from
 * EconomyManager.Profile, or "weapon_default" when there is no profile. It passes that id to
 * GetVariantById, which scans the skins list. Either method can return null, so callers need their
 * own fallback when no variant matches.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Weapon asset. skins[0] stands for the base weapon; the equipped variant comes from the profile.
/// </summary>
public class WeaponData : ItemData
{
    [Header("--- CLASSIFICATION ---")]
    public WeaponTier weaponTier = WeaponTier.Tier1;
    public WeaponCategory category = WeaponCategory.Rifle;
    public string description;

    [Header("--- SKINS ---")]
    public List<WeaponSkinVariant> skins = new List<WeaponSkinVariant>();

    [Header("--- FIRE ---")]
    [Tooltip("Seconds per shot (60 / fireRate = RPM)")]
    public float fireRate = 0.1f;
    [Tooltip("Seconds between shots inside a burst")]
    public float burstFireRate = 0.06f;
    public List<FireMode> allowedFireModes = new List<FireMode> { FireMode.Semi };
    public List<AttachmentArchetype> availableSlots = new List<AttachmentArchetype>();

    [Header("--- BALLISTICS ---")]
    public float damage = 25f;
    public float range = 100f;
    public int armorPenetration = 0;
    public float bulletSpeed = 300f;
    public float bulletDrop = 9.81f;
    public bool isShotgun = false;
    public int pelletsCount = 8;

    [Header("--- HANDLING ---")]
    public float reloadTime = 2f;
    public float hipSpread = 0.05f;
    public float adsSpread = 0.01f;
    public float hipVerticalRecoil = 1f;
    public float adsVerticalRecoil = 0.5f;
    public float hipHorizontalRecoil = 0.5f;
    public float adsHorizontalRecoil = 0.25f;

    [Header("--- MAGAZINE ---")]
    [Tooltip("Internal magazine loaded round by round; rounds are kept in the weapon itself")]
    public bool noMagazineRequired = false;
    [Tooltip("Seconds per loose round")]
    public float insertRoundDuration = 0.5f;
    public ItemData defaultMagazine;

    [Header("--- AUDIO ---")]
    public AudioClip equipSound;
    public AudioClip unequipSound;
    public AudioClip adsSound;
    public AudioClip fireSound;
    public AudioClip bulletHitFlesh;
    public AudioClip bulletHitEnv;

    [Header("--- VISUALS ---")]
    public GameObject viewPrefab;
    public GameObject bulletPrefab;
    public float bulletScale = 1f;
    public GameObject decalPrefab;
    public float decalScale = 1f;
    public GameObject bloodPrefab;
    public float bloodScale = 1f;

    public WeaponSkinVariant GetVariantById(string skinId)
    {
        // A null list, or a null or empty id, gives null before any scan. Null entries are
        // skipped, and when two variants share an id the first in list order wins.
        if (skins == null || string.IsNullOrEmpty(skinId)) return null;
        foreach (WeaponSkinVariant v in skins)
        {
            if (v != null && v.skinId == skinId) return v;
        }
        return null;
    }

    // The variant equipped in the profile for this weapon, or null when none matches.
    public WeaponSkinVariant GetActiveVariant()
    {
        // The fallback id equals WeaponSkinVariant's default skinId, so without a profile the
        // lookup finds a variant whose id was left at that default, if the list holds one.
        string equippedId = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedWeaponSkinId(itemName) : "weapon_default";
        return GetVariantById(equippedId);
    }
}
