/*
 * Moves a first-person networked character for its owning client only: the owner reads input,
 * drives the CharacterController and builds its own camera at spawn. Each frame Update runs look
 * and then movement, which covers crouch toggling, timed slides, sprinting against a stamina pool
 * with an exhaustion latch, jumps or ledge vaults, gravity and landing detection. LateUpdate then
 * poses the camera from the state movement left behind: stance flags, smoothed velocity, landing
 * dip and this frame's raw mouse and strafe input. While a menu or a lost match blocks input, only
 * gravity keeps acting, and health drops from the combat component feed a decaying camera flinch.
 */
using System;
using UnityEngine;
using Unity.Netcode;

[RequireComponent(typeof(CharacterController))]
public class PlayerController : NetworkBehaviour
{
    [Header("Movement Speeds (Set by Skin)")]
    public float walkSpeed = 3f;
    public float sprintSpeed = 4.5f;
    public float crouchSpeed = 1.5f;
    public float slideSpeed = 6.2f;
    /// <summary>
    /// These two are multipliers on the target speed, and both apply when moving diagonally
    /// backwards (3 × 0.75 × 0.85 ≈ 1.91 at walk).
    /// </summary>
    public float strafeSlowdown = 0.85f;
    public float backwardSlowdown = 0.75f;

    [Header("Physics (Auto-scaled)")]
    public float gravity = -18f;
    public float jumpForce = 5.5f;
    /// <summary>
    /// Replaces any downward velocity while grounded, so the controller keeps pressing into the
    /// floor instead of building up gravity.
    /// </summary>
    public float groundedDownForce = -8f;
    [HideInInspector] public float baseColliderHeight = 2f;
    [HideInInspector] public float baseColliderRadius = 0.4f;

    [Header("Stamina System (Set by Skin)")]
    public float maxStamina = 100f;
    public float currentStamina;
    public float staminaDrain = 18f;
    public float staminaRegen = 12f;
    public float jumpStaminaCost = 15f;
    public float slideStaminaCost = 20f;
    /// <summary>
    /// Latch: set when stamina reaches zero and cleared only once it regenerates to 25% of max (25
    /// of 100), blocking sprint in between.
    /// </summary>
    [HideInInspector] public bool isStaminaExhausted = false;

    [Header("Jump Mechanics")]
    public float jumpCooldown = 2.5f;
    /// <summary>
    /// Time.time after which a jump is allowed; only a real jump sets it, a vault does not.
    /// </summary>
    private float _nextJumpTime;

    [Header("Camera & Look")]
    public float mouseSensitivity = 1.8f;
    public float upDownRange = 85f;
    /// <summary>
    /// Camera heights above the transform pivot; ApplySkinMetrics overwrites them from the sprite
    /// height.
    /// </summary>
    [HideInInspector] public float normalHeight = 1.8f;
    [HideInInspector] public float crouchHeight = 1.0f;
    [HideInInspector] public float slideHeight = 0.65f;

    [Header("Tactical Camera FX")]
    public float leanDistance = 0.4f;
    public float leanAngle = 12f;

    [Header("Tarkov Camera Sway & Bobbing")]
    public float bobSpeed = 9.5f;
    public float bobAmountX = 0.035f;
    public float bobAmountY = 0.022f;
    public float strafeTiltAngle = 2.5f;
    public float mouseTiltAngle = 1.6f;
    public float tiltSmoothing = 8f;

    [Header("Dynamic Inertia & Momentum")]
    public float accelerationSmooth = 8.5f;
    public float decelerationSmooth = 11f;
    public float airControlFactor = 0.35f;

    [Header("Landing Impact & Spring FX")]
    public float landingImpactMultiplier = 0.022f;
    public float maxLandingCompression = 0.20f;
    public float springRecoverySpeed = 8f;
    
    private Vector2 _smoothBobVector = Vector2.zero;
    private CharacterController _cc;
    private Camera _cam;
    private PlayerCombat _combat;
    private PlayerSoundManager _soundManager;
    private RetroTerminalVisuals _retroVisuals;
    
