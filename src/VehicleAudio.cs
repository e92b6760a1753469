/*
 * Gives a vehicle a random ambient sound. Each roll picks a looping engine clip, a radio that
 * plays single clips separated by random pauses, or silence, using engineChance and radioChance as
 * percentages. Update rolls again whenever the object ends up more than 5 units from where it last
 * rolled, and treats positions below y = -100 as silent. Every 0.25 s it compares the distance to
 * a scene AudioListener with maxDistance. It stops playback when out of range, restarts an engine
 * when back in range, and refreshes the volume from the profile's environment volume.
 */
using UnityEngine;
using UnityEngine.Audio;

[RequireComponent(typeof(AudioSource))]
public class VehicleAudio : MonoBehaviour
{
    [Header("--- МИКШЕР И НАСТРОЙКИ (МЕНЮ) ---")]
    public AudioMixerGroup outputMixerGroup;
    public AudioClip[] engineClips;
    public AudioClip[] radioClips;

    [Header("--- ШАНСЫ СПАВНА ЗВУКА (%) ---")]
    [Range(0f, 100f)] public float engineChance = 25f;
    /// <summary>
    /// Radio wins when a roll falls in [engineChance, engineChance + radioChance). With the
    /// defaults that is 25–65.
    /// </summary>
    [Range(0f, 100f)] public float radioChance = 40f; // 100 - engine - radio = 35% тишина

    [Header("--- БАЛАНС ГРОМКОСТИ И КЛИПЫ ---")]
    [Range(0.01f, 1f)] public float engineMaxVolume = 0.7f;
    [Space(5)]
    [Range(0.01f, 1f)] public float radioMaxVolume = 0.5f;

    [Header("--- НАСТРОЙКИ ПАУЗ ДЛЯ РАДИО (СЕКУНДЫ) ---")]
    public float minRadioPause = 4f;
    public float maxRadioPause = 15f;

    [Header("--- НАСТРОЙКИ 3D ЗВУЧАНИЯ ---")]
    public float minDistance = 2f;
    public float maxDistance = 35f; // Маскировка микро-треска статиксом на дальних дистанциях

    public enum VehicleSoundType { None, Engine, Radio }

    private AudioSource _audioSource;
    private VehicleSoundType _activeType = VehicleSoundType.None;
    
    private bool _isWaitingForNextRadio = false;
    private float _nextRadioPlayTime = 0f;

    /// <summary>
    /// Starts far from any usable position, so the first Update above y = -100 always triggers a
    /// roll.
    /// </summary>
    private Vector3 _lastInitializedPos = new Vector3(0, -9999, 0);

    /// <summary>
    /// Static so all vehicles share one listener lookup instead of each searching the scene.
    /// </summary>
    static AudioListener _cachedListener;
    float _distanceCheckTimer;
    bool _isOutOfRange;

    private void Awake()
    {
        _audioSource = GetComponent<AudioSource>();
        // Distances and the mixer group are copied into the AudioSource only here. Later changes
        // to maxDistance affect the range check in Update, but not the AudioSource rolloff.
        ConfigureAudioSource();
    }

    private void ConfigureAudioSource()
    {
        if (_audioSource == null) return;
        _audioSource.playOnAwake = false;
        _audioSource.spatialBlend = 1f; 
        _audioSource.rolloffMode = AudioRolloffMode.Logarithmic;
        _audioSource.minDistance = minDistance;
        _audioSource.maxDistance = maxDistance;
        _audioSource.dopplerLevel = 0f; 
        // On Unity's 0–256 priority scale, 200 lets these sources be dropped before most others
        // when voices run out.
        _audioSource.priority = 200;    
        
        if (outputMixerGroup != null)
        {
            _audioSource.outputAudioMixerGroup = outputMixerGroup;
        }
    }

