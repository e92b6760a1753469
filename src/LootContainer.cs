using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// A searchable crate: the first search drops every listed item as a full pickup in front of it.
/// </summary>
public class LootContainer : NetworkBehaviour
{
    [Header("--- КОНТЕЙНЕР ---")]
    public string containerName = "Crate";
    public List<ItemData> items = new List<ItemData>();

    [Header("--- ВЫПАДЕНИЕ ---")]
    public float dropDistance = 1.2f;
    public float dropHeight = 0.8f;
    [Tooltip("Sideways gap between dropped items")]
    public float dropSpacing = 0.5f;

    public NetworkVariable<bool> isSearchable = new NetworkVariable<bool>(true);

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    public void SearchServerRpc()
    {
        if (!isSearchable.Value) return;
        isSearchable.Value = false;

        int count = items != null ? items.Count : 0;
        for (int i = 0; i < count; i++)
        {
            ItemData item = items[i];
            if (item == null || item.dropPrefab == null) continue;

            // A row across the front of the container
            float side = (i - (count - 1) * 0.5f) * dropSpacing;
            Vector3 pos = transform.position + transform.forward * dropDistance + transform.right * side + Vector3.up * dropHeight;

            GameObject drop = Instantiate(item.dropPrefab, pos, Quaternion.identity);
            NetworkObject netObj = drop.GetComponent<NetworkObject>();
            if (netObj != null) netObj.Spawn();

            // Full ammo; a weapon keeps its default full magazine (magAmmo -1)
            PickupItem pickup = drop.GetComponent<PickupItem>();
            if (pickup != null) pickup.Setup(item.maxCapacity, false);
        }
    }
}
