using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Copies the local player's camera rotation rather than looking at its position, so every sprite
/// stays parallel to the view plane and none skews at screen edges.
/// </summary>
public class Billboard : MonoBehaviour
{
    private Camera _localCam;

    /// <summary>
    /// Камера локального игрока ищется лениво в LateUpdate(),
    /// так как NetworkManager спавнит объект игрока позже, чем вызывается Awake().
    /// </summary>
    private void LateUpdate()
    {
        if (_localCam == null && NetworkManager.Singleton != null && NetworkManager.Singleton.IsClient)
        {
            if (NetworkManager.Singleton.SpawnManager != null)
            {
                var playerObj = NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject();
                if (playerObj != null)
                {
                    // Only looked up once; if the player object has no child camera yet, the
                    // lookup repeats every frame until one appears.
                    _localCam = playerObj.GetComponentInChildren<Camera>();
                }
            }
        }

        if (_localCam != null)
        {
            // Поворачиваем спрайт вслед за камерой локального игрока
            transform.rotation = _localCam.transform.rotation;
        }
    }
}