    private void Update()
    {
        // Реактивация при телепорте
        if (transform.position.y > -100f && Vector3.Distance(transform.position, _lastInitializedPos) > 5f)
        {
            // Distance is measured from the last rolled position, not the previous frame, so
            // gradual movement also triggers a new roll after 5 units in total.
            _lastInitializedPos = transform.position;
            SetupRandomVehicleAudio();
        }

        if (_audioSource == null || _activeType == VehicleSoundType.None || transform.position.y < -100f) return;
        _distanceCheckTimer -= Time.deltaTime;
        if (_distanceCheckTimer <= 0f)
        {
            // The listener distance check runs at most every 0.25 s rather than every frame.
            _distanceCheckTimer = 0.25f;

            if (_cachedListener == null || !_cachedListener.gameObject.activeInHierarchy)
                _cachedListener = FindAnyObjectByType<AudioListener>();

            if (_cachedListener != null)
            {
                float sqrDist = (_cachedListener.transform.position - transform.position).sqrMagnitude;
                // Comparing squared values avoids a square root: maxDistance 35 compares against
                // 1225.
                float sqrMax = maxDistance * maxDistance;

                _isOutOfRange = sqrDist > sqrMax;
                if (_isOutOfRange)
                {
                    // Далеко — глушим чтобы не считать звуковой DSP
                    if (_audioSource.isPlaying) _audioSource.Stop();
                    // Returning here also skips the volume refresh and the radio logic, so out of
                    // range a stopped radio waits without scheduling a pause.
                    return;
                }
                else
                {
                    // Стал близко — если двигатель был остановлен по дистанции, перезапускаем
                    if (!_audioSource.isPlaying && _activeType == VehicleSoundType.Engine)
                    {
                        // Only the engine is restarted here. A stopped radio is not playing, so
                        // HandleRadioLogic schedules a fresh pause and then a new clip.
                        UpdateVolume();
                        _audioSource.Play();
                    }
                }
            }

            // Runs on every in-range check, so changes to the profile volume reach the source
            // within 0.25 s.
            UpdateVolume();
        }
        // Out of range the radio logic is skipped every frame, so radio pauses do not advance.
        if (_activeType == VehicleSoundType.Radio && !_isOutOfRange)
        {
            HandleRadioLogic();
        }
    }

    public void SetupRandomVehicleAudio()
    {
        // Resets the clip, type and pause state before rolling, so nothing from the previous roll
        // carries over.
        StopAudio(); 
        if (transform.position.y < -100f) return;

        // With engine 25 and radio 40, a roll of 10 gives engine, 50 gives radio and 80 gives
        // silence. If engineClips is empty, a roll of 10 still falls through to the radio branch
        // because 10 is below 65.
        float rand = UnityEngine.Random.Range(0f, 100f);

        if (rand < engineChance && engineClips != null && engineClips.Length > 0)
        {
            _activeType = VehicleSoundType.Engine;
            int randomIndex = UnityEngine.Random.Range(0, engineClips.Length);
            PlayClip(engineClips[randomIndex], loop: true);
        }
        else if (rand < (engineChance + radioChance) && radioClips != null && radioClips.Length > 0)
        {
            _activeType = VehicleSoundType.Radio;
            int randomIndex = UnityEngine.Random.Range(0, radioClips.Length);
            PlayClip(radioClips[randomIndex], loop: false);
        }
        else
        {
            _activeType = VehicleSoundType.None;
        }
    }

    private void PlayClip(AudioClip clip, bool loop)
    {
        if (clip == null || _audioSource == null) return;
        _audioSource.clip = clip;
        _audioSource.loop = loop;
        
        // Starts somewhere in the first 70% of the clip, so a 10 s clip begins between 0 and 7 s.
        // The 0.1 floor keeps the range valid for very short clips.
        _audioSource.time = UnityEngine.Random.Range(0, Mathf.Max(0.1f, clip.length * 0.7f));
        
        UpdateVolume();
        _audioSource.Play();
    }

    private void HandleRadioLogic()
    {
        if (_audioSource == null) return;

        // Если проиграл один клип и пауза не запущена - запускаем таймер ожидания
        if (!_audioSource.isPlaying && !_isWaitingForNextRadio)
        {
            // The flag makes the pause start only once per finished clip, instead of being pushed
            // back on every frame.
            _isWaitingForNextRadio = true;
            _nextRadioPlayTime = Time.time + UnityEngine.Random.Range(minRadioPause, maxRadioPause);
        }

        // Когда таймер истек - запускаем другой рандомный клип
        if (_isWaitingForNextRadio && Time.time >= _nextRadioPlayTime)
        {
            // Cleared before PlayClip, so the next time the clip ends a new pause is scheduled.
            _isWaitingForNextRadio = false;
            if (radioClips != null && radioClips.Length > 0)
            {
                int randomIndex = UnityEngine.Random.Range(0, radioClips.Length);
                PlayClip(radioClips[randomIndex], loop: false);
            }
        }
    }

    private void UpdateVolume()
    {
        if (_audioSource == null) return;
        
        float envVol = EconomyManager.Profile != null ? EconomyManager.Profile.worldEnvVol : 1f;
        // Жесткие раздельные лимиты от 0.01f по убыванию громкости из инспектора
        float targetMax = _activeType == VehicleSoundType.Radio ? radioMaxVolume : engineMaxVolume;
        // Example: radio 0.5 with an environment volume of 0.8 plays at 0.4.
        _audioSource.volume = targetMax * envVol;
    }

    public void StopAudio()
    {
        if (_audioSource != null) 
        {
            _audioSource.Stop();
            // Clearing the clip means nothing can resume the old sound until a new roll or radio
            // pick assigns one.
            _audioSource.clip = null;
        }
        _activeType = VehicleSoundType.None;
        _isWaitingForNextRadio = false;
    }

    private void OnDisable()
    {
        // After re-enabling at the same place the vehicle stays silent, because Update rolls again
        // only after a move of more than 5 units.
        StopAudio();
    }
}
