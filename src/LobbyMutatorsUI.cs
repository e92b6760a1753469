using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Rule toggles of the GAME RULES modal. The rules live in NetworkMenu's statics; only the host
/// (or a player not yet hosting) may change them, and each change is broadcast to the squad.
/// </summary>
public class LobbyMutatorsUI : MonoBehaviour
{
    private NetworkMenu _menu;

    private void Awake()
    {
        _menu = GetComponent<NetworkMenu>();
    }

    /// <summary>
    /// Host, or networking not started yet: a player who can still open a lobby owns the rules.
    /// </summary>
    private bool CanEditRules()
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null) return true;
        if (!nm.IsClient && !nm.IsServer) return true;
        return nm.IsHost;
    }

    /// <summary>
    /// Drawn inside NetworkMenu's GUILayout area; width is the area's inner width. The last style
    /// is used for the status notes under the columns.
    /// </summary>
    public void DrawMutatorsColumn(float width, GUIStyle boxStyle, GUIStyle labelStyle, GUIStyle dimLabelStyle, GUIStyle settingsLabelStyle, GUIStyle noteStyle)
    {
        bool canEdit = CanEditRules();
        bool lastEnabled = GUI.enabled;
        float gap = 15f;
        float colW = (width - gap * 2f) / 3f;

        GUILayout.Label(canEdit ? "HOST AUTHORITY // RULES APPLY TO THE WHOLE SQUAD" : "RULES ARE SET BY THE HOST // READ ONLY", noteStyle);
        GUILayout.Space(10f);

        GUILayout.BeginHorizontal(GUILayout.Width(width));

        // --- Column 1: challenges ---
        GUILayout.BeginVertical(boxStyle, GUILayout.Width(colW));
        GUILayout.Label(">> COMBAT CHALLENGES", settingsLabelStyle);
        GUILayout.Space(6f);
        GUI.enabled = lastEnabled && canEdit;
        if (DrawToggle(NetworkMenu.ChallengeNoCivilianCasualties, "NO CIVILIAN CASUALTIES", labelStyle))
        {
            NetworkMenu.ChallengeNoCivilianCasualties = !NetworkMenu.ChallengeNoCivilianCasualties;
            Broadcast();
        }
        if (DrawToggle(NetworkMenu.ChallengeTier1Only, "TIER 1 ONLY (REBELS)", labelStyle))
        {
            NetworkMenu.ChallengeTier1Only = !NetworkMenu.ChallengeTier1Only;
            Broadcast();
        }
        if (DrawToggle(NetworkMenu.ChallengeTier2Only, "TIER 2 ONLY (MERCENARIES)", labelStyle))
        {
            NetworkMenu.ChallengeTier2Only = !NetworkMenu.ChallengeTier2Only;
            Broadcast();
        }
        if (DrawToggle(NetworkMenu.ChallengeTier3Only, "TIER 3 ONLY (ELITES)", labelStyle))
        {
            NetworkMenu.ChallengeTier3Only = !NetworkMenu.ChallengeTier3Only;
            Broadcast();
        }
        GUI.enabled = lastEnabled;
        GUILayout.EndVertical();

        GUILayout.Space(gap);

        // --- Column 2: mutators ---
        GUILayout.BeginVertical(boxStyle, GUILayout.Width(colW));
        GUILayout.Label(">> SESSION MUTATORS", settingsLabelStyle);
        GUILayout.Space(6f);
        GUI.enabled = lastEnabled && canEdit;
        if (DrawToggle(NetworkMenu.MutatorIncreasedSpeed, "INCREASED SPEED", labelStyle))
        {
            NetworkMenu.MutatorIncreasedSpeed = !NetworkMenu.MutatorIncreasedSpeed;
            Broadcast();
        }
        if (DrawToggle(NetworkMenu.MutatorAllEnemies, "ALL HOSTILES", labelStyle))
        {
            NetworkMenu.MutatorAllEnemies = !NetworkMenu.MutatorAllEnemies;
            Broadcast();
        }
        if (DrawToggle(NetworkMenu.MutatorPerpetualSun, "PERPETUAL SUN", labelStyle))
        {
            NetworkMenu.MutatorPerpetualSun = !NetworkMenu.MutatorPerpetualSun;
            Broadcast();
        }
        if (DrawToggle(NetworkMenu.MutatorPerpetualNight, "PERPETUAL NIGHT", labelStyle))
        {
            NetworkMenu.MutatorPerpetualNight = !NetworkMenu.MutatorPerpetualNight;
            Broadcast();
        }
        if (DrawToggle(NetworkMenu.MutatorDisableSurvival, "DISABLE SURVIVAL", labelStyle))
        {
            NetworkMenu.MutatorDisableSurvival = !NetworkMenu.MutatorDisableSurvival;
            Broadcast();
        }
        GUI.enabled = lastEnabled;
        GUILayout.EndVertical();

        GUILayout.Space(gap);

        // --- Column 3: biome route ---
        GUILayout.BeginVertical(boxStyle, GUILayout.Width(colW));
        GUILayout.Label(">> BIOME ROUTE", settingsLabelStyle);
        GUILayout.Space(6f);
        GUI.enabled = lastEnabled && canEdit;
        int enabledCount = 0;
        int biomeCount = 0;
        foreach (BiomeType biome in System.Enum.GetValues(typeof(BiomeType)))
        {
            int bit = 1 << (int)biome;
            bool isOn = (NetworkMenu.EnabledBiomeMask & bit) != 0;
            biomeCount++;
            if (isOn) enabledCount++;
            if (GUILayout.Button((isOn ? "[X] " : "[ ] ") + SplitName(biome.ToString()), labelStyle))
            {
                NetworkMenu.EnabledBiomeMask ^= bit;
                Broadcast();
            }
            GUILayout.Space(4f);
        }
        GUI.enabled = lastEnabled;
        GUILayout.Space(6f);
        // With no biome selected the highway rotates through all of them.
        GUILayout.Label(enabledCount == 0 ? "NO BIOME SELECTED // ALL BIOMES ROTATE" : $"ACTIVE ROUTE: {enabledCount} / {biomeCount} BIOMES", noteStyle);
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
    }

    private bool DrawToggle(bool value, string title, GUIStyle labelStyle)
    {
        bool clicked = GUILayout.Button((value ? "[X] " : "[ ] ") + title, labelStyle);
        GUILayout.Space(8f);
        return clicked;
    }

    private void Broadcast()
    {
        if (_menu == null) _menu = GetComponent<NetworkMenu>();
        // A no-op until hosting starts; the rules are sent again on deploy and to late joiners.
        if (_menu != null) _menu.BroadcastMutatorsState();
    }

    // "BackwaterTown" -> "BACKWATER TOWN"
    private static string SplitName(string name)
    {
        string result = "";
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i])) result += " ";
            result += name[i];
        }
        return result.ToUpper();
    }
}
