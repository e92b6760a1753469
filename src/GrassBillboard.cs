using UnityEngine;
using Unity.Netcode;

public class GrassBillboard : MonoBehaviour
{
    private Camera _localCam;

    /// <summary>
    /// LateUpdate runs after the camera has moved this frame, so the plane follows its final
    /// direction.
    /// </summary>
    private void LateUpdate()
    {
        // Re-acquire the local camera when it is missing or inactive.
        if (_localCam == null || !_localCam.gameObject.activeInHierarchy)
        {
            // Only a client has a local player object; the chain of checks avoids touching
            // SpawnManager before networking starts.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient && NetworkManager.Singleton.SpawnManager != null)
            {
                NetworkObject playerObj = NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject();
                if (playerObj != null)
                {
                    _localCam = playerObj.GetComponentInChildren<Camera>();
                }
            }
        }

        if (_localCam != null)
        {
            Vector3 direction = _localCam.transform.forward;
            direction.y = 0; // Flatten the direction so the plane only spins horizontally with the player

            // Skips near-vertical views: once y is zeroed, a camera looking straight up or down
            // leaves almost no horizontal length, and LookRotation would have no usable direction,
            // so the last rotation is kept.
            if (direction.sqrMagnitude > 0.001f)
            {
                // Align with the camera's horizontal view direction
                transform.rotation = Quaternion.LookRotation(direction);
            }
        }
    }
}
