/*
 * Draws a networked player's body sprite and held-weapon icon, and applies the chosen skin's stats
 * to the movement and combat components. The owner writes three network variables each frame: the
 * skin index from the menu, the crouch flag from PlayerController, and the active weapon name from
 * PlayerCombat. Every peer reacts to changes through OnValueChanged callbacks that call ApplySkin
 * and UpdateWeaponVisual. Update then animates the body locally from measured speed, the
 * replicated crouch flag, and a damage flinch fed by PlayerCombat's HP callback. Remote players
 * also get a red damage tint, a sprint ghost trail faded out by GhostFade, and the weapon icon,
 * while the owner's own body and weapon sprites stay hidden.
 */
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;

[RequireComponent(typeof(PlayerController))]
[RequireComponent(typeof(PlayerCombat))]
[RequireComponent(typeof(TacticalInventoryUI))]
public class PlayerSkinManager : NetworkBehaviour
{
    /// <summary>
    /// Indexed by currentSkinIndex; an index outside the array makes ApplySkin return early,
    /// leaving the previous sprite and stats in place.
    /// </summary>
    public SkinData[] availableSkins;
    
    [Tooltip("Оставь пустым, скрипт сам найдет дочерний объект VisualSprite")]
    public SpriteRenderer playerSpriteRenderer;
    
    [Header("Weapon Visuals")]
    public SpriteRenderer weaponSpriteRenderer; 
    /// <summary>
    /// Set either in the Inspector or to the WeaponVisual object built in OnNetworkSpawn; Update
    /// bobs it only while the weapon renderer is enabled.
    /// </summary>
    public Transform weaponTransform;
    [Tooltip("Масштаб иконки оружия в руках")]
    public float weaponScaleMultiplier = 0.35f;
    [Tooltip("Базовое смещение оружия относительно центра игрока (X - вправо/влево, Y - высота)")]
    public Vector2 weaponOffset = new Vector2(0.2f, 0.5f); 
    
    /// <summary>
    /// Write permission is Owner, so only the owning client sets these three variables; other peers
    /// read them and react through the callbacks hooked in OnNetworkSpawn.
    /// </summary>
    public NetworkVariable<int> currentSkinIndex = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    /// <summary>
    /// FixedString128Bytes holds 125 bytes of UTF-8, so long item names (two bytes a Cyrillic
    /// letter) fit whole.
    /// </summary>
    public NetworkVariable<FixedString128Bytes> currentWeaponName = new NetworkVariable<FixedString128Bytes>("", NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public NetworkVariable<bool> isCrouchingNet = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    
    /// <summary>
    /// Rest scale and local position of the body sprite, set by ApplySkin from the skin's
    /// scaleMultiplier; every animation target in Update is derived from them. _baseScale keeps its
    /// default of zero until a skin with a sprite is applied.
    /// </summary>
    private Vector3 _baseScale;
    private Vector3 _baseLocalPos = Vector3.zero;
    private float _animTimer;
    /// <summary>
    /// Position from the previous Update, used to measure speed; it is seeded at spawn only on the
    /// owner.
    /// </summary>
    private Vector3 _lastPos;
    /// <summary>
    /// Set to 1 by OnDamageTaken and eased toward 0 in Update; drives both the red tint and the
    /// squash.
    /// </summary>
    private float _flinchIntensity = 0f;
    /// <summary>
    /// Countdown between ghost spawns while a remote player sprints.
    /// </summary>
    private float _ghostTimer = 0f;
    
    /// <summary>
    /// Keyed by item name; the sprites are created at runtime and destroyed in OnNetworkDespawn.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, Sprite> _cachedWeaponSprites = new System.Collections.Generic.Dictionary<string, Sprite>();

    public override void OnNetworkSpawn()
    {
        // When the renderer is not assigned, it is looked up on a child named VisualSprite, then
        // on the first SpriteRenderer in this object or its children.
        if (playerSpriteRenderer == null)
        {
            Transform visualTransform = transform.Find("VisualSprite");
            if (visualTransform != null)
            {
                playerSpriteRenderer = visualTransform.GetComponent<SpriteRenderer>();
            }
            else
            {
                playerSpriteRenderer = GetComponentInChildren<SpriteRenderer>();
            }
        }

        // The weapon renderer is a child of the body sprite, so it inherits the body's squash and
        // bob. The small negative z and the sorting order one above the body keep it drawn in
        // front.
        if (weaponSpriteRenderer == null && playerSpriteRenderer != null)
        {
            GameObject wepObj = new GameObject("WeaponVisual");
            wepObj.transform.SetParent(playerSpriteRenderer.transform);
            wepObj.transform.localPosition = new Vector3(weaponOffset.x, weaponOffset.y, -0.01f); 
            weaponSpriteRenderer = wepObj.AddComponent<SpriteRenderer>();
            weaponSpriteRenderer.sortingOrder = playerSpriteRenderer.sortingOrder + 1; 
            weaponTransform = wepObj.transform;
        }

        // The owner does not see its own body sprite.
        if (IsOwner && playerSpriteRenderer != null)
        {
            playerSpriteRenderer.enabled = false;
        }

        // Later changes arrive through these callbacks; the explicit calls at the end of this
        // method apply the values already held at spawn.
        currentSkinIndex.OnValueChanged += (oldVal, newVal) => ApplySkin(newVal);
        currentWeaponName.OnValueChanged += (oldVal, newVal) => UpdateWeaponVisual(newVal.ToString());
        
        // Unsubscribed again in OnNetworkDespawn.
        PlayerCombat combat = GetComponent<PlayerCombat>();
        combat.currentHP.OnValueChanged += OnDamageTaken;
        
        if (IsOwner)
        {
            currentSkinIndex.Value = NetworkMenu.SelectedSkinIndex;
            _lastPos = transform.position;
        }
        
        ApplySkin(currentSkinIndex.Value);
        UpdateWeaponVisual(currentWeaponName.Value.ToString());
    }

    /// <summary>
    /// Removes the HP subscription and destroys the sprites that UpdateWeaponVisual created with
    /// Sprite.Create.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        PlayerCombat combat = GetComponent<PlayerCombat>();
        combat.currentHP.OnValueChanged -= OnDamageTaken;
        foreach (Sprite sp in _cachedWeaponSprites.Values) Destroy(sp);
        _cachedWeaponSprites.Clear();
    }

