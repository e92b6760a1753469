using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Thrown explosive. The server flies it (gravity, stops where it hits something), and after the
/// fuse the blast hurts every enemy and player within range, falling off with distance.
/// </summary>
public class NetworkExplosive : NetworkBehaviour
{
    [Header("--- ПОЛЁТ ---")]
    public float gravity = -9.81f;
    [Tooltip("Gap kept from the surface it lands on")]
    public float collisionRadius = 0.1f;

    private ExplosiveData _data;
    private Vector3 _velocity;
    private bool _flying = false;
    private bool _armed = false;
    private bool _exploded = false;
    private float _fuseTimer = 0f;
    private int _flightMask = ~0;

    // Called on the server right after the NetworkObject is spawned.
    public void Initialize(ExplosiveData data, Vector3 velocity)
    {
        _data = data;
        _velocity = velocity;
        _flying = true;
        _armed = true;
        _fuseTimer = 0f;

        // Moved by hand, so the rigidbody must not fall on its own
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = true;

        // The flight ray skips characters (the thrower stands right behind it) and decals
        int mask = 0;
        foreach (string layerName in new[] { "Ignore Raycast", "Player", "Enemy", "Decal" })
        {
            int layer = LayerMask.NameToLayer(layerName);
            if (layer != -1) mask |= 1 << layer;
        }
        _flightMask = ~mask;

        // And the grenade itself: the ray starts inside its own collider
        int ignoreLayer = LayerMask.NameToLayer("Ignore Raycast");
        if (ignoreLayer != -1) gameObject.layer = ignoreLayer;
    }

    private void Update()
    {
        if (!_armed || _exploded) return;
        float dt = Time.deltaTime;

        if (_flying)
        {
            _velocity.y += gravity * dt;
            Vector3 step = _velocity * dt;
            float dist = step.magnitude;
            if (dist > 0f)
            {
                if (Physics.Raycast(transform.position, step.normalized, out RaycastHit hit, dist + collisionRadius, _flightMask, QueryTriggerInteraction.Ignore))
                {
                    transform.position = hit.point + hit.normal * collisionRadius;
                    _velocity = Vector3.zero;
                    _flying = false;
                }
                else
                {
                    transform.position += step;
                }
            }
        }

        _fuseTimer += dt;
        if (IsServer && _data != null && _fuseTimer >= _data.fuseTime) Explode();
    }

    private void Explode()
    {
        _exploded = true;
        Vector3 center = transform.position;
        float radius = _data.blastRadius;
        ulong ownerId = NetworkObject.OwnerClientId;

        if (radius > 0f)
        {
            foreach (EnemyAI enemy in FindObjectsByType<EnemyAI>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(center, enemy.transform.position);
                if (d <= radius) enemy.TakeDamage(_data.blastDamage * (1f - d / radius), 99, ownerId);
            }

            foreach (PlayerCombat player in FindObjectsByType<PlayerCombat>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(center, player.transform.position);
                if (d <= radius) player.TakeHitServerRpc(_data.blastDamage * (1f - d / radius));
            }
        }

        if (_data.explosionSound != null)
        {
            GameObject soundObj = new GameObject("ExplosionSound");
            soundObj.transform.position = center;
            AudioSource src = soundObj.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.clip = _data.explosionSound;
            src.volume = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
            src.Play();
            Destroy(soundObj, _data.explosionSound.length + 0.1f);
        }

        NetworkObject.Despawn();
    }
}