    private float _verticalRotation;
    private Vector3 _velocity;
    private Vector3 _currentMoveVelocity;
    private float _targetHeight;
    private float _currentCameraHeight;
    private float _currentLeanPos;
    private float _currentLeanRot;
    /// <summary>
    /// Degrees of random camera shake, set by OnHealthChanged and decayed each LateUpdate.
    /// </summary>
    private float _flinchIntensity = 0f;
    
    public bool isCrouching = false;
    public bool isSprinting = false;
    public bool isSliding = false;
    private float _slideTimer = 0f;
    private const float SLIDE_DURATION = 0.75f;
    private Vector3 _slideDirection;
    private float _bobTimer = 0f;
    private float _bobWeight = 0f;
    private float _breathTimer = 0f;
    private float _currentStrafeTilt = 0f;
    private float _currentMouseTilt = 0f;
    private float _currentAccelPitch = 0f;
    /// <summary>
    /// Raw axis values captured in Update for the tilt built in LateUpdate; zeroed while a menu
    /// blocks input so the tilt relaxes.
    /// </summary>
    private float _mouseXFrame = 0f;
    private float _inputXFrame = 0f;
    private float _stepDistanceCounter = 0f;
    private Vector3 _lastFlatPos;
    private bool _wasGrounded = true;
    private float _landingOffset = 0f;
    /// <summary>
    /// Last frame's vertical velocity, read on landing because the grounded branch has already
    /// reset _velocity.y by then.
    /// </summary>
    private float _lastVerticalVelocity = 0f;
    private float _airTime = 0f;
    private bool _isVaulting = false;
    private Vector3 _vaultStartPos, _vaultTargetPos;
    /// <summary>
    /// Vault progress runs from 0 to 1; at speed 4.5 a vault takes about 0.22 s.
    /// </summary>
    private float _vaultProgress = 0f, _vaultSpeed = 4.5f;
    private float _baseCameraFOV = 60f;

    public override void OnNetworkSpawn()
    {
        // All setup happens only for the owner; on other instances the references stay null and
        // Update and LateUpdate return at once.
        if (IsOwner)
        {
            _cc = GetComponent<CharacterController>();
            _combat = GetComponent<PlayerCombat>();
            _soundManager = GetComponent<PlayerSoundManager>();
            currentStamina = maxStamina;
            isStaminaExhausted = false;

            // Removes every AudioListener already in the scene, so the listener added to the new
            // camera is the only one.
            AudioListener[] existingListeners = FindObjectsByType<AudioListener>(FindObjectsSortMode.None);
            foreach (var audioL in existingListeners) Destroy(audioL);
            
            GameObject camObj = new GameObject("PlayerLocalCamera");
            _cam = camObj.AddComponent<Camera>();
            camObj.AddComponent<AudioListener>();
            // Parented to the player so the yaw from transform.Rotate carries the camera; pitch is
            // applied only to the camera's local rotation.
            camObj.transform.SetParent(transform);
            
            var urpData = camObj.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
            urpData.renderPostProcessing = true;
            
            _retroVisuals = camObj.AddComponent<RetroTerminalVisuals>();
            _retroVisuals.targetHorizontalResolution = 640;
            _retroVisuals.lock16x9Aspect = true;
            _retroVisuals.ditherIntensity = 0.10f;
            _retroVisuals.ditherPixelScale = 1;
            _retroVisuals.blackCrush = 0f;
            _retroVisuals.contrastBoost = 0f;
            _retroVisuals.phosphorGrid = 0.10f;
            _retroVisuals.vignetteDepth = 0.10f;

            _baseCameraFOV = _cam.fieldOfView;
            _targetHeight = normalHeight;
            _currentCameraHeight = normalHeight;
            camObj.transform.localPosition = new Vector3(0f, _targetHeight, 0f);
            
            // Removed again in OnNetworkDespawn.
            _combat.currentHP.OnValueChanged += OnHealthChanged;
            _lastFlatPos = new Vector3(transform.position.x, 0f, transform.position.z);
            _currentMoveVelocity = Vector3.zero;
        }
    }

