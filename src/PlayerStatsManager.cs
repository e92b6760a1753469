/*
 * Keeps the local player's lifetime counters in one static PlayerStatsData object. The Data
 * property loads it from stats.json under persistentDataPath on first use, so the static Record
 * methods work with or without a live instance. Each Record call raises a total, adds to a named
 * tally through Tally, and rewrites the whole file with SaveStats. The instance side only draws a
 * read-only modal, borrowing textures and bordered boxes from the NetworkMenu on the same
 * GameObject. The modal shows while the static IsOpen flag is set, and its CLOSE button clears
 * that flag.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lifetime service record of the local player. The data is static and loads lazily, so the
/// Record methods work from any scene even when no instance exists. Every record is saved at once.
/// </summary>
public class PlayerStatsManager : MonoBehaviour
{
    public static PlayerStatsManager Instance;
    /// <summary>
    /// Driven by NetworkMenu's modal state; the CLOSE button clears it.
    /// </summary>
    public static bool IsOpen = false;

    /// <summary>
    /// The leading slash is needed because this is appended straight onto persistentDataPath
    /// instead of being joined with Path.Combine.
    /// </summary>
    private const string STATS_FILE = "/stats.json";
    /// <summary>
    /// A single cache shared by every instance and every static call; null means it has not been
    /// loaded yet.
    /// </summary>
    private static PlayerStatsData _stats;

    private bool _stylesInit = false;
    private GUIStyle _modalOverlayStyle, _sectionBoxStyle;
    private GUIStyle _titleStyle, _subTitleStyle, _sectionLabelStyle, _labelStyle, _dimLabelStyle, _valueStyle;
    private GUIStyle _btnPrimary;
    private NetworkMenu _menu;

    private void Awake()
    {
        Instance = this;
        // Loads only when nothing is cached, so a new instance in a later scene keeps the counts
        // already in memory instead of rereading the file.
        if (_stats == null) LoadStats();
    }

    private void OnDestroy()
    {
        // Cleared only if it still points here, so destroying an older instance does not wipe a
        // newer one.
        if (Instance == this) Instance = null;
    }

    #region Persistence

    private static string StatsPath => Application.persistentDataPath + STATS_FILE;

    /// <summary>
    /// Every reader and recorder goes through here, so the first access from anywhere triggers the
    /// file load.
    /// </summary>
    private static PlayerStatsData Data
    {
        get
        {
            if (_stats == null) LoadStats();
            return _stats;
        }
    }

    /// <summary>
    /// Drops the cached copy, then rereads the file. A missing file, or JSON that yields null,
    /// leaves a fresh zeroed PlayerStatsData.
    /// </summary>
    public static void LoadStats()
    {
        _stats = null;
        string path = StatsPath;
        if (System.IO.File.Exists(path)) _stats = JsonUtility.FromJson<PlayerStatsData>(System.IO.File.ReadAllText(path));

        if (_stats == null) _stats = new PlayerStatsData();
    }

    /// <summary>
    /// Creates the persistent data folder if needed and overwrites the file with pretty-printed
    /// JSON; nothing is written if the stats were never loaded.
    /// </summary>
    private static void SaveStats()
    {
        if (_stats == null) return;
        string dir = Application.persistentDataPath;
        if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
        System.IO.File.WriteAllText(StatsPath, JsonUtility.ToJson(_stats, true));
    }

    #endregion

    #region Records

    // A kill with no weapon in hand (a grenade from empty hands) has no name: it stays out of the tally.
    private static void Tally(List<StatEntry> list, string key, int amount = 1)
    {
        if (string.IsNullOrEmpty(key)) return;
        PlayerStatsData.Increment(list, key, amount);
    }

    /// <summary>
    /// The total is counted even when operatorName is empty; only the per-operator tally is
    /// skipped.
    /// </summary>
    public static void RecordDeployment(string operatorName)
    {
        PlayerStatsData d = Data;
        d.totalDeployments++;
        Tally(d.operatorDeployments, operatorName);
        SaveStats();
    }

    /// <summary>
    /// Like every Record method it saves at once, so each recorded shot rewrites the whole stats
    /// file.
    /// </summary>
    public static void RecordShot(string weaponName)
    {
        PlayerStatsData d = Data;
        d.totalBulletsFired++;
        Tally(d.weaponShots, weaponName);
        SaveStats();
    }

    /// <summary>
    /// Adds the metres exactly as given; the modal rounds the sum to whole numbers with N0.
    /// </summary>
    public static void RecordDistance(float meters)
    {
        Data.totalDistanceMeters += meters;
        SaveStats();
    }

    public static void RecordDown()
    {
        Data.totalDowns++;
        SaveStats();
    }

    public static void RecordDeath()
    {
        Data.totalDeaths++;
        SaveStats();
    }

    /// <summary>
    /// One kill feeds three separate tallies; any of the three names may be empty, and only that
    /// tally is skipped.
    /// </summary>
    public static void RecordKill(string tierName, string weaponName, string biomeName)
    {
        PlayerStatsData d = Data;
        d.totalEnemiesKilled++;
        Tally(d.tierKills, tierName);
        Tally(d.weaponKills, weaponName);
        Tally(d.biomeKills, biomeName);
        SaveStats();
    }

    public static void RecordRescue()
    {
        Data.totalCiviliansRescued++;
        SaveStats();
    }

    /// <summary>
    /// quantity is the piece count and cost the full amount paid, so the item tally grows by
    /// quantity, not by one per call.
    /// </summary>
    public static void RecordPurchase(string itemName, int quantity, int cost)
    {
        PlayerStatsData d = Data;
        d.totalItemsPurchased += quantity;
        d.totalMoneySpentOnShop += cost;
        Tally(d.itemsBought, itemName, quantity);
        SaveStats();
    }

    #endregion

    #region Stats Modal

    /// <summary>
    /// _menu is looked up before the _stylesInit check, so the lookup is retried on each call until
    /// it is found. The styles are built only once, and they need GUI.skin, which is only usable
    /// inside OnGUI.
    /// </summary>
    private void InitStyles()
    {
        // The panel is drawn by the NetworkMenu beside it, with its texture and box helpers.
        if (_menu == null) _menu = GetComponent<NetworkMenu>();
        if (_stylesInit) return;

        // Same palette as NetworkMenu, so the panel reads as one of its modals.
        Color accentKhaki = new Color(0.92f, 0.82f, 0.55f, 1f);
        Color brightGold = new Color(1f, 0.78f, 0.2f, 1f);
        Color modalBg = new Color(0.04f, 0.05f, 0.04f, 0.88f);
        Color brightText = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color dimText = new Color(0.78f, 0.86f, 0.78f, 1f);

        // Each background is a solid texture made by the NetworkMenu's MakeTex, one per style
        // state.
        _modalOverlayStyle = new GUIStyle(GUI.skin.box) { normal = { background = _menu.MakeTex(2, 2, modalBg) } };
        _sectionBoxStyle = new GUIStyle(GUI.skin.box) { normal = { background = _menu.MakeTex(2, 2, new Color(0.15f, 0.20f, 0.15f, 0.95f)) }, padding = new RectOffset(18, 18, 14, 14) };

        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = brightGold } };
        _subTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = accentKhaki } };
        _sectionLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = accentKhaki } };
        _labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = brightText } };
        _dimLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow, normal = { textColor = dimText } };
        _valueStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, normal = { textColor = brightGold } };

        _btnPrimary = new GUIStyle(GUI.skin.button)
        {
            normal = { background = _menu.MakeTex(2, 2, new Color(0.85f, 0.65f, 0.18f, 1f)), textColor = Color.black },
            hover = { background = _menu.MakeTex(2, 2, new Color(1.0f, 0.8f, 0.25f, 1f)), textColor = Color.black },
            active = { background = _menu.MakeTex(2, 2, new Color(0.7f, 0.5f, 0.12f, 1f)), textColor = Color.black },
            fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
        };

        _stylesInit = true;
    }

    /// <summary>
    /// Drawn by NetworkMenu on its virtual canvas (vh is always 1080), after the lobby.
    /// </summary>
    public void DrawStatsModal(float vw, float vh)
    {
        // Returns at once while closed; otherwise it must run inside OnGUI on every frame, because
        // it is immediate-mode GUI.
        if (!IsOpen) return;
        InitStyles();
        PlayerStatsData d = Data;

        // The full-canvas box is drawn first, so the dim overlay covers whatever the menu drew
        // before it and sits behind the panel.
        GUI.Box(new Rect(0, 0, vw, vh), "", _modalOverlayStyle);
        // The width is capped at 1200 and keeps 40 free on each side of narrow canvases: vw 1920
        // gives 1200, and vw 1200 gives 1120. The height is fixed at 780 of the 1080 canvas.
        float mw = Mathf.Min(1200f, vw - 80f); float mh = 780f;
        Rect mRect = new Rect((vw - mw) * 0.5f, (vh - mh) * 0.5f, mw, mh);
        _menu.DrawBorderedBox(mRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);

        GUILayout.BeginArea(new Rect(mRect.x + 25f, mRect.y + 20f, mRect.width - 50f, mRect.height - 40f));
        GUILayout.Label("OPERATIVE SERVICE RECORD", _titleStyle);
        // The callsign comes from NetworkMenu's static field and is upper-cased for display only.
        GUILayout.Label("LIFETIME STATISTICS // " + NetworkMenu.Callsign.ToUpper(), _subTitleStyle);
        GUILayout.Space(15f);

        // Two equal columns share the inner width, which is the panel minus 50 for the area's side
        // insets and 20 for the gap between columns; mw 1200 gives 565 each.
        float colW = (mw - 50f - 20f) * 0.5f;
        GUILayout.BeginHorizontal();

        // Left column: every lifetime total.
        GUILayout.BeginVertical(_sectionBoxStyle, GUILayout.Width(colW));
        GUILayout.Label(">> FIELD RECORD", _sectionLabelStyle);
        GUILayout.Space(6f);
        DrawStatRow("DEPLOYMENTS", d.totalDeployments.ToString("N0"));
        DrawStatRow("DISTANCE COVERED", d.totalDistanceMeters.ToString("N0") + " M");
        DrawStatRow("ROUNDS FIRED", d.totalBulletsFired.ToString("N0"));
        DrawStatRow("HOSTILES ELIMINATED", d.totalEnemiesKilled.ToString("N0"));
        DrawStatRow("CIVILIANS RESCUED", d.totalCiviliansRescued.ToString("N0"));
        DrawStatRow("TIMES DOWNED", d.totalDowns.ToString("N0"));
        DrawStatRow("KIA", d.totalDeaths.ToString("N0"));
        GUILayout.Space(12f);
        GUILayout.Label(">> LOGISTICS", _sectionLabelStyle);
        GUILayout.Space(6f);
        DrawStatRow("ITEMS PURCHASED", d.totalItemsPurchased.ToString("N0"));
        DrawStatRow("SPENT AT SUPPLY DEPOT", "$" + d.totalMoneySpentOnShop.ToString("N0"));
        GUILayout.EndVertical();

        GUILayout.Space(20f);

        // Right column: the top key of each tally.
        GUILayout.BeginVertical(_sectionBoxStyle, GUILayout.Width(colW));
        GUILayout.Label(">> PREFERRED ASSETS", _sectionLabelStyle);
        GUILayout.Space(6f);
        DrawStatRow("FAVOURITE OPERATOR", TopOf(d.operatorDeployments));
        DrawStatRow("MOST FIRED WEAPON", TopOf(d.weaponShots));
        DrawStatRow("DEADLIEST WEAPON", TopOf(d.weaponKills));
        DrawStatRow("MOST ENGAGED TIER", TopOf(d.tierKills));
        DrawStatRow("DEADLIEST BIOME", TopOf(d.biomeKills));
        DrawStatRow("MOST BOUGHT ITEM", TopOf(d.itemsBought));
        GUILayout.EndVertical();

        GUILayout.EndHorizontal();

        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        // Clearing IsOpen hides the modal from the next frame on; this pass still finishes its
        // layout and EndArea.
        if (GUILayout.Button("CLOSE", _btnPrimary, GUILayout.Width(280f), GUILayout.Height(48f))) IsOpen = false;
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    /// <summary>
    /// The title sits on the left and the value is pushed to the right edge by the flexible space;
    /// each row is 30 high.
    /// </summary>
    private void DrawStatRow(string title, string value)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(title, _dimLabelStyle, GUILayout.Height(30f));
        GUILayout.FlexibleSpace();
        GUILayout.Label(value, _valueStyle, GUILayout.Height(30f));
        GUILayout.EndHorizontal();
    }

    // "NONE" while the tally is empty; otherwise the key with its count, e.g. "OGRE (12)".
    private static string TopOf(List<StatEntry> list)
    {
        string top = PlayerStatsData.GetTopKey(list);
        if (top == "NONE") return top;
        // The count is looked up with the original key, before underscores become spaces and the
        // text is upper-cased; for example, heavy_rifle with 12 becomes HEAVY RIFLE (12).
        return top.Replace('_', ' ').ToUpper() + " (" + PlayerStatsData.GetValue(list, top).ToString("N0") + ")";
    }

    #endregion
}
