/*
 * Moves a visible projectile itself each frame under a downward drop, raycasting along each step
 * to find hits. On a hit it applies damage, spawns blood or surface decals and plays a positional
 * impact sound. Setup must be called right after spawning: it stores the ballistic, effect and
 * audio settings, sets the scale to zero and builds the trail. Update then grows the projectile
 * over its first 35 ms while it flies. Damage is applied only by an instance set up with isServer
 * true, but effects and sound are spawned by every instance. Layer indices and masks are cached in
 * static fields shared by all bullets.
 */
using UnityEngine;
using Unity.Netcode;

public class PhysicalBullet : MonoBehaviour
{
    private Vector3 _dir;
    private float _speed;
    /// <summary>
    /// Downward acceleration in units per second squared, subtracted from the vertical velocity
    /// every frame.
    /// </summary>
    private float _drop;
    private float _damage;
    private int _armorPenetration;
    private GameObject _decalPrefab;
    private float _decalScale;
    private GameObject _bloodPrefab;
    private float _bloodScale;
    private bool _isServer;
    /// <summary>
    /// A hit on exactly this GameObject is ignored. The comparison uses the collider's own
    /// GameObject, so a collider on a child of the shooter does not match.
    /// </summary>
    private GameObject _shooter;

    private AudioClip _hitFlesh;
    private AudioClip _hitEnv;

    /// <summary>
    /// -1 means not yet resolved. NameToLayer also returns -1 for a layer that does not exist, in
    /// which case the lookup is repeated on each Awake.
    /// </summary>
    private static int _ignoreRaycastLayer = -1;
    private static int _decalLayer = -1;
    private static int _bulletIgnoreMask = -1;
    private static int _envHitMask = -1;

    private void Awake()
    {
        if (_ignoreRaycastLayer == -1) _ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
        if (_decalLayer == -1) _decalLayer = LayerMask.NameToLayer("Decal");
        
        if (_bulletIgnoreMask == -1)
        {
            int loot = LayerMask.NameToLayer("Loot");
            int ign = LayerMask.NameToLayer("Ignore Raycast");
            int dec = LayerMask.NameToLayer("Decal");
            // Every layer except Loot, Ignore Raycast and Decal, so bullet rays pass through
            // pickups, other bullets (moved to Ignore Raycast in Setup) and existing decals.
            _bulletIgnoreMask = ~((1 << loot) | (1 << ign) | (1 << dec));
        }
        
        if (_envHitMask == -1)
        {
            int loot = LayerMask.NameToLayer("Loot");
            int ign = LayerMask.NameToLayer("Ignore Raycast");
            int dec = LayerMask.NameToLayer("Decal");
            int enemy = LayerMask.NameToLayer("Enemy");
            // Like the bullet mask but also excludes Enemy, so blood and extra decal rays land on
            // the surroundings rather than on an enemy body.
            _envHitMask = ~((1 << loot) | (1 << ign) | (1 << dec) | (1 << enemy));
        }
    }

    public void Setup(Vector3 dir, float speed, float drop, float damage, int armorPenetration, 
                      GameObject decalPrefab, float decalScale, GameObject bloodPrefab, float bloodScale,
                      float bulletScale, bool isServer, GameObject shooter, AudioClip hitFlesh, AudioClip hitEnv)
    {
        // Normalizing lets speed alone set the velocity magnitude: dir (0,0,2) with speed 300
        // gives velocity (0,0,300).
        _dir = dir.normalized;
        _speed = speed; _drop = drop; _damage = damage; _armorPenetration = armorPenetration;
        _decalPrefab = decalPrefab; _decalScale = decalScale; _bloodPrefab = bloodPrefab; _bloodScale = bloodScale;
        _isServer = isServer; _shooter = shooter;
        _hitFlesh = hitFlesh; _hitEnv = hitEnv;

        // Bullets sit on a layer their own raycasts exclude, so one bullet's ray never stops on
        // another bullet.
        if (_ignoreRaycastLayer != -1) gameObject.layer = _ignoreRaycastLayer;
        
        // Начальные значения анимации
        _maxVisualScale = bulletScale * 0.75f; // Компактная сияющая сфера
        // Example: bulletScale 0.1 gives a full sphere width of 0.075 and a full trail width of
        // 0.2625.
        _maxTrailWidth = _maxVisualScale * 3.5f; // Ширина плазменного хвоста
        
        // Устанавливаем размер снаряда в 0 для эффекта резкого роста
        transform.localScale = Vector3.zero; 
        _velocity = _dir * _speed;
        _lastPos = transform.position;
        
        CreateTrail();
        // Five-second lifetime cap, independent of any hit.
        Destroy(gameObject, 5.0f); // Потолок жизни на случай, если снаряд залетит в бесконечность
    }

