using UnityEngine;

/// <summary>
/// Removes a decal after its lifetime; a fresh hit on the same spot starts the count again.
/// </summary>
public class DecalLife : MonoBehaviour
{
    [Header("--- ВРЕМЯ ЖИЗНИ ---")]
    public float lifetime = 20f;

    private float _age = 0f;
    private bool _destroyed = false;

    private void Update()
    {
        if (_destroyed) return;
        _age += Time.deltaTime;
        if (_age >= lifetime)
        {
            _destroyed = true;
            Destroy(gameObject);
        }
    }

    public void ResetLifetime()
    {
        _age = 0f;
    }
}
