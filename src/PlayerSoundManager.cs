/*
 * Plays a player's sounds through two AudioSources made in Awake: a flat one for what the local
 * owner hears and a positional one with linear rolloff for what everyone else hears. Each public
 * method picks a clip, either by casting its enum value to an index into the matching array or at
 * random for footsteps. It then scales the volume by the matching EconomyManager.Profile setting,
 * using 1 when there is no profile, and fires the clip with PlayOneShot. UI clicks and operator
 * voice lines play only on the owner's copy.
 */
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Player sounds: interface clicks, footsteps, body actions, weapon shots and operator voice
/// lines. The owner hears them flat (2D), everyone else at the player's position (3D), each at
/// the profile's volume for that kind of sound.
/// </summary>
public class PlayerSoundManager : NetworkBehaviour
{
    public enum UISound { Hover, Click, Place, Grab, LoadAmmo, SwitchMode, Buy, UseMedkit, Attach, Detach }
    public enum ActionSound { Vault, Downed, Death, ArmorHit, Hurt }
    public enum VoiceType { Healing, SwitchWeapon, OutOfAmmo, Reloading, LowAmmo, SpottedKamikaze, SpottedTier1, SpottedTier2, SpottedTier3, RescueCivilian }

    /// <summary>
    /// The three enums above index these arrays by their int value, so each inspector slot must sit
    /// at its enum's position; an array that is too short leaves the later values silent instead of
    /// throwing.
    /// </summary>
    [Header("--- КЛИПЫ (ПО ПОРЯДКУ ПЕРЕЧИСЛЕНИЙ) ---")]
    [Tooltip("Indexed by UISound")]
    public AudioClip[] uiClips;
    [Tooltip("Indexed by ActionSound")]
    public AudioClip[] actionClips;
    [Tooltip("Indexed by VoiceType")]
    public AudioClip[] voiceClips;
    [Tooltip("One is picked at random per step")]
    public AudioClip[] footstepClips;

    [Header("--- ГОЛОС ОПЕРАТОРА ---")]
    public float voiceCooldown = 3f;
    [Range(0f, 1f)] public float voiceVolume = 1f;

    [Header("--- 3D ЗВУК ---")]
    public float minDistance = 2f;
    public float maxDistance = 40f;

    private AudioSource _source2D;
    private AudioSource _source3D;
    /// <summary>
    /// Time.time at which the next non-immediate voice line may play; it starts at 0, so the first
    /// line is never held back.
    /// </summary>
    private float _nextVoiceTime = 0f;

    /// <summary>
    /// minDistance and maxDistance are copied only here, so changing those fields after Awake does
    /// not change the 3D source.
    /// </summary>
    private void Awake()
    {
        _source2D = gameObject.AddComponent<AudioSource>();
        _source2D.playOnAwake = false;
        _source2D.spatialBlend = 0f;

        _source3D = gameObject.AddComponent<AudioSource>();
        _source3D.playOnAwake = false;
        _source3D.spatialBlend = 1f;
        _source3D.rolloffMode = AudioRolloffMode.Linear;
        _source3D.minDistance = minDistance;
        _source3D.maxDistance = maxDistance;
    }

    private AudioSource OwnSource(bool local)
    {
        return local ? _source2D : _source3D;
    }

    /// <summary>
    /// A missing array or an out-of-range index gives null, which Play then treats as silence.
    /// </summary>
    private static AudioClip ClipAt(AudioClip[] clips, int index)
    {
        if (clips == null || index < 0 || index >= clips.Length) return null;
        return clips[index];
    }

    private static void Play(AudioSource source, AudioClip clip, float volume)
    {
        if (source == null || clip == null) return;
        source.PlayOneShot(clip, volume);
    }

    /// <summary>
    /// Non-owners return at once, so only the local player's own copy makes menu sounds, at the
    /// profile's uiVol.
    /// </summary>
    public void PlayUISound(UISound sound)
    {
        if (!IsOwner) return;
        PlayerProfileData p = EconomyManager.Profile;
        Play(_source2D, ClipAt(uiClips, (int)sound), p != null ? p.uiVol : 1f);
    }

    /// <summary>
    /// The caller's volume is multiplied by the profile mix; for example, volume 0.5 with myMoveVol
    /// 0.8 plays at 0.4 for the owner, while remote copies use teamMoveVol through the 3D source.
    /// </summary>
    public void ExecuteStep(float volume)
    {
        if (footstepClips == null || footstepClips.Length == 0) return;
        AudioClip clip = footstepClips[UnityEngine.Random.Range(0, footstepClips.Length)];
        PlayerProfileData p = EconomyManager.Profile;
        float mix = p != null ? (IsOwner ? p.myMoveVol : p.teamMoveVol) : 1f;
        Play(OwnSource(IsOwner), clip, volume * mix);
    }

    public void ExecuteAction(ActionSound sound)
    {
        PlayerProfileData p = EconomyManager.Profile;
        // Hurt, hit, downed and death sounds use the hit volumes; Vault switches to the move
        // volumes only when a profile exists, otherwise the mix stays 1.
        float mix = p != null ? (IsOwner ? p.myHitVol : p.teamHitVol) : 1f;
        if (p != null && sound == ActionSound.Vault) mix = IsOwner ? p.myMoveVol : p.teamMoveVol; // vault and slide are movement
        Play(OwnSource(IsOwner), ClipAt(actionClips, (int)sound), mix);
    }

    /// <summary>
    /// isEnemy outranks ownership: an enemy weapon always uses enemyWpnVol and the 3D source, even
    /// when isLocalOwner is true.
    /// </summary>
    public void PlayWeaponClip(AudioClip clip, bool isLocalOwner, bool isEnemy)
    {
        PlayerProfileData p = EconomyManager.Profile;
        float mix = 1f;
        if (p != null) mix = isEnemy ? p.enemyWpnVol : (isLocalOwner ? p.myWpnVol : p.teamWpnVol);
        Play(OwnSource(isLocalOwner && !isEnemy), clip, mix);
    }

    // Only the owner hears its operator; lines are spaced by voiceCooldown unless immediate.
    public void PlayOperatorVoice(VoiceType voice, bool isImmediate = false)
    {
        if (!IsOwner) return;
        if (!isImmediate && Time.time < _nextVoiceTime) return;

        AudioClip clip = ClipAt(voiceClips, (int)voice);
        // A missing clip returns before the cooldown is set, so it does not block the next line.
        if (clip == null) return;

        // Voice lines use this component's voiceVolume, not a profile setting.
        Play(_source2D, clip, voiceVolume);
        // Immediate lines also restart the cooldown, which pushes back the next regular line.
        _nextVoiceTime = Time.time + voiceCooldown;
    }
}