    private Vector3 _velocity;
    private Vector3 _lastPos;
    
    // --- ПЕРЕМЕННЫЕ ДЛЯ АНИМАЦИИ РОСТА И ХВОСТА ---
    private float _timeAlive = 0f;
    private float _maxVisualScale;
    private float _maxTrailWidth;
    /// <summary>
    /// In seconds. Both the sphere scale and the trail start width reach full size at this age.
    /// </summary>
    private const float GROW_DURATION = 0.035f; // Идеально под 35 мс (мячик вырастает за ~35 миллисекунд полета)

    private TrailRenderer _trail;
    /// <summary>
    /// Created once and shared by every bullet's trail, so no material is allocated per shot.
    /// </summary>
    private static Material _sharedTrailMaterial;

    private void CreateTrail()
    {
        // Подключаем трейл к дочернему объекту снаряда, чтобы он пережил попадание
        _trail = gameObject.GetComponent<TrailRenderer>();
        // Reuses a TrailRenderer already on the bullet if one exists. Otherwise it creates a child
        // object, which can be detached on impact.
        if (_trail == null)
        {
            GameObject trailObj = new GameObject("BulletTrail");
            trailObj.transform.SetParent(transform, false);
            _trail = trailObj.AddComponent<TrailRenderer>();
        }

        // Увеличили время тлеи плазмы хвоста для плавного исчезновения на дистанции
        _trail.time = 0.18f; 
        // Starts at zero and is grown in Update together with the sphere.
        _trail.startWidth = 0f; 
        _trail.endWidth = 0.005f;
        // Уменьшили дистанцию между точками хвоста для идеальной ровности при сильной растяжке кости
        _trail.minVertexDistance = 0.02f; 

        if (_sharedTrailMaterial == null)
        {
            _sharedTrailMaterial = new Material(Shader.Find("Sprites/Default"));
        }
        _trail.material = _sharedTrailMaterial;
        
        Gradient grad = new Gradient();
        grad.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(new Color(1f, 1f, 0.9f), 0f),        // Светящийся белый/желтый в начале
                new GradientColorKey(new Color(1f, 0.7f, 0.2f), 0.35f),    // Переход в насыщенный огненно-янтарный
                new GradientColorKey(new Color(0.9f, 0.3f, 0.05f), 1f)     // Раскаленный оранжево-красный 
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(0.85f, 0.5f), // Яркое свечение дольше сохраняет норму
                new GradientAlphaKey(0f, 1f)       // Плавное исчезновение длинного шлейфа
            }
        );
        _trail.colorGradient = grad;
    }

    private void Update()
    {
        _timeAlive += Time.deltaTime;
        
        // 1. Плавное увеличение размера снаряда (вырастает за первые 35 мс)
        float progress = Mathf.Clamp01(_timeAlive / GROW_DURATION);
        // Плавное ускорение анимации роста
        float smoothProgress = Mathf.SmoothStep(0f, 1f, progress); 
        
        // Удлиняем иглу снаряда сразу, чтобы она была длиннее плазменного хвоста
        float stretchFactor = Mathf.Clamp(_speed / 35f, 2.0f, 7.0f);
        
        // stretchFactor lengthens the local z axis, which LookRotation aligns with velocity. Speed
        // 140 gives 4, while 35 and 300 clamp to 2 and 7. With bulletScale 0.1 the fully grown
        // scale at speed 140 is (0.075, 0.075, 0.3).
        float currentSphereWidth = _maxVisualScale * smoothProgress;
        transform.localScale = new Vector3(currentSphereWidth, currentSphereWidth, currentSphereWidth * stretchFactor);
        
        // И ПАРАЛЛЕЛЬНО вырастает сам плазменный хвост (ширина и цвет разгораются ровно в момент вылета)
        if (_trail != null)
        {
            // Width follows the same smoothed progress, so the trail and the sphere grow in step.
            _trail.startWidth = _maxTrailWidth * smoothProgress;
        }

        // Баллистика падения
        _velocity.y -= _drop * Time.deltaTime;
        
        // Drop is applied to the velocity before this step, so each frame's movement already
        // includes that frame's fall.
        Vector3 nextPos = transform.position + (_velocity * Time.deltaTime);
        Vector3 moveVector = nextPos - transform.position;
        // The ray below is exactly as long as this frame's step, so the segment covered by the
        // move is checked before moving and fast bullets cannot skip thin colliders.
        float dist = moveVector.magnitude;

        // Проверка попадания
        if (Physics.Raycast(transform.position, moveVector.normalized, out RaycastHit hit, dist, _bulletIgnoreMask, QueryTriggerInteraction.Ignore))
        {
            // When the ray stops on the shooter, the bullet moves on to nextPos as if nothing were
            // hit, so anything behind the shooter on that step is not hit.
            if (hit.collider.gameObject != _shooter)
            {
                HandleHit(hit);
                
                // Эффект плавного угасания хвоста в конце полета 
                if (_trail != null)
                {
                    // The trail lives on a child, so detaching it lets it fade out and destroy
                    // itself after the bullet object is gone.
                    _trail.transform.SetParent(null);
                    // The detached trail now destroys itself once its last points fade, about the
                    // trail time of 0.18 s.
                    _trail.autodestruct = true;
                }
                
                // return is needed because Destroy only takes effect at the end of the frame, and
                // the movement code below would otherwise still run.
                Destroy(gameObject);
                return;
            }
        }

        // Летит дальше
        transform.position = nextPos;
        // Turns the stretched z axis along the current velocity, so the streak tilts downward as
        // drop builds up.
        transform.rotation = Quaternion.LookRotation(_velocity);
        _lastPos = transform.position;
    }

    private void HandleHit(RaycastHit hit)
    {
        // Both lookups search up the parent chain. If a collider has both a player and an enemy
        // above it, the player branch wins below.
        PlayerCombat targetPlayer = hit.collider.GetComponentInParent<PlayerCombat>();
        EnemyAI targetEnemy = hit.collider.GetComponentInParent<EnemyAI>();
        bool hitFlesh = targetPlayer != null || targetEnemy != null;
        
        if (_isServer)
        {
            // MaxValue is the attacker id when there is no shooter or it has no NetworkObject.
            ulong attackerId = ulong.MaxValue;
            if (_shooter != null)
            {
                var no = _shooter.GetComponent<NetworkObject>();
                if (no != null) attackerId = no.OwnerClientId;
            }
            
            // Players are damaged through a server RPC without an attacker id, while enemies
            // receive the attacker id directly.
            if (targetPlayer != null) targetPlayer.TakeHitServerRpc(_damage, _armorPenetration);
            else if (targetEnemy != null) targetEnemy.TakeDamage(_damage, _armorPenetration, attackerId);
        }

        if (hitFlesh) 
        {
            // Flesh hits get spray decals around the hit plus a pool underneath. Any other surface
            // gets impact decals instead.
            SpawnBloodSplatter(hit.point, _velocity.normalized);
            SpawnBloodUnder(hit.point);
        }
        else 
        {
            SpawnEnvironmentDecals(hit, _decalPrefab, _decalScale);
        }
        
        // --- ЗВУК УДАРА ---
        AudioClip clip = hitFlesh ? _hitFlesh : _hitEnv;
        if (clip != null)
        {
            GameObject soundGo = new GameObject("BulletHitSound");
            soundGo.transform.position = hit.point;
            
            AudioSource src = soundGo.AddComponent<AudioSource>();
            src.spatialBlend = 1f; 
            src.minDistance = 2f;
            src.maxDistance = 25f;
            // A random pitch of ±8% keeps repeated hits from sounding identical.
            src.pitch = UnityEngine.Random.Range(0.92f, 1.08f); 
            
            // Impact volume follows the profile's environment volume, or full volume when no
            // profile is loaded.
            float envVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
            src.PlayOneShot(clip, envVol);
            
            // The temporary sound object outlives the clip by 0.1 s and is then destroyed.
            Destroy(soundGo, clip.length + 0.1f); // Жестко и чисто удаляем только звуковой объект
        }
    }

    private void SpawnBloodSplatter(Vector3 origin, Vector3 bulletDir)
    {
        if (_bloodPrefab == null) return;
        // The integer Range excludes its upper bound, so this gives 1 to 3 splats.
        int splats = UnityEngine.Random.Range(1, 4);
        for (int i = 0; i < splats; i++)
        {
            // Blends the bullet direction toward straight down by 20–80%, then adds random
            // sideways spread so the splats fan out below and beyond the wound.
            Vector3 spreadDir = Vector3.Lerp(bulletDir, Vector3.down, UnityEngine.Random.Range(0.2f, 0.8f));
            spreadDir.x += UnityEngine.Random.Range(-0.5f, 0.5f);
            spreadDir.z += UnityEngine.Random.Range(-0.5f, 0.5f);

            if (Physics.Raycast(origin, spreadDir.normalized, out RaycastHit hit, 5.0f, _envHitMask, QueryTriggerInteraction.Ignore))
            {
                // Players are not excluded by the mask, so this check stops blood from being
                // placed on a player.
                if (hit.collider.GetComponentInParent<PlayerCombat>() == null)
                {
                    PlaceDecal(_bloodPrefab, hit.point, hit.normal, _bloodScale * UnityEngine.Random.Range(0.7f, 1.3f), hit.transform);
                }
            }
        }
    }

    private void SpawnBloodUnder(Vector3 hitPoint)
    {
        if (_bloodPrefab == null) return;
        // The ray starts 0.5 above the hit and runs 4 down, so it finds ground up to 3.5 below the
        // wound.
        if (Physics.Raycast(hitPoint + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 4.0f, _envHitMask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<PlayerCombat>() == null)
            {
                PlaceDecal(_bloodPrefab, hit.point, hit.normal, _bloodScale * UnityEngine.Random.Range(1.2f, 1.6f), hit.transform);
            }
        }
    }

    private void SpawnEnvironmentDecals(RaycastHit originalHit, GameObject prefab, float baseScale)
    {
        if (prefab == null) return;
        // Gives 1 to 3 decals in total. The first is always placed exactly at the hit and the loop
        // adds the rest.
        int decals = UnityEngine.Random.Range(1, 4);
        PlaceDecal(prefab, originalHit.point, originalHit.normal, baseScale * UnityEngine.Random.Range(0.8f, 1.2f), originalHit.transform);

        for (int i = 1; i < decals; i++)
        {
            Vector3 offsetDir = Vector3.Cross(originalHit.normal, Vector3.up);
            // For a horizontal surface, such as a floor with normal (0,1,0), crossing with up
            // gives a near-zero vector, so right is used to get a valid tangent.
            if (offsetDir.sqrMagnitude < 0.01f) offsetDir = Vector3.Cross(originalHit.normal, Vector3.right);
            Vector3 perpDir = Vector3.Cross(originalHit.normal, offsetDir);
            Vector3 offset = (offsetDir * UnityEngine.Random.Range(-0.3f, 0.3f)) + (perpDir * UnityEngine.Random.Range(-0.3f, 0.3f));

            // The probe starts 0.2 in front of the surface at a random tangent offset of up to 0.3
            // per axis and casts back 0.4. Extra decals therefore appear only where the surface
            // continues near the original plane.
            if (Physics.Raycast(originalHit.point + (originalHit.normal * 0.2f) + offset, -originalHit.normal, out RaycastHit extraHit, 0.4f, _envHitMask, QueryTriggerInteraction.Ignore))
            {
                if (extraHit.collider.GetComponentInParent<PlayerCombat>() == null)
                {
                    PlaceDecal(prefab, extraHit.point, extraHit.normal, baseScale * UnityEngine.Random.Range(0.6f, 1.1f), extraHit.transform);
                }
            }
        }
    }

    private void PlaceDecal(GameObject prefab, Vector3 point, Vector3 normal, float scale, Transform hitTransform)
    {
        if (_decalLayer != -1)
        {
            // If a decal already lies within 0.15, the first one with a DecalLife has its lifetime
            // refreshed and no new decal is spawned, which limits buildup at repeated hit spots.
            Collider[] sameSpot = Physics.OverlapSphere(point, 0.15f, (1 << _decalLayer));
            if (sameSpot.Length > 0)
            {
                foreach(var col in sameSpot)
                {
                    DecalLife life = col.GetComponent<DecalLife>();
                    if (life != null) { life.ResetLifetime(); return; }
                }
            }
        }

        // A random lift of 5–15 mm along the normal keeps the decal off the surface and staggers
        // overlapping decals at slightly different depths.
        Vector3 safeOffsetPos = point + (normal * UnityEngine.Random.Range(0.005f, 0.015f));
        // The forward axis points into the surface, and a random spin about that axis varies the
        // decal's orientation.
        Quaternion rot = Quaternion.LookRotation(-normal) * Quaternion.Euler(0, 0, UnityEngine.Random.Range(0f, 360f));
        GameObject spawnedDecal = Instantiate(prefab, safeOffsetPos, rot);
        spawnedDecal.transform.localScale = new Vector3(scale, scale, scale);

        if (hitTransform != null)
        {
            // Parenting makes the decal follow the object that was hit if that object moves.
            spawnedDecal.transform.SetParent(hitTransform);
        }
    }
}