    /// <summary>
    /// Any drop in HP restarts the flinch at full strength, whatever caused the drop; increases are
    /// ignored.
    /// </summary>
    private void OnDamageTaken(float oldHp, float newHp)
    {
        if (newHp < oldHp) // Игрок получил урон
        {
            _flinchIntensity = 1f; // Сильная вспышка на старте!
        }
    }

    private void Update()
    {
        if (!IsSpawned) return;
        
        if (IsOwner)
        {
            // Polls the menu selection, so a skin chosen while spawned is sent and applied
            // immediately.
            if (currentSkinIndex.Value != NetworkMenu.SelectedSkinIndex)
            {
                currentSkinIndex.Value = NetworkMenu.SelectedSkinIndex;
                ApplySkin(currentSkinIndex.Value);
            }
            
            PlayerController pc = GetComponent<PlayerController>();
            isCrouchingNet.Value = pc.isCrouching;
            
            PlayerCombat combat = GetComponent<PlayerCombat>();
            InventoryItem activeWep = combat.GetActiveWeapon();
            // No weapon, or an item without data, is sent as an empty name, which hides the icon
            // on other peers.
            string wepName = (activeWep != null && activeWep.data != null) ? activeWep.data.itemName : "";
            // The variable is written only when the held weapon changes, not every frame.
            if (currentWeaponName.Value.ToString() != wepName)
            {
                currentWeaponName.Value = new FixedString128Bytes(wepName);
            }
        }

        if (playerSpriteRenderer == null) return;

        // Speed is measured from this frame's displacement, so it works the same for the owner and
        // for replicated positions on other peers. For example, 0.05 units in a 0.0167 s frame is
        // about 3 units/s, which counts as walking; above 4 units/s counts as sprinting.
        float moveSpeed = Vector3.Distance(transform.position, _lastPos) / Time.deltaTime;
        _lastPos = transform.position;
        _animTimer += Time.deltaTime;

        // Плавное угасание вспышки урона
        _flinchIntensity = Mathf.Lerp(_flinchIntensity, 0f, Time.deltaTime * 5f);

        // Покраснение чужих игроков при получении урона
        if (!IsOwner)
        {
            // At 60 fps the lerp factor is 5/60 ≈ 0.083, so each frame keeps about 92% of the
            // flinch. The flinch falls below 0.05 after roughly 35 frames (about 0.6 s), and the
            // colour is then set back to white.
            if (_flinchIntensity > 0.05f)
            {
                playerSpriteRenderer.color = Color.Lerp(Color.white, new Color(0.9f, 0.2f, 0.2f, 1f), _flinchIntensity);
            }
            else
            {
                playerSpriteRenderer.color = Color.white;
            }
        }

        // Each branch below replaces these rest-pose targets.
        Vector3 targetScale = _baseScale;
        Vector3 targetPos = _baseLocalPos;

        // --- ПРИСЕД ---
        if (isCrouchingNet.Value)
        {
            // Crouching squashes the sprite to 65% height and widens it by 5%. It also lowers the
            // sprite by 0.175 of the base scale, which is half of the 35% height lost.
            targetScale = new Vector3(_baseScale.x * 1.05f, _baseScale.y * 0.65f, _baseScale.z);
            targetPos = new Vector3(_baseLocalPos.x, _baseLocalPos.y - (_baseScale.y * 0.175f), _baseLocalPos.z);
        }
        // --- ХОДЬБА ИЛИ СПРИНТ ---
        else if (moveSpeed > 0.1f)
        {
            // Above 4 units/s the step frequency and strength both rise by 1.5×.
            float sprintMult = moveSpeed > 4.0f ? 1.5f : 1.0f;
            float stepFreq = 12f * sprintMult;
            float stepStrength = 0.08f * sprintMult;
            
            // The absolute sine gives a bounce in [0, stepStrength] twice per sine period. For
            // example, a walking peak of 0.08 gives 92% height and 103.2% width.
            float step = Mathf.Abs(Mathf.Sin(_animTimer * stepFreq)) * stepStrength;
            targetScale = new Vector3(_baseScale.x * (1f + step * 0.4f), _baseScale.y * (1f - step), _baseScale.z);
            // The sprite is lowered by half the height lost, as when crouching.
            targetPos = new Vector3(_baseLocalPos.x, _baseLocalPos.y - (step * _baseScale.y * 0.5f), _baseLocalPos.z);

            // --- ПРИЗРАЧНЫЙ СЛЕД ПРИ СПРИНТЕ ---
            if (moveSpeed > 4.0f && !IsOwner)
            {
                // One ghost is spawned every 0.08 s. The timer is not reset when sprinting stops,
                // so its leftover value carries into the next sprint.
                _ghostTimer -= Time.deltaTime;
                if (_ghostTimer <= 0f)
                {
                    SpawnGhostTrail();
                    _ghostTimer = 0.08f;
                }
            }
        }
        // --- ПРОСТОЕ ДЫХАНИЕ ---
        else
        {
            // Adds ±0.015 to width and subtracts the same amount from height, with a period of
            // 2π/2.5 ≈ 2.5 s.
            float breath = Mathf.Sin(_animTimer * 2.5f) * 0.015f;
            targetScale = new Vector3(_baseScale.x + breath, _baseScale.y - breath, _baseScale.z);
        }

        // Сплющивание при получении урона
        targetScale.y *= (1f - (_flinchIntensity * 0.2f));
        // At full flinch, height is multiplied by 0.8 and width by 1.2; both return to 1 as the
        // flinch fades.
        targetScale.x *= (1f + (_flinchIntensity * 0.2f));

        // A lerp factor of deltaTime·12 (about 0.2 at 60 fps) eases the sprite between states
        // instead of snapping.
        playerSpriteRenderer.transform.localScale = Vector3.Lerp(playerSpriteRenderer.transform.localScale, targetScale, Time.deltaTime * 12f);
        playerSpriteRenderer.transform.localPosition = Vector3.Lerp(playerSpriteRenderer.transform.localPosition, targetPos, Time.deltaTime * 12f);

        // Анимация оружия в руках
        if (weaponTransform != null && weaponSpriteRenderer.enabled)
        {
            // The weapon bob uses the body's step and breath frequencies: ±0.05 while moving and
            // ±0.02 at rest. It eases at factor deltaTime·10, relative to weaponOffset in the body
            // sprite's local space.
            float wepBob = 0f;
            if (moveSpeed > 0.1f)
            {
                wepBob = Mathf.Sin(_animTimer * 12f) * 0.05f;
            }
            else
            {
                wepBob = Mathf.Sin(_animTimer * 2.5f) * 0.02f;
            }

            weaponTransform.localPosition = Vector3.Lerp(
                weaponTransform.localPosition, 
                new Vector3(weaponOffset.x, weaponOffset.y + wepBob, -0.01f), 
                Time.deltaTime * 10f
            );
        }
    }