    public override void OnNetworkDespawn()
    {
        if (IsOwner && _combat != null)
            _combat.currentHP.OnValueChanged -= OnHealthChanged;
    }

    /// <summary>
    /// Example: spriteHeight 2, width 1 gives a collider 2 high with radius Clamp(0.35, 0.25, 0.55)
    /// = 0.35 and eye heights 1.76, 1.04 and 0.76. Called before spawn, only the fields change,
    /// since _cc and _cam are still null.
    /// </summary>
    public void ApplySkinMetrics(float spriteHeight, float spriteWidth)
    {
        baseColliderHeight = Mathf.Max(1.2f, spriteHeight);
        baseColliderRadius = Mathf.Clamp(spriteWidth * 0.35f, 0.25f, 0.55f);

        normalHeight = spriteHeight * 0.88f;
        crouchHeight = spriteHeight * 0.52f;
        slideHeight = spriteHeight * 0.38f;

        if (_cc != null)
        {
            _cc.height = baseColliderHeight;
            _cc.radius = baseColliderRadius;
            // Center at half height keeps the collider's bottom on the transform pivot.
            _cc.center = new Vector3(0f, baseColliderHeight * 0.5f, 0f);
        }

        _targetHeight = normalHeight;
        _currentCameraHeight = normalHeight;
        if (_cam != null)
        {
            _cam.transform.localPosition = new Vector3(0f, normalHeight, 0f);
        }
    }
    private void OnHealthChanged(float previousValue, float newValue)
    {
        // Only losses of 2 HP or more flinch; 5 damage gives 1.75, raised to 3, and 40 gives 14,
        // capped at 12.
        if (newValue < previousValue)
        {
            float damageTaken = previousValue - newValue;
            if (damageTaken >= 2f)
            {
                _flinchIntensity = Mathf.Clamp(damageTaken * 0.35f, 3f, 12f);
            }
        }
    }

    private void Update()
    {
        if (!IsOwner) return;
        bool isMatchLost = _combat != null && PlayerCombat.IsMatchLost.Value;
        bool isMenuBlocked = TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen || isMatchLost;
        // When the game is inactive this returns before anything, so even gravity stops.
        if (!NetworkMenu.IsGameActive) return;

        // Horizontal momentum is dropped at once, but gravity still runs so a blocked player
        // cannot hang in the air.
        if (isMenuBlocked)
        {
            _mouseXFrame = 0;
            _inputXFrame = 0;
            _currentMoveVelocity = Vector3.zero;
            if (_cc.isGrounded && _velocity.y < 0) _velocity.y = groundedDownForce;
            _velocity.y += gravity * Time.deltaTime;
            _cc.Move(_velocity * Time.deltaTime);
            return;
        }

        HandleLook();
        HandleMovement();
    }

    /// <summary>
    /// LateUpdate runs after every Update, so the camera uses this frame's movement results.
    /// </summary>
    private void LateUpdate()
    {
        if (!IsOwner || !NetworkMenu.IsGameActive) return;
        bool isMatchLost = _combat != null && PlayerCombat.IsMatchLost.Value;
        if (TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen || isMatchLost) return;
        HandleTacticalCamera();
    }

    private void HandleLook()
    {
        // A loaded profile's sensitivity overrides the inspector value.
        float sens = EconomyManager.Profile != null ? EconomyManager.Profile.mouseSens : mouseSensitivity;
        _mouseXFrame = Input.GetAxisRaw("Mouse X");
        float mouseX = _mouseXFrame * sens;
        float mouseY = Input.GetAxisRaw("Mouse Y") * sens;
        if (_combat != null && _combat.isADS) { mouseX *= 0.45f; mouseY *= 0.45f; }

        // Pitch is only stored here and applied in HandleTacticalCamera; subtracting makes moving
        // the mouse up look up.
        _verticalRotation -= mouseY;
        _verticalRotation = Mathf.Clamp(_verticalRotation, -upDownRange, upDownRange);
        transform.Rotate(0, mouseX, 0);
    }

