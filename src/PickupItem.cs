/*
 * Networked world pickup: the server sets its state, every peer reads it, and the sprite follows
 * the replicated weapon skin. Setup runs only on the server and writes ammo, inspection, magazine,
 * attachment, skin and XP values into network variables. Skin changes reach each peer through
 * OnSkinChanged, which reruns UpdateVisuals. On the server, hard collisions trigger an RPC that
 * plays a positional drop sound on every peer. This component owns any sprite it builds from an
 * icon and destroys it when replacing it and on despawn.
 */
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(NetworkObject))]
[RequireComponent(typeof(Rigidbody))]
public class PickupItem : NetworkBehaviour
{
    /// <summary>
    /// Only a WeaponData asset gets skin-based visuals; other item types keep their prefab sprite.
    /// </summary>
    [Header("Что это за предмет?")]
    public ItemData itemData; // Ссылка на файл (например, PistolData или MedkitData)

    [Header("Звуки")]
    public AudioClip dropSound;   // Тот самый звук удара об пол

    private void Awake()
    {
        // Запрещаем изменять поворот по осям X и Z
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            // With X and Z rotation frozen, the item can only spin about Y, so it tumbles without
            // tipping over.
            rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        }
    }

    /// <summary>
    /// Only the server may write these, which is why Setup returns early on clients.
    /// </summary>
    public NetworkVariable<int> ammo = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> inspected = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    /// <summary>
    /// -1 is the value kept when Setup is called without a magazine count.
    /// </summary>
    public NetworkVariable<int> attachedMagAmmo = new NetworkVariable<int>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<Unity.Collections.FixedString128Bytes> serializedAttachments = new NetworkVariable<Unity.Collections.FixedString128Bytes>("", NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// skinId and grantsXP use the constructor's default permissions.
    /// </summary>
    public NetworkVariable<Unity.Collections.FixedString64Bytes> skinId = new NetworkVariable<Unity.Collections.FixedString64Bytes>("weapon_default");
    public NetworkVariable<bool> grantsXP = new NetworkVariable<bool>(true);
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // The subscription keeps later skin changes in sync, and the immediate UpdateVisuals call
        // covers the value already present at spawn.
        skinId.OnValueChanged += OnSkinChanged;
        UpdateVisuals();
    }

    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        skinId.OnValueChanged -= OnSkinChanged;
        // The sprite made by Sprite.Create is a separate object, so it is destroyed here along
        // with the pickup.
        if (_iconSprite != null) Destroy(_iconSprite);
    }

    private void OnSkinChanged(Unity.Collections.FixedString64Bytes oldSkin, Unity.Collections.FixedString64Bytes newSkin)
    {
        UpdateVisuals();
    }

    // Вызывается сервером при спавне дропа из игрока
    public void Setup(int currentAmmo, bool isInspected, int magAmmo = -1, string attachments = "", string skin = "weapon_default", bool canGrantXP = true)
    {
        if (!IsServer) return;

        ammo.Value = currentAmmo;
        inspected.Value = isInspected;
        attachedMagAmmo.Value = magAmmo;
        serializedAttachments.Value = attachments;
        skinId.Value = skin;
        grantsXP.Value = canGrantXP;
        // Called directly so the server's own sprite is refreshed within the same call.
        UpdateVisuals();
    }
    private Sprite _iconSprite;
    public void UpdateVisuals()
    {
        WeaponData weaponData = itemData as WeaponData;
        if (weaponData != null)
        {
            string currentId = skinId.Value.ToString();
            // An unknown id returns no variant, leaving the current sprite untouched.
            WeaponSkinVariant activeVariant = weaponData.GetVariantById(currentId);
            if (activeVariant != null)
            {
                SpriteRenderer renderer = GetComponentInChildren<SpriteRenderer>();
                if (renderer != null)
                {
                    // handSprite takes priority; the icon texture is used only when no hand sprite
                    // exists.
                    if (activeVariant.handSprite != null)
                    {
                        renderer.sprite = activeVariant.handSprite;
                    }
                    else if (activeVariant.icon != null)
                    {
                        // The previously generated sprite is destroyed before a new one is made,
                        // so repeated skin changes do not pile up sprites.
                        if (_iconSprite != null) Destroy(_iconSprite);
                        // The sprite covers the whole texture, pivots at its centre and uses 100
                        // pixels per world unit, so a 200x100 icon becomes 2x1 units.
                        renderer.sprite = _iconSprite = Sprite.Create(activeVariant.icon, new Rect(0, 0, activeVariant.icon.width, activeVariant.icon.height), new Vector2(0.5f, 0.5f), 100f);
                    }
                }
            }
        }
    }
    private void OnCollisionEnter(Collision collision)
    {
        // Логику столкновений оставляем только для сервера
        if (!IsServer) return;

        if (dropSound != null)
        {
            // Only impacts with a relative speed above 1.5 play the sound, so slides and resting
            // contacts stay quiet.
            if (collision.relativeVelocity.magnitude > 1.5f)
            {
                PlayDropSoundClientRpc();
            }
        }
    }

    // ==========================================
    // ВИЗУАЛЬНЫЙ ЗВУК ДЛЯ ВСЕХ (ОБАЛДЕННАЯ ЧАСТЬ)
    // ==========================================
    [Rpc(SendTo.Everyone)]
    private void PlayDropSoundClientRpc()
    {
        if (dropSound == null) return;

        // Создаем временный звуковой объект в точке падения предмета
        GameObject soundObj = new GameObject("DropSound");
        // The sound object is not parented to the pickup, so it keeps playing even if the pickup
        // despawns.
        soundObj.transform.position = transform.position;

        AudioSource audioSrc = soundObj.AddComponent<AudioSource>();
        audioSrc.spatialBlend = 1f; // Сделаем полностью 3D звуком, чтобы затухал с расстоянием
        audioSrc.rolloffMode = AudioRolloffMode.Linear;
        // Linear rolloff gives full volume within 2 units, fading to silence at 15.
        audioSrc.minDistance = 2f;
        audioSrc.maxDistance = 15f;
        audioSrc.clip = dropSound;
        // Volume comes from the profile's lootImpactVol, or 1 when no profile is loaded.
        audioSrc.volume = EconomyManager.Profile != null ? EconomyManager.Profile.lootImpactVol : 1.0f; // Громкость падения

        // The object is destroyed 0.1 s after the clip's length, so a 0.4 s clip is removed after
        // 0.5 s.
        audioSrc.Play();

        // Уничтожаем звуковой контейнер сразу после проигрывания
        Destroy(soundObj, dropSound.length + 0.1f);
    }
}