    // Эффект призрака при спринте
    private void SpawnGhostTrail()
    {
        if (playerSpriteRenderer == null) return;

        // The ghost has no parent, so it stays where it spawned. It copies the body's world pose
        // and sprite, is tinted at half alpha, and is sorted one below the body.
        GameObject ghost = new GameObject("GhostTrail");
        ghost.transform.position = playerSpriteRenderer.transform.position;
        ghost.transform.rotation = playerSpriteRenderer.transform.rotation;
        ghost.transform.localScale = playerSpriteRenderer.transform.localScale;

        SpriteRenderer sr = ghost.AddComponent<SpriteRenderer>();
        sr.sprite = playerSpriteRenderer.sprite;
        sr.color = new Color(0.4f, 0.8f, 1f, 0.5f); // Холодный голубоватый
        sr.sortingOrder = playerSpriteRenderer.sortingOrder - 1;

        ghost.AddComponent<GhostFade>();
    }

    private void ApplySkin(int index)
    {
        if (availableSkins == null || index < 0 || index >= availableSkins.Length) return;

        SkinData skin = availableSkins[index];
        
        // These fallback metrics go to the controller when there is no body renderer or no skin
        // sprite.
        float spriteHeight = 2f;
        float spriteWidth = 1f;
        
        if (playerSpriteRenderer != null && skin.skinSprite != null)
        {
            playerSpriteRenderer.sprite = skin.skinSprite;
            _baseScale = Vector3.one * skin.scaleMultiplier;
            playerSpriteRenderer.transform.localScale = _baseScale;
            _baseLocalPos = Vector3.zero;
            
            // Bounds give the sprite's unscaled size in units. For example, a 1×2 sprite with
            // scaleMultiplier 0.5 reports width 0.5 and height 1.
            spriteHeight = skin.skinSprite.bounds.size.y * skin.scaleMultiplier;
            spriteWidth = skin.skinSprite.bounds.size.x * skin.scaleMultiplier;
        }
        
        PlayerController controller = GetComponent<PlayerController>();
        PlayerCombat combat = GetComponent<PlayerCombat>();
        if (controller != null)
        {
            controller.walkSpeed = skin.walkSpeedBase;
            controller.sprintSpeed = skin.sprintSpeedBase;
            controller.crouchSpeed = skin.crouchSpeedBase;
            controller.maxStamina = skin.staminaBonus;
            controller.staminaRegen = skin.staminaRegenBase;
            controller.jumpStaminaCost = skin.jumpStaminaCost;

            // Stamina is refilled to the new maximum only when it is at or below zero; otherwise
            // the current value carries over.
            if (controller.currentStamina <= 0f)
            {
                controller.currentStamina = skin.staminaBonus;
            }
            
            controller.ApplySkinMetrics(spriteHeight, spriteWidth); 
        }

        if (combat != null)
        {
            combat.aimSettleDuration = skin.aimSettleDuration;

            // ApplySkin runs on every peer, but HP is written only on the server, where it is
            // reset to the skin's hpBonus.
            if (IsServer)
            {
                combat.currentHP.Value = skin.hpBonus;
            }
        }
    }

