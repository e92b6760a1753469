using UnityEngine;

/// <summary>
/// Throwable. physicalPrefab carries a NetworkObject and a NetworkExplosive, which reads the
/// fuse and blast values below.
/// </summary>
public class ExplosiveData : ItemData
{
    [Header("--- THROWN OBJECT ---")]
    public GameObject physicalPrefab;

    [Header("--- DETONATION ---")]
    public float fuseTime = 3f;
    public float blastRadius = 6f;
    public float blastDamage = 150f;
    public AudioClip explosionSound;
}