    /// <summary>
    /// A squared speed of 0.05 is about 0.22 units per second.
    /// </summary>
    public bool IsMoving() => _currentMoveVelocity.sqrMagnitude > 0.05f;

    private void HandleMovement()
    {
        // The controller is disabled so the transform can be placed directly, without collision,
        // along a straight lerp plus a sine arc that peaks 0.35 high halfway. Progress can
        // overshoot 1, so the end snaps to the target; returning early skips input, stamina and
        // gravity for the vault's duration.
        if (_isVaulting)
        {
            _cc.enabled = false;
            _vaultProgress += Time.deltaTime * _vaultSpeed;
            float sineHop = Mathf.Sin(_vaultProgress * Mathf.PI) * 0.35f;
            Vector3 nextPos = Vector3.Lerp(_vaultStartPos, _vaultTargetPos, _vaultProgress);
            nextPos.y += sineHop;
            transform.position = nextPos;
            
            if (_vaultProgress >= 1f)
            {
                _isVaulting = false;
                transform.position = _vaultTargetPos;
                _cc.enabled = true;
                _velocity.y = groundedDownForce;
            }
            return;
        }

        // Being downed forces a crouch every frame, overriding the control key.
        if (_combat != null && _combat.isDowned.Value)
        {
            isCrouching = true;
            isSprinting = false;
            isSliding = false;
        }
        else if (Input.GetKeyDown(KeyCode.LeftControl))
        {
            // Checked before isSprinting is recomputed, so it sees last frame's sprint state; a
            // slide also needs speed above 1.1 × walk (3.3 by default) and enough stamina,
            // otherwise the key toggles crouch unless a slide is running.
            if (isSprinting && _currentMoveVelocity.magnitude > (walkSpeed * 1.1f) && !isSliding && currentStamina >= slideStaminaCost)
            {
                StartSlide();
            }
            else if (!isSliding)
            {
                isCrouching = !isCrouching;
            }
        }

        _inputXFrame = Input.GetAxisRaw("Horizontal");
        float z = Input.GetAxisRaw("Vertical");
        // Normalized so diagonal input is not faster than straight input.
        Vector2 input = new Vector2(_inputXFrame, z).normalized;

        bool wantsToSprint = Input.GetKey(KeyCode.LeftShift) && z > 0 && !_combat.isADS && !isStaminaExhausted && !isCrouching;
        isSprinting = wantsToSprint && currentStamina > 0f && !_combat.isDowned.Value && !isSliding;

        Vector3 targetMove = Vector3.zero;
        if (isSliding)
        {
            // Speed eases from slideSpeed to crouchSpeed with SmoothStep over 0.75 s; halfway that
            // is 3.85 with defaults. Direction stays locked from the start and stamina drains at
            // 1.5× the sprint rate.
            _slideTimer += Time.deltaTime;
            float normalizedSlideTime = _slideTimer / SLIDE_DURATION;
            float currentSlideSpeed = Mathf.Lerp(slideSpeed, crouchSpeed, Mathf.SmoothStep(0f, 1f, normalizedSlideTime));
            targetMove = _slideDirection * currentSlideSpeed;
            currentStamina -= staminaDrain * 1.5f * Time.deltaTime;

            // A slide ends on timeout, backward input or aiming, always leaving the player
            // crouched.
            if (_slideTimer >= SLIDE_DURATION || z < 0 || (_combat != null && _combat.isADS))
            {
                isSliding = false;
                isCrouching = true;
            }
        }
        else
        {
            // Example: walking back while strafing at 40 HP gives 3 × 0.75 × 0.85 × 0.8 ≈ 1.53
            // before the combat multiplier and mutator.
            float targetSpeed = isCrouching ? crouchSpeed : (isSprinting ? sprintSpeed : walkSpeed);
            if (z < 0) targetSpeed *= backwardSlowdown;
            if (Mathf.Abs(_inputXFrame) > 0.1f) targetSpeed *= strafeSlowdown;

            float hp = _combat.currentHP.Value;
            if (hp <= 25f) targetSpeed *= 0.55f;
            else if (hp <= 50f) targetSpeed *= 0.80f;

            if (_combat != null) targetSpeed *= _combat.GetSpeedMultiplier();
            if (NetworkMenu.MutatorIncreasedSpeed) targetSpeed *= 1.5f;

            targetMove = (transform.right * input.x + transform.forward * input.y) * targetSpeed;
        }

        // Uses the acceleration rate when the target is faster than the current velocity, else the
        // deceleration rate, cut to 35% in the air; at 60 fps, 8.5 × dt closes about 14% of the
        // gap per frame.
        float dynamicSmoothSpeed = (targetMove.sqrMagnitude > _currentMoveVelocity.sqrMagnitude) ? accelerationSmooth : decelerationSmooth;
        if (!_cc.isGrounded) dynamicSmoothSpeed *= airControlFactor;
        _currentMoveVelocity = Vector3.Lerp(_currentMoveVelocity, targetMove, Time.deltaTime * dynamicSmoothSpeed);

        // Sprinting with movement drains stamina; otherwise, unless sliding, it regenerates at
        // full rate when still or crouched and at 45% while moving, 5.4 per second with defaults.
        if (isSprinting && targetMove.magnitude > 0.1f)
            currentStamina -= staminaDrain * Time.deltaTime;
        else if (!isSliding && currentStamina < maxStamina)
        {
            float multiplier = (targetMove.magnitude < 0.1f || isCrouching) ? 1.0f : 0.45f;
            currentStamina += staminaRegen * multiplier * Time.deltaTime;
        }

        currentStamina = Mathf.Clamp(currentStamina, 0f, maxStamina);
        if (currentStamina <= 0f) isStaminaExhausted = true;
        else if (currentStamina >= maxStamina * 0.25f) isStaminaExhausted = false;

        // TryVault runs first, so a ledge ahead vaults instead of jumping, and it has no grounded
        // check or cooldown; a plain jump needs the ground.
        if (Input.GetButtonDown("Jump") && currentStamina >= jumpStaminaCost && !isCrouching && !_combat.isADS && Time.time >= _nextJumpTime)
        {
            if (!TryVault() && _cc.isGrounded)
            {
                _velocity.y = jumpForce;
                currentStamina -= jumpStaminaCost;
                if (currentStamina <= 0f) isStaminaExhausted = true;
                _nextJumpTime = Time.time + jumpCooldown;
            }
        }

        // Reflects the previous Move, since this frame's Move has not run yet.
        bool grounded = _cc.isGrounded;
        if (!grounded)
        {
            _airTime += Time.deltaTime;
            _velocity.y += gravity * Time.deltaTime;
        }
        else
        {
            // A landing after more than 0.22 s airborne and a fall faster than 4.5 dips the
            // camera: falling at 9 gives 9 × 0.022 = 0.198, inside 0.04 to 0.20.
            if (!_wasGrounded && _airTime > 0.22f)
            {
                float fallSpeed = Mathf.Abs(_lastVerticalVelocity);
                if (fallSpeed > 4.5f)
                {
                    _landingOffset = Mathf.Clamp(fallSpeed * landingImpactMultiplier, 0.04f, maxLandingCompression);
                    if (_soundManager != null) _soundManager.ExecuteStep(0.85f);
                }
            }
            _airTime = 0f;
            // Only downward velocity is reset, so a jump velocity set earlier this frame survives.
            if (_velocity.y < 0f) _velocity.y = groundedDownForce;
        }
        _lastVerticalVelocity = _velocity.y;
        _wasGrounded = grounded;

        Vector3 combinedMove = (_currentMoveVelocity + _velocity) * Time.deltaTime;
        _cc.Move(combinedMove);

        // Collider shrinks to 38% when sliding or 52% when crouching, easing at 10 × dt; the
        // center follows so the feet stay on the pivot.
        float targetCharHeight = isSliding ? (baseColliderHeight * 0.38f) : (isCrouching ? (baseColliderHeight * 0.52f) : baseColliderHeight);
        if (Mathf.Abs(_cc.height - targetCharHeight) > 0.01f)
        {
            _cc.height = Mathf.Lerp(_cc.height, targetCharHeight, Time.deltaTime * 10f);
            _cc.center = new Vector3(0f, _cc.height * 0.5f, 0f);
        }
    }