    private void UpdateWeaponVisual(string wepName)
    {
        if (weaponSpriteRenderer == null || weaponTransform == null)
            return;

        // On the owner the weapon icon is always hidden, whatever the name.
        if (IsOwner)
        {
            weaponSpriteRenderer.enabled = false;
            return;
        }

        if (string.IsNullOrEmpty(wepName))
        {
            weaponSpriteRenderer.enabled = false;
            return;
        }

        TacticalInventoryUI inv = GetComponent<TacticalInventoryUI>();
        if (inv == null || inv.allGameItems == null)
            return;

        // Linear search by name: the first item with a matching name and an icon wins, and if none
        // matches the renderer is hidden below.
        foreach (ItemData item in inv.allGameItems)
        {
            if (item != null && item.itemName == wepName && item.icon != null)
            {
                // Sprites are made once per name and kept until despawn, so repeated weapon swaps
                // do not create new sprite objects.
                if (!_cachedWeaponSprites.ContainsKey(wepName))
                {
                    // The sprite spans the whole icon texture with a centred pivot, so it scales
                    // and bobs around its middle.
                    Rect rect = new Rect(0f, 0f, item.icon.width, item.icon.height);
                    Sprite sp = Sprite.Create(item.icon, rect, new Vector2(0.5f, 0.5f));
                    _cachedWeaponSprites[wepName] = sp;
                }
                
                weaponSpriteRenderer.sprite = _cachedWeaponSprites[wepName];
                weaponSpriteRenderer.enabled = true;
                weaponTransform.localScale = new Vector3(weaponScaleMultiplier, weaponScaleMultiplier, weaponScaleMultiplier);
                return;
            }
        }
        
        weaponSpriteRenderer.enabled = false;
    }
}

// Скрипт для плавного исчезновения призрачного следа
public class GhostFade : MonoBehaviour
{
    private SpriteRenderer sr;
    private float alpha;

    /// <summary>
    /// Fades from the starting alpha at 1.5 per second and destroys the object 0.4 s after Start.
    /// From the 0.5 alpha set by SpawnGhostTrail, alpha reaches zero after about 0.33 s.
    /// </summary>
    void Start()
    {
        sr = GetComponent<SpriteRenderer>();
        alpha = sr.color.a;
        Destroy(gameObject, 0.4f);
    }

    void Update()
    {
        alpha -= Time.deltaTime * 1.5f;
        if (sr != null)
        {
            sr.color = new Color(sr.color.r, sr.color.g, sr.color.b, alpha);
        }
    }
}
