/*
 * Magazine item settings: seconds to insert it, plus its reload-out and reload-in clips.
 */
using UnityEngine;

public class MagazineData : ItemData
{
    [Header("--- RELOAD ---")]
    [Tooltip("Seconds to insert this magazine")]
    public float reloadTime = 2f;
    public AudioClip reloadOutSound;
    public AudioClip reloadInSound;
}