    /// <summary>
    /// Clears sprint and crouch so the slide branch of HandleMovement takes over, and locks the
    /// slide to the current facing.
    /// </summary>
    private void StartSlide()
    {
        isSliding = true;
        isSprinting = false;
        isCrouching = false;
        _slideTimer = 0f;
        _slideDirection = transform.forward;
        currentStamina -= slideStaminaCost;
        if (currentStamina <= 0f) isStaminaExhausted = true;
        if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Vault);
    }

    /// <summary>
    /// Casts forward at three heights above the feet, skipping player and enemy hits, then casts
    /// down from 0.4 past the hit and 1.5 × normalHeight up. With normalHeight 1.8 the down ray
    /// starts 2.7 up and accepts a top 0.15 to 2.34 above the feet. The first height that succeeds
    /// sets the vault target 0.35 beyond and 0.05 above the ledge point.
    /// </summary>
    private bool TryVault()
    {
        float[] chestHeights = new float[] { 0.35f, 0.80f, 1.25f };
        int vaultMask = ~(1 << LayerMask.NameToLayer("Ignore Raycast") | 1 << LayerMask.NameToLayer("Loot") | 1 << LayerMask.NameToLayer("Decal"));

        foreach (float chestY in chestHeights)
        {
            RaycastHit hitFwd;
            if (Physics.Raycast(transform.position + Vector3.up * chestY, transform.forward, out hitFwd, 1.5f, vaultMask, QueryTriggerInteraction.Ignore))
            {
                if (hitFwd.collider.GetComponentInParent<PlayerCombat>() != null || hitFwd.collider.GetComponentInParent<EnemyAI>() != null) continue;

                RaycastHit hitTop;
                Vector3 ledgeCheckPos = transform.position + transform.forward * (hitFwd.distance + 0.4f) + Vector3.up * (normalHeight * 1.5f);
                if (Physics.Raycast(ledgeCheckPos, Vector3.down, out hitTop, normalHeight * 1.8f, vaultMask, QueryTriggerInteraction.Ignore))
                {
                    float platformRelHeight = hitTop.point.y - transform.position.y;
                    if (platformRelHeight > 0.15f && platformRelHeight < normalHeight * 1.30f)
                    {
                        _isVaulting = true;
                        if (_soundManager != null) _soundManager.ExecuteAction(PlayerSoundManager.ActionSound.Vault);
                        _vaultStartPos = transform.position;
                        _vaultTargetPos = hitTop.point + transform.forward * 0.35f + Vector3.up * 0.05f;
                        _vaultProgress = 0f;
                        
                        currentStamina -= jumpStaminaCost;
                        if (currentStamina <= 0f) { currentStamina = 0f; isStaminaExhausted = true; }
                        return true;
                    }
                }
            }
        }
        
        return false;
    }

    private void HandleTacticalCamera()
    {
        if (isSliding) _targetHeight = slideHeight;
        else if (isCrouching) _targetHeight = crouchHeight;
        else _targetHeight = normalHeight;

        // Eye height eases toward the stance height at 10 × dt.
        _currentCameraHeight = Mathf.Lerp(_currentCameraHeight, _targetHeight, Time.deltaTime * 10f);

        float targetLean = 0f;
        if (Input.GetKey(KeyCode.Q)) targetLean = -1f;
        // E is checked second, so it wins when both keys are held; the roll takes the opposite
        // sign of the lean offset.
        if (Input.GetKey(KeyCode.E)) targetLean = 1f;
        if (isSprinting || isSliding) targetLean = 0f;

        _currentLeanPos = Mathf.Lerp(_currentLeanPos, targetLean * leanDistance, Time.deltaTime * 9f);
        _currentLeanRot = Mathf.Lerp(_currentLeanRot, targetLean * -leanAngle, Time.deltaTime * 9f);

        float strafeTilt = -_inputXFrame * strafeTiltAngle;
        float mouseTilt = -_mouseXFrame * mouseTiltAngle;
        if (isSliding) strafeTilt += 3.5f;

        float forwardVelocityDot = Vector3.Dot(_currentMoveVelocity, transform.forward);
        // Forward speed × 0.35 in degrees, clamped to ±2; full sprint at 4.5 gives about 1.58.
        float accelPitch = Mathf.Clamp(forwardVelocityDot * 0.35f, -2f, 2f);
        _currentAccelPitch = Mathf.Lerp(_currentAccelPitch, accelPitch, Time.deltaTime * 6f);

        _currentStrafeTilt = Mathf.Lerp(_currentStrafeTilt, strafeTilt, Time.deltaTime * tiltSmoothing);
        _currentMouseTilt = Mathf.Lerp(_currentMouseTilt, mouseTilt, Time.deltaTime * tiltSmoothing);

        float actualSpeed = _currentMoveVelocity.magnitude;
        // Head bob only runs on the ground above 0.15 speed, and never while downed, vaulting or
        // sliding.
        bool actuallyMoving = _cc.isGrounded && actualSpeed > 0.15f && _combat != null && !_combat.isDowned.Value && !_isVaulting && !isSliding;
        
        float targetBobWeight = actuallyMoving ? 1f : 0f;
        _bobWeight = Mathf.Lerp(_bobWeight, targetBobWeight, Time.deltaTime * 8f);

        if (_bobWeight > 0.01f)
        {
            // Bob frequency scales with speed relative to the current gait's top speed, clamped
            // between 0.4 and 1.2.
            float speedFactor = isSprinting ? (actualSpeed / sprintSpeed) : (actualSpeed / walkSpeed);
            _bobTimer += Time.deltaTime * bobSpeed * Mathf.Clamp(speedFactor, 0.4f, 1.2f);
        }

        Vector2 combinedBob = Vector2.zero;
        float handMomentumTilt = 0f;
        
        if (_bobWeight > 0.01f)
        {
            combinedBob.x = Mathf.Sin(_bobTimer) * (bobAmountX * _bobWeight);
            // (cos 2t − 1) × 0.5 ranges from −1 to 0, so the camera only dips, twice per
            // side-to-side sway cycle.
            combinedBob.y = (Mathf.Cos(_bobTimer * 2f) - 1f) * 0.5f * (bobAmountY * _bobWeight);
            handMomentumTilt = Mathf.Sin(_bobTimer) * (_bobWeight * 0.6f);
        }

        // Breathing sway fades in as the bob fades out, faster and three times stronger when
        // exhausted.
        if (_bobWeight < 0.5f)
        {
            float breathSpeed = isStaminaExhausted ? 4.5f : 2.0f;
            float breathStr = isStaminaExhausted ? 0.012f : 0.004f;
            _breathTimer += Time.deltaTime * breathSpeed;
            combinedBob.y += Mathf.Sin(_breathTimer) * breathStr;
        }

        _smoothBobVector = Vector2.Lerp(_smoothBobVector, combinedBob, Time.deltaTime * 12f);

        // Horizontal travel builds a step counter; each threshold crossing plays a step, grants 10
        // to 30 money (int Range excludes 31) and records the distance.
        if (actuallyMoving)
        {
            Vector3 currentFlatPos = new Vector3(transform.position.x, 0f, transform.position.z);
            float distanceCovered = Vector3.Distance(currentFlatPos, _lastFlatPos);
            _lastFlatPos = currentFlatPos;
            _stepDistanceCounter += distanceCovered;

            float threshold = isCrouching ? 1.1f : (isSprinting ? 1.8f : 1.4f);
            if (_stepDistanceCounter >= threshold)
            {
                if (_soundManager != null)
                {
                    float stepVolume = isSprinting ? 0.9f : (isCrouching ? 0.3f : 0.6f);
                    _soundManager.ExecuteStep(stepVolume);
                }
                
                if (EconomyManager.Instance != null)
                {
                    int passiveMoney = UnityEngine.Random.Range(10, 31);
                    EconomyManager.Instance.AddMoneyLocal(passiveMoney);
                }
                
                PlayerStatsManager.RecordDistance(_stepDistanceCounter);
                MatchDebriefManager.RegisterDistance(_stepDistanceCounter);
                _stepDistanceCounter = 0f;
            }
        }
        else
        {
            // Resetting here means travel while not counted as walking, such as sliding or
            // falling, is never added later.
            _lastFlatPos = new Vector3(transform.position.x, 0f, transform.position.z);
        }

        _landingOffset = Mathf.Lerp(_landingOffset, 0f, Time.deltaTime * springRecoverySpeed);

        // _smoothBobVector and _landingOffset are fields, so this damping carries over and
        // compounds each frame while aiming.
        if (_combat != null && _combat.isADS)
        {
            strafeTilt *= 0.12f; mouseTilt *= 0.12f; _smoothBobVector *= 0.08f;
            handMomentumTilt *= 0.08f; _landingOffset *= 0.15f;
        }

        _flinchIntensity = Mathf.Lerp(_flinchIntensity, 0f, Time.deltaTime * 10f);
        float shakeX = UnityEngine.Random.Range(-_flinchIntensity, _flinchIntensity);
        float shakeY = UnityEngine.Random.Range(-_flinchIntensity, _flinchIntensity);
        float shakeRoll = UnityEngine.Random.Range(-_flinchIntensity, _flinchIntensity);

        // Lean and bob move the camera sideways; bob and the landing dip shift its height.
        _cam.transform.localPosition = new Vector3(_currentLeanPos + _smoothBobVector.x, _currentCameraHeight + _smoothBobVector.y - _landingOffset, 0f);

        float combinedRotZ = _currentLeanRot + _currentStrafeTilt + _currentMouseTilt + handMomentumTilt + shakeRoll;
        // Mouse pitch, acceleration pitch and flinch build X, flinch alone builds Y, and lean,
        // tilts, hand sway and flinch roll build Z.
        _cam.transform.localRotation = Quaternion.Euler(_verticalRotation + _currentAccelPitch + shakeX, shakeY, combinedRotZ);

        if (_cam != null)
        {
            // While aiming, this method leaves the field of view unchanged.
            if (_combat == null || !_combat.isADS)
            {
                float targetFOV = _baseCameraFOV;
                if (isSliding) targetFOV += 6f;
                else if (isSprinting) targetFOV += 3.5f;
                _cam.fieldOfView = Mathf.Lerp(_cam.fieldOfView, targetFOV, Time.deltaTime * 8f);
            }
        }
    }

    /// <summary>
    /// Subtracting kicks the view up like mouse-up input; the pitch limit is reapplied only at the
    /// next HandleLook, and yaw gets a random kick within ±hRecoil.
    /// </summary>
    public void ApplyRecoil(float vRecoil, float hRecoil)
    {
        _verticalRotation -= vRecoil;
        float hKick = UnityEngine.Random.Range(-hRecoil, hRecoil);
        transform.Rotate(0, hKick, 0);
    }
}
