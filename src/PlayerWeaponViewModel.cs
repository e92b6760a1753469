/*
 * Builds and drives a first-person weapon view model for the owning player. Once a child camera is
 * found, it creates a holder under that camera, a muzzle point under the holder and a detached
 * flash sprite with a point light. Each LateUpdate reads the active weapon from PlayerCombat. When
 * no weapon can be shown or a menu is open, it hides and destroys the view model; otherwise it
 * rebuilds the weapon body when the prefab or skin changes and rebuilds the attachments when their
 * hash changes. Sway, bob, wall-avoidance and recoil offsets are added onto a stance pose, and the
 * holder eases toward that sum.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

[DisallowMultipleComponent]
public class PlayerWeaponViewModel : NetworkBehaviour
{
    [Header("== НАСТРОЙКИ ВСПЫШКИ (Muzzle Flash) ==")]
    public Sprite muzzleFlashSprite;

    [Header("== Масштаб Оружия (Scale) ==")]
    public Vector3 weaponScale = new Vector3(1f, 1f, 1f);

    [Header("== НАСТРОЙКИ МАСШТАБА МОДУЛЕЙ ==")]
    public Vector3 sightScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);
    public Vector3 muzzleScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);
    public Vector3 gripScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);
    public Vector3 laserScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);
    public Vector3 stockScaleModifier = new Vector3(0.07f, 0.07f, 0.07f);

    [Header("== Позиционирование От Бедра (Hip Fire) ==")]
    public Vector3 hipPosition = new Vector3(0.25f, -0.35f, 0.5f); 
    public Vector3 hipRotation = new Vector3(0f, -10f, 0f);

    [Header("== Позиционирование В Прицеле (ADS) ==")]
    public Vector3 adsPosition = new Vector3(0f, -0.22f, 0.38f);
    public Vector3 adsRotation = new Vector3(0f, 0f, 0f);

    [Header("== Позиционирование При Спринте / Перезарядке ==")]
    public Vector3 sprintPosition = new Vector3(0.2f, -0.6f, 0.4f);
    public Vector3 sprintRotation = new Vector3(20f, -35f, 10f);

    [Header("== Параметры Покачивания При Шагах (Bobbing) ==")]
    public Vector2 walkBobAmount = new Vector2(0.025f, 0.015f);
    public float walkBobSpeed = 10f;
    
    [Space(3)]
    public Vector2 sprintBobAmount = new Vector2(0.05f, 0.035f);
    public float sprintBobSpeed = 15f;

    [Header("== Визуальная Отдача Спрайта (Recoil Kick) ==")]
    public float recoilKickBack = 0.12f; 
    public float recoilKickUp = 0.04f; 
    public float recoilPitchUp = 6.5f; 
    public float recoilReturnSmooth = 20f;

    [Header("== Параметры Плавности и Скольжения (Sway) ==")]
    public float positionSmooth = 14f;
    public float rotationSmooth = 14f;
    
    [Space(3)]
    [Range(0f, 0.1f)] public float swayAmount = 0.02f;
    [Range(0f, 0.2f)] public float maxSway = 0.06f;
    public float swaySmooth = 6f;

    [Header("== Защита от проваливания в стены и пол ==")]
    public float wallCheckDistance = 2.4f;
    
    private Quaternion _swayRotOffset = Quaternion.identity;
    private Quaternion _wallRotOffset = Quaternion.identity;
    private Vector3 _bobOffset = Vector3.zero;

    private Vector3 _targetPosition;
    private Quaternion _targetRotation;
    private Vector3 _swayOffset;
    private Vector3 _wallPosOffset;
    private float _bobCycle;

    /// <summary>
    /// -1 means the mask is not built yet. The field is static, so the first Awake of any instance
    /// builds it and every later instance reuses it.
    /// </summary>
    private static int _wallAvoidanceMask = -1;

    /// <summary>
    /// LateUpdate writes this offset back onto the muzzle object every frame, so a runtime change
    /// moves the fallback muzzle point at once.
    /// </summary>
    [HideInInspector] public Vector3 muzzleOffset = new Vector3(0.15f, 0.05f, 0.6f);
    public Color flashColor = new Color(1f, 0.65f, 0.2f, 1f);
    public float flashDuration = 0.045f;
    public float flashJitterAmount = 0.025f;
    
    [Header("== РАЗМЕР ВСПЫШКИ ==")]
    public float flashSize = 0.04f;

    private void Awake()
    {
        if (_wallAvoidanceMask == -1)
        {
            // Each layer name becomes a layer index, and the mask below keeps every bit except
            // those four, so the wall sphere cast hits all other layers.
            int ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
            int lootLayer = LayerMask.NameToLayer("Loot");
            int decalLayer = LayerMask.NameToLayer("Decal");
            int playerLayer = LayerMask.NameToLayer("Player");
            
            // Маска игнорирует слои рейкастов самого игрока, зон лута и декалей пуль
            _wallAvoidanceMask = ~((1 << ignoreRaycastLayer) | (1 << lootLayer) | (1 << decalLayer) | (1 << playerLayer));
        }
    }

    private PlayerCombat _combat;
    private PlayerController _controller;
    private Transform _cameraTransform;

    private GameObject _viewModelObject;
    private GameObject _muzzleObject;
    private InventoryItem _lastWeapon;
    /// <summary>
    /// -1 means there is no previous reading, so the recoil check in LateUpdate cannot fire on the
    /// first frame of a weapon.
    /// </summary>
    private int _lastAmmoCount = -1;
    private string _lastSkinId = "";
    /// <summary>
    /// An empty attachment dictionary also hashes to 0, so after a reset a weapon with no
    /// attachments shows no hash change. The empty-list check in LateUpdate still forces a render.
    /// </summary>
    private int _lastAttachmentsHash = 0;

    private GameObject _currentInstantiatedPrefab;
    /// <summary>
    /// While this list is empty, LateUpdate calls RenderActiveWeaponAttachments every frame,
    /// including for weapons that have no attachments.
    /// </summary>
    private readonly List<GameObject> _instantiatedAttachments = new List<GameObject>();
    private GameObject _instantiatedMuzzleAttachment;

    private GameObject _flashObj;
    private Light _flashLight;
    private SpriteRenderer _flashSR;
    private Sprite _defaultFlashSprite;
    /// <summary>
    /// Holds the sprite built from a variant icon so it can be destroyed when the next icon-based
    /// body replaces it.
    /// </summary>
    private Sprite _iconHandSprite;
    private float _flashTimer;
    private Vector3 _flashJitterOffset;
    /// <summary>
    /// A cached flash transform. Every body rebuild, attachment clear and hide resets it, so the
    /// next lookup searches again.
    /// </summary>
    private Transform _cachedFlashPoint;

    private void Start()
    {
        _combat = GetComponent<PlayerCombat>();
        _controller = GetComponent<PlayerController>();
    }

    public override void OnNetworkSpawn()
    {
        // Remote copies of the player disable this component, so only the owner builds a view
        // model. LateUpdate also checks IsOwner.
        if (!IsOwner)
        {
            enabled = false;
            return;
        }
    }

    /// <summary>
    /// Falls back in order: located flash point, muzzle object, then 0.8 units along the camera's
    /// forward, and finally this object's position while no camera has been found yet.
    /// </summary>
    public Vector3 GetTrueMuzzlePosition()
    {
        Transform flashPoint = LocateFlashPoint();
        if (flashPoint != null)
        {
            return flashPoint.position;
        }
        if (_muzzleObject != null)
        {
            return _muzzleObject.transform.position;
        }
        return _cameraTransform != null ? _cameraTransform.position + (_cameraTransform.forward * 0.8f) : transform.position;
    }

    /// <summary>
    /// Depth-first pre-order search that ignores case. The parent itself is tested first, and the
    /// first match in child order wins.
    /// </summary>
    private Transform FindChildRecursive(Transform parent, string name)
    {
        if (parent == null) return null;
        if (parent.name.Equals(name, System.StringComparison.OrdinalIgnoreCase)) return parent;
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform result = FindChildRecursive(parent.GetChild(i), name);
            if (result != null) return result;
        }
        return null;
    }

    /// <summary>
    /// A cached point is reused only while it is active in the hierarchy. Otherwise the muzzle
    /// attachment is searched first, then the body, with the names Socket_Muzzle, MuzzleFlashPoint
    /// and MuzzlePoint tried in that order.
    /// </summary>
    private Transform LocateFlashPoint()
    {
        if (_cachedFlashPoint != null && _cachedFlashPoint.gameObject.activeInHierarchy)
        {
            return _cachedFlashPoint;
        }

        // 1. Если есть глушитель/компенсатор, ищем его точку
        if (_instantiatedMuzzleAttachment != null && _instantiatedMuzzleAttachment.activeInHierarchy)
        {
            // Muzzle attachments are spawned under the body's Socket_Muzzle, so a body search
            // would stop at that socket. Searching the attachment first lets a point inside the
            // attachment win.
            Transform searchRoot = _instantiatedMuzzleAttachment.transform;
            Transform result = FindChildRecursive(searchRoot, "Socket_Muzzle");
            if (result == null) result = FindChildRecursive(searchRoot, "MuzzleFlashPoint");
            if (result == null) result = FindChildRecursive(searchRoot, "MuzzlePoint");
            
            if (result != null)
            {
                _cachedFlashPoint = result;
                return _cachedFlashPoint;
            }
        }

        // 2. Ищем стандартную точку на основном корпусе оружия
        if (_currentInstantiatedPrefab != null)
        {
            Transform searchRoot = _currentInstantiatedPrefab.transform;
            Transform result = FindChildRecursive(searchRoot, "Socket_Muzzle");
            if (result == null) result = FindChildRecursive(searchRoot, "MuzzleFlashPoint");
            if (result == null) result = FindChildRecursive(searchRoot, "MuzzlePoint");
            
            if (result != null)
            {
                _cachedFlashPoint = result;
                return _cachedFlashPoint;
            }
        }

        // The last fallback is cached as well, or null before the holder exists.
        _cachedFlashPoint = _muzzleObject != null ? _muzzleObject.transform : null;
        return _cachedFlashPoint;
    }

    public void PlayMuzzleFlash()
    {
        // Does nothing until CreateViewModelHolder has built the flash, which happens only after
        // the camera is found.
        if (_flashObj == null) return;

        _flashObj.SetActive(true);
        // Starts at opaque white. From the next LateUpdate on, the sprite is tinted warm, and both
        // its alpha and the light fade with the remaining time.
        _flashSR.color = Color.white;
        _flashLight.intensity = 10f; 
        
        // Минимальный фееричный разлет вспышки из ствола
        _flashJitterOffset = new Vector3(
            Random.Range(-flashJitterAmount, flashJitterAmount),
            Random.Range(-flashJitterAmount, flashJitterAmount),
            0f
        );
        _flashTimer = flashDuration;
        UpdateFlashPosition();
    }

    private void UpdateFlashPosition()
    {
        // The flash has no parent, so its world position is recomputed from the muzzle every frame
        // it is visible. It faces the camera's rotation.
        Vector3 anchorPos = GetTrueMuzzlePosition();
        Vector3 worldOffset = (_cameraTransform.right * _flashJitterOffset.x) + (_cameraTransform.up * _flashJitterOffset.y);
        _flashObj.transform.position = anchorPos + worldOffset;
        _flashObj.transform.rotation = _cameraTransform.rotation;
        // The scale is reapplied on every call, so a flashSize change takes effect on the next
        // shot or frame.
        _flashObj.transform.localScale = new Vector3(flashSize, flashSize, flashSize);
    }

    private int GetAttachmentsHash(InventoryItem weapon)
    {
        // Starts from the entry count. Each entry multiplies the running value by 31 and adds the
        // slot key's hash plus the item name's hash, or 0 for an empty slot. For example, one
        // empty slot at key 2 gives 1*31+2+0 = 33.
        if (weapon == null || weapon.attachments == null) return 0;
        int hash = weapon.attachments.Count;
        foreach (var kvp in weapon.attachments)
        {
            int itemHash = kvp.Value != null && kvp.Value.data != null ? kvp.Value.data.itemName.GetHashCode() : 0;
            hash = (hash * 31) + kvp.Key.GetHashCode() + itemHash;
        }
        return hash;
    }

    private void LateUpdate()
    {
        // Runs nothing for non-owners or while the game is not active.
        if (!IsOwner || !NetworkMenu.IsGameActive) return;

        // The camera is looked up lazily. On the frame it is found, the holder is built and the
        // frame ends, so the pose logic starts one frame later.
        if (_cameraTransform == null)
        {
            var pCam = GetComponentInChildren<Camera>();
            if (pCam != null) { _cameraTransform = pCam.transform; CreateViewModelHolder(); }
            return;
        }

        if (_muzzleObject != null) _muzzleObject.transform.localPosition = muzzleOffset;

        // The flash fades before the hide check below, so a flash that started before a weapon
        // switch still finishes.
        if (_flashObj != null && _flashObj.activeSelf)
        {
            _flashTimer -= Time.deltaTime;
            if (_flashTimer <= 0f)
            {
                _flashObj.SetActive(false);
            }
            else
            {
                // ratio runs from 1 to 0. For example, with flashDuration 0.045 and 0.015 s
                // elapsed, ratio = 0.03/0.045 ≈ 0.67, giving alpha 0.67 and light 6.7.
                float ratio = _flashTimer / flashDuration;
                _flashSR.color = new Color(1f, 0.9f, 0.6f, ratio);
                _flashLight.intensity = 10f * ratio;
                // At 60 fps the factor is 25/60 ≈ 0.42, so about 42% of the remaining jitter is
                // removed each frame.
                _flashJitterOffset = Vector3.Lerp(_flashJitterOffset, Vector3.zero, Time.deltaTime * 25f);
                UpdateFlashPosition();
            }
        }

        InventoryItem activeWeapon = _combat.GetActiveWeapon();

        // When there is no weapon, a switch is in progress or any listed menu is open, the view
        // model is hidden and all last-state fields are reset. Returning to a weapon therefore
        // rebuilds the body and attachments and skips recoil on the first frame.
        if (activeWeapon == null || activeWeapon.data == null || _combat.isSwitching || 
            TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen)
        {
            if (_viewModelObject != null && _viewModelObject.activeSelf) _viewModelObject.SetActive(false);
            // Destroy takes effect at the end of the frame. Next time, UpdateWeaponPrefab sees the
            // destroyed reference as null and instantiates a new body.
            if (_currentInstantiatedPrefab != null) Destroy(_currentInstantiatedPrefab);
            ClearInstantiatedAttachments();
            
            _lastWeapon = null;
            _lastAmmoCount = -1;
            _lastSkinId = "";
            _lastAttachmentsHash = 0;
            _cachedFlashPoint = null;
            _instantiatedMuzzleAttachment = null;
            return;
        }

        if (_viewModelObject != null && !_viewModelObject.activeSelf) _viewModelObject.SetActive(true);

        WeaponData activeData = activeWeapon.data as WeaponData;
        // Weapons without a magazine count their own rounds. Others read the attached magazine,
        // and -1 is used when none is attached.
        int currentAmmo = (activeData != null && activeData.noMagazineRequired)
            ? activeWeapon.currentAmmo
            : (activeWeapon.attachedMagazine != null ? activeWeapon.attachedMagazine.currentAmmo : -1);

        // A drop on the same weapon outside a reload counts as a shot. For example, a magazine
        // going from 30 to 29 triggers recoil once, while inserting a fuller magazine raises the
        // count and does not.
        if (_lastWeapon == activeWeapon && _lastAmmoCount != -1 && currentAmmo < _lastAmmoCount && !_combat.isReloading)
        {
            TriggerVisualRecoil();
        }

        int currentAttachmentsHash = GetAttachmentsHash(activeWeapon);
        // A skin change counts as a weapon change even when the item object is the same.
        bool weaponChanged = _lastWeapon != activeWeapon || _lastSkinId != activeWeapon.skinId;
        bool attachmentsChanged = currentAttachmentsHash != _lastAttachmentsHash;

        _lastWeapon = activeWeapon;
        _lastAmmoCount = currentAmmo;
        _lastSkinId = activeWeapon.skinId;
        _lastAttachmentsHash = currentAttachmentsHash;

        // Called every frame. It only instantiates when the expected name differs from the current
        // body's name.
        UpdateWeaponPrefab(activeWeapon);
        // After a body rebuild the attachment list is empty, so this re-renders attachments onto
        // the new body even when the hash did not change.
        if (weaponChanged || attachmentsChanged || _instantiatedAttachments.Count == 0)
        {
            RenderActiveWeaponAttachments(activeWeapon);
        }

        HandleWeaponSway();
        HandleWeaponBob();
        HandleWallAvoidance();

        // Recoil decays exponentially. With recoilReturnSmooth 20 at 60 fps, a third of the
        // remaining offset is removed each frame.
        _recoilPosOffset = Vector3.Lerp(_recoilPosOffset, Vector3.zero, Time.deltaTime * recoilReturnSmooth);
        _recoilRotOffset = Vector3.Lerp(_recoilRotOffset, Vector3.zero, Time.deltaTime * recoilReturnSmooth);

        DetermineTargetTransform();

        _viewModelObject.transform.localScale = weaponScale;
        // Position offsets are summed. Rotations compose in the order stance, sway, wall, recoil,
        // with recoil applied in the most local frame.
        Vector3 finalTargetPos = _targetPosition + _swayOffset + _bobOffset + _recoilPosOffset + _wallPosOffset;
        Quaternion finalTargetRot = _targetRotation * _swayRotOffset * _wallRotOffset * Quaternion.Euler(_recoilRotOffset);

        // With positionSmooth 14 at 60 fps, the holder covers about 23% of the remaining gap each
        // frame.
        _viewModelObject.transform.localPosition = Vector3.Lerp(_viewModelObject.transform.localPosition, finalTargetPos, Time.deltaTime * positionSmooth);
        _viewModelObject.transform.localRotation = Quaternion.Slerp(_viewModelObject.transform.localRotation, finalTargetRot, Time.deltaTime * rotationSmooth);
    }

    private void CreateViewModelHolder()
    {
        // Guards against building a second holder.
        if (_viewModelObject != null) return;

        _viewModelObject = new GameObject("ViewModel_Holder");
        // The holder is a child of the camera, so stance poses are camera-local.
        _viewModelObject.transform.SetParent(_cameraTransform);
        _viewModelObject.transform.localPosition = hipPosition;
        _viewModelObject.transform.localRotation = Quaternion.Euler(hipRotation);
        _viewModelObject.transform.localScale = weaponScale;

        _muzzleObject = new GameObject("MuzzlePoint");
        _muzzleObject.transform.SetParent(_viewModelObject.transform);
        _muzzleObject.transform.localPosition = muzzleOffset;
        _muzzleObject.transform.localRotation = Quaternion.identity;

        _flashObj = new GameObject("MuzzleFlash_FX");
        // The flash is kept at the scene root so view-model smoothing and scale do not move it;
        // UpdateFlashPosition places it instead.
        _flashObj.transform.SetParent(null); 

        _flashSR = _flashObj.AddComponent<SpriteRenderer>();
        // Order 14 sorts the flash above attachments that fall back to order 11.
        _flashSR.sortingOrder = 14;
        _flashSR.material = new Material(Shader.Find("Sprites/Default"));

        if (muzzleFlashSprite != null)
        {
            _flashSR.sprite = muzzleFlashSprite;
        }
        else
        {
            // The 32x32 fallback at 100 pixels per unit is 0.32 units wide before the flashSize
            // scale.
            _flashSR.sprite = Sprite.Create(FallbackTexture(), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        }
        // Remembered so that each new body starts from this sprite, unless the body supplies its
        // own.
        _defaultFlashSprite = _flashSR.sprite;
        
        _flashObj.transform.localScale = new Vector3(flashSize, flashSize, flashSize);

        _flashLight = _flashObj.AddComponent<Light>();
        _flashLight.type = LightType.Point;
        _flashLight.color = flashColor;
        _flashLight.range = 8f; 
        // The light stays dark until PlayMuzzleFlash sets intensity.
        _flashLight.intensity = 0f;
        _flashLight.shadows = LightShadows.None;

        _flashObj.SetActive(false);
    }

    private void UpdateWeaponPrefab(InventoryItem item)
    {
        // Items whose data is not WeaponData get no body, and the muzzle references are cleared.
        WeaponData weaponData = item.data as WeaponData;
        if (weaponData == null)
        {
            if (_currentInstantiatedPrefab != null) Destroy(_currentInstantiatedPrefab);
            _cachedFlashPoint = null;
            _instantiatedMuzzleAttachment = null;
            return;
        }

        GameObject targetPrefab = weaponData.viewPrefab;
        // A skin variant's prefab overrides the base view prefab when it has one.
        WeaponSkinVariant activeVariant = weaponData.GetVariantById(item.skinId);
        if (activeVariant != null && activeVariant.viewPrefab != null)
        {
            targetPrefab = activeVariant.viewPrefab;
        }

        if (targetPrefab == null)
        {
            if (_currentInstantiatedPrefab != null) Destroy(_currentInstantiatedPrefab);
            _flashSR.sprite = _defaultFlashSprite;
            _cachedFlashPoint = null;
            _instantiatedMuzzleAttachment = null;
            return;
        }

        // The name is the identity key. For example, prefab "Rifle" with skin "gold" becomes
        // "Rifle(gold)", so the same prefab under a different skin id is rebuilt.
        string expectedPrefabName = targetPrefab.name + "(" + item.skinId + ")";

        if (_currentInstantiatedPrefab == null || _currentInstantiatedPrefab.name != expectedPrefabName)
        {
            if (_currentInstantiatedPrefab != null) Destroy(_currentInstantiatedPrefab);

            _currentInstantiatedPrefab = Instantiate(targetPrefab, _viewModelObject.transform);
            _currentInstantiatedPrefab.name = expectedPrefabName;
            
            if (activeVariant != null)
            {
                // Only the first SpriteRenderer found among the children gets the variant sprite.
                SpriteRenderer spriteR = _currentInstantiatedPrefab.GetComponentInChildren<SpriteRenderer>();
                if (spriteR != null)
                {
                    if (activeVariant.handSprite != null) spriteR.sprite = activeVariant.handSprite;
                    else if (activeVariant.icon != null)
                    {
                        // Only the body in hand shows a sprite made from an icon, so the last one goes.
                        if (_iconHandSprite != null) Destroy(_iconHandSprite);
                        // The rect covers the whole icon with a centred pivot at 100 pixels per
                        // unit.
                        spriteR.sprite = _iconHandSprite = Sprite.Create(activeVariant.icon, new Rect(0, 0, activeVariant.icon.width, activeVariant.icon.height), new Vector2(0.5f, 0.5f), 100f);
                    }
                }
            }
            // Billboard-style scripts on the prefab are disabled so they do not turn the sprite
            // away from the camera-local pose.
            DisableBillboardEffects(_currentInstantiatedPrefab);
            _currentInstantiatedPrefab.transform.localPosition = Vector3.zero;
            _currentInstantiatedPrefab.transform.localRotation = Quaternion.identity;
            _currentInstantiatedPrefab.transform.localScale = Vector3.one;

            // Жесткая заморозка физики
            Rigidbody bodyRB = _currentInstantiatedPrefab.GetComponent<Rigidbody>();
            // Only a Rigidbody on the root is frozen here; attachments freeze every Rigidbody in
            // their children.
            if (bodyRB != null) bodyRB.isKinematic = true;

            Collider[] bodyColliders = _currentInstantiatedPrefab.GetComponentsInChildren<Collider>();
            foreach (var c in bodyColliders) { c.enabled = false; }

            // ОТКЛЮЧАЕМ ВСЕ ТЕНИ НА КОРПУСЕ ОРУЖИЯ
            Renderer[] bodyRenderers = _currentInstantiatedPrefab.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < bodyRenderers.Length; i++)
            {
                bodyRenderers[i].shadowCastingMode = ShadowCastingMode.Off;
                bodyRenderers[i].receiveShadows = false;
            }

            _flashSR.sprite = _defaultFlashSprite;
            // The body's custom flash sprite is read only from Socket_Muzzle or MuzzleFlashPoint,
            // not from MuzzlePoint.
            Transform customMuzzlePoint = FindChildRecursive(_currentInstantiatedPrefab.transform, "Socket_Muzzle");
            if (customMuzzlePoint == null) customMuzzlePoint = FindChildRecursive(_currentInstantiatedPrefab.transform, "MuzzleFlashPoint");

            if (customMuzzlePoint != null)
            {
                SpriteRenderer customFlash = customMuzzlePoint.GetComponent<SpriteRenderer>();
                if (customFlash != null && customFlash.sprite != null) 
                {
                    // A sprite placed on the weapon's muzzle socket replaces the flash sprite and
                    // is hidden on the body itself, so only one flash shows. The next body starts
                    // from the default sprite again.
                    _flashSR.sprite = customFlash.sprite;
                    customFlash.enabled = false; 
                }
            }
            // Old attachments were children of the destroyed body's sockets, so they go with it
            // and the list only needs clearing.
            _cachedFlashPoint = null;
            _instantiatedMuzzleAttachment = null;
            _instantiatedAttachments.Clear();
        }
    }

    private void RenderActiveWeaponAttachments(InventoryItem weapon)
    {
        // Очищаем старые компоненты перед любой отрисовкой
        ClearInstantiatedAttachments();

        // ClearInstantiatedAttachments runs first, so a weapon without WeaponData or without a
        // body ends up with no attachments.
        WeaponData activeData = weapon.data as WeaponData;
        if (activeData == null || _currentInstantiatedPrefab == null)
        {
            return;
        }

        foreach (var kvp in weapon.attachments)
        {
            int slotIndex = kvp.Key;
            InventoryItem attachmentItem = kvp.Value;
            if (attachmentItem == null || attachmentItem.data == null || attachmentItem.data.attachmentViewPrefab == null)
            {
                continue;
            }

            // Each slot key must be a valid index into availableSlots. The archetype name then
            // gives the socket name; for example, Sight gives "Socket_Sight".
            AttachmentArchetype archetype = activeData.availableSlots[slotIndex];
            string targetSocketName = "Socket_" + archetype.ToString();

            Transform socketAnchor = FindChildRecursive(_currentInstantiatedPrefab.transform, targetSocketName);
            // Attachments whose socket is missing on the body are skipped and not added to the
            // list.
            if (socketAnchor != null)
            {
                GameObject newAttachment = Instantiate(attachmentItem.data.attachmentViewPrefab, socketAnchor);
                newAttachment.name = "Attachment_" + archetype.ToString();

                newAttachment.transform.localPosition = Vector3.zero;
                newAttachment.transform.localRotation = Quaternion.identity;

                // Archetypes outside the switch keep a scale of one.
                Vector3 targetScale = Vector3.one;
                switch (archetype)
                {
                    case AttachmentArchetype.Sight: targetScale = sightScaleModifier; break;
                    case AttachmentArchetype.Muzzle: targetScale = muzzleScaleModifier; break;
                    case AttachmentArchetype.Grip: targetScale = gripScaleModifier; break;
                    case AttachmentArchetype.Laser: targetScale = laserScaleModifier; break;
                    case AttachmentArchetype.Stock: targetScale = stockScaleModifier; break;
                }
                newAttachment.transform.localScale = targetScale;

                DisableBillboardEffects(newAttachment);

                Rigidbody[] attachBodies = newAttachment.GetComponentsInChildren<Rigidbody>(true);
                foreach (var rb in attachBodies) { rb.isKinematic = true; }

                Collider[] attachColliders = newAttachment.GetComponentsInChildren<Collider>(true);
                foreach (var c in attachColliders) { c.enabled = false; }

                Transform anchorPoint = FindChildRecursive(newAttachment.transform, "AnchorPoint");
                if (anchorPoint != null)
                {
                    // Shifts the attachment so its AnchorPoint lands on the socket. For example,
                    // with the socket at the origin and the anchor at (0, 0.1, 0), the attachment
                    // moves to (0, -0.1, 0).
                    newAttachment.transform.position -= (anchorPoint.position - newAttachment.transform.position);
                }

                SpriteRenderer[] attachRenderers = newAttachment.GetComponentsInChildren<SpriteRenderer>(true);
                SpriteRenderer bodyRenderer = _currentInstantiatedPrefab.GetComponentInChildren<SpriteRenderer>();
                
                for (int i = 0; i < attachRenderers.Length; i++)
                {
                    // ПОЛНОСТЬЮ УБИРАЕМ ТЕНИ У МОДУЛЕЙ ОРУЖИЯ
                    attachRenderers[i].shadowCastingMode = ShadowCastingMode.Off;
                    attachRenderers[i].receiveShadows = false;

                    if (bodyRenderer != null)
                    {
                        attachRenderers[i].sortingLayerID = bodyRenderer.sortingLayerID;
                        // One order above the body, so the attachment draws over it. Without a
                        // body sprite it falls back to order 11.
                        attachRenderers[i].sortingOrder = bodyRenderer.sortingOrder + 1;
                    }
                    else
                    {
                        attachRenderers[i].sortingOrder = 11;
                    }
                }

                if (archetype == AttachmentArchetype.Muzzle)
                {
                    // Recorded for LocateFlashPoint. If several slots map to Muzzle, the last one
                    // rendered wins.
                    _instantiatedMuzzleAttachment = newAttachment;
                }

                _instantiatedAttachments.Add(newAttachment);
            }
        }

        // Заранее кешируем точку глушителя/компенсатора через универсальный рекурсивный поиск
        _cachedFlashPoint = LocateFlashPoint();
    }

    // АНТИ-БИЛБОРД: Глубокий переборщик, вырубающий 3D-активацию и компоненты поворота камеры
    private void DisableBillboardEffects(GameObject target)
    {
        if (target == null) return;
        
        // Includes inactive children. A lowercased type name such as "CameraLookAt" contains
        // "lookat", so that component is disabled.
        MonoBehaviour[] allComponents = target.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < allComponents.Length; i++)
        {
            if (allComponents[i] == null) continue;
            
            string typeName = allComponents[i].GetType().Name.ToLower();
            if (typeName.Contains("billboard") || typeName.Contains("lookat") || typeName.Contains("facecam"))
            {
                allComponents[i].enabled = false;
            }
        }
    }

    /// <summary>
    /// Destroy is deferred, so the objects vanish at the end of the frame. The muzzle reference and
    /// the flash cache are cleared at once.
    /// </summary>
    private void ClearInstantiatedAttachments()
    {
        for (int i = 0; i < _instantiatedAttachments.Count; i++)
        {
            if (_instantiatedAttachments[i] != null) Destroy(_instantiatedAttachments[i]);
        }
        _instantiatedAttachments.Clear();
        _instantiatedMuzzleAttachment = null;
        _cachedFlashPoint = null;
    }

    private Texture2D FallbackTexture()
    {
        Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // Distance from the centre is normalised by 16. Alpha is 1 - 2.5*dist, so a pixel
                // 3.2 px out (dist 0.2) gets alpha 0.5, and from 6.4 px outward alpha is 0.
                float dist = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f;
                tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(1f - (dist * 2.5f))));
            }
        tex.Apply(); return tex;
    }

    private void HandleWeaponSway()
    {
        float mouseX = Input.GetAxisRaw("Mouse X");
        float mouseY = Input.GetAxisRaw("Mouse Y");
        // Raw mouse delta is scaled, damped to 15% while aiming, clamped to maxSway and negated so
        // the weapon lags the look. For example, mouseX 2 with swayAmount 0.02 gives an offset of
        // -0.04.
        float offsetX = mouseX * swayAmount;
        float offsetY = mouseY * swayAmount;
        if (_combat.isADS) { offsetX *= 0.15f; offsetY *= 0.15f; }
        offsetX = Mathf.Clamp(offsetX, -maxSway, maxSway);
        offsetY = Mathf.Clamp(offsetY, -maxSway, maxSway);
        Vector3 targetSway = new Vector3(-offsetX, -offsetY, 0f);
        _swayOffset = Vector3.Lerp(_swayOffset, targetSway, Time.deltaTime * swaySmooth);
        // The rotation is not clamped. With mouseX 2 and swayAmount 0.02 the target yaw is 2
        // degrees, the roll is 0.8 and both shrink to 10% while aiming.
        float rotX = -mouseY * 50.0f * swayAmount;
        float rotY = mouseX * 50.0f * swayAmount;
        if (_combat.isADS) { rotX *= 0.10f; rotY *= 0.10f; }
        Quaternion targetRot = Quaternion.Euler(rotX, rotY, rotY * 0.4f);
        _swayRotOffset = Quaternion.Lerp(_swayRotOffset, targetRot, Time.deltaTime * swaySmooth);
    }

    private void HandleWeaponBob()
    {
        if (_controller != null && _controller.IsMoving() && !_combat.isADS)
        {
            float speed = _controller.isSprinting ? sprintBobSpeed : walkBobSpeed;
            Vector2 amount = _controller.isSprinting ? sprintBobAmount : walkBobAmount;
            // Cosine on x and sine of twice the phase on y trace a figure-eight, with two vertical
            // dips per side-to-side swing.
            _bobCycle += Time.deltaTime * speed;
            float bobX = Mathf.Cos(_bobCycle) * amount.x;
            float bobY = Mathf.Sin(_bobCycle * 2f) * amount.y;
            _bobOffset = new Vector3(bobX, bobY, 0f);
        }
        else { _bobCycle = 0f; _bobOffset = Vector3.Lerp(_bobOffset, Vector3.zero, Time.deltaTime * 5f); }
    }

    private void HandleWallAvoidance()
    {
        if (_cameraTransform == null) return;

        // A 0.3-radius sphere is cast along the camera's forward and trigger colliders are
        // ignored.
        if (Physics.SphereCast(_cameraTransform.position, 0.3f, _cameraTransform.forward, out RaycastHit wallHit, wallCheckDistance, _wallAvoidanceMask, QueryTriggerInteraction.Ignore))
        {
            // Closeness is raised to the power 1.8. A hit at 1.2 of 2.4 gives 0.5^1.8 ≈ 0.29, and
            // a hit at distance 0 gives the full offset.
            float intensity = Mathf.Pow(Mathf.Clamp01(1f - (wallHit.distance / wallCheckDistance)), 1.8f);
            
            // Спрайт слетает вниз-влево и подальше от носа - флюидный порванный сгиб без сетки
            Vector3 phantomPos = new Vector3(-0.35f * intensity, -0.7f * intensity, -0.75f * intensity);
            Quaternion phantomRot = Quaternion.Euler(65f * intensity, -50f * intensity, -20f * intensity);
            
            // The weapon pulls away faster (rates 18 and 20) than it returns (rate 10).
            _wallPosOffset = Vector3.Lerp(_wallPosOffset, phantomPos, Time.deltaTime * 18f);
            _wallRotOffset = Quaternion.Lerp(_wallRotOffset, phantomRot, Time.deltaTime * 20f);
        }
        else
        {
            _wallPosOffset = Vector3.Lerp(_wallPosOffset, Vector3.zero, Time.deltaTime * 10f);
            _wallRotOffset = Quaternion.Lerp(_wallRotOffset, Quaternion.identity, Time.deltaTime * 10f);
        }
    }

    private Vector3 _recoilPosOffset = Vector3.zero;
    private Vector3 _recoilRotOffset = Vector3.zero;

    /// <summary>
    /// Each call adds to the offsets, so shots in quick succession stack before the decay in
    /// LateUpdate pulls them back. The negative x rotation tips the muzzle up.
    /// </summary>
    public void TriggerVisualRecoil()
    {
        float randomSideKick = Random.Range(-0.015f, 0.015f);
        float randomSpin = Random.Range(-2f, 2f);
        
        _recoilPosOffset += new Vector3(randomSideKick, recoilKickUp, -recoilKickBack);
        _recoilRotOffset += new Vector3(-recoilPitchUp, Random.Range(-0.8f, 0.8f), randomSpin);
    }

    private void DetermineTargetTransform()
    {
        // Priority is sprint, then reload or heal, then aiming, then hip. Sprinting while aiming
        // uses the sprint pose, and reloading shares that pose.
        if (_controller != null && _controller.isSprinting)
        {
            _targetPosition = sprintPosition;
            _targetRotation = Quaternion.Euler(sprintRotation);
        }
        else if (_combat != null && (_combat.isReloading || _combat.isHealing))
        {
            _targetPosition = sprintPosition;
            _targetRotation = Quaternion.Euler(sprintRotation);
        }
        else if (_combat != null && _combat.isADS)
        {
            _targetPosition = adsPosition;
            _targetRotation = Quaternion.Euler(adsRotation);
        }
        else
        {
            _targetPosition = hipPosition;
            _targetRotation = Quaternion.Euler(hipRotation);
        }
    }
}
