/*
 * Tracks one player's combat statistics for a match in static counters, turns them into a
 * network-serializable report when the match ends, and on the server compares all collected
 * reports to hand out awards, stars and bonus money. The owning instance's OnMatchEnded packs the
 * counters into a MatchPlayerReport and sends it with SubmitMatchReportServerRpc.
 * CalculateAwardsAndBroadcast works on the reports held in _serverCollectedReports and sends the
 * finished array to every peer through BroadcastDebriefClientRpc. Each peer stores that array in
 * SquadReports, raises DebriefReady and credits its own bonus once. ResetMatchStats clears the
 * counters, the payout guard and the start time used for squad qualification.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Per-player match summary: the first block is filled by the player's own client, while the won
/// flags, stars, MVP, bonus and isQualified are overwritten by the server's award pass.
/// </summary>
[System.Serializable]
public struct MatchPlayerReport : INetworkSerializable
{
    public ulong clientId;
    public Unity.Collections.FixedString64Bytes callsign;
    public Unity.Collections.FixedString64Bytes operativeName;
    public int kills;
    public int bulletsFired;
    public float distanceWalked;
    public int downs;
    public int revivesAndMeds;
    public int moneySpent;
    public Unity.Collections.FixedString64Bytes favoriteWeapon;

    // Результаты
    public bool wonKills;
    public bool wonBullets;
    public bool wonDistance;
    public bool wonDowns;
    public bool wonMeds;
    public bool wonMoney;
    public int totalStarsWon;
    public bool isOverallMVP;
    public int totalBonusEarned;
    public bool isQualified; // Был ли игрок в квалифицированном отряде

    /// <summary>
    /// The same method both reads and writes, field by field in this fixed order, so a new field
    /// must be added here at the same position on both ends or sender and receiver fall out of
    /// step.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref clientId);
        serializer.SerializeValue(ref callsign);
        serializer.SerializeValue(ref operativeName);
        serializer.SerializeValue(ref kills);
        serializer.SerializeValue(ref bulletsFired);
        serializer.SerializeValue(ref distanceWalked);
        serializer.SerializeValue(ref downs);
        serializer.SerializeValue(ref revivesAndMeds);
        serializer.SerializeValue(ref moneySpent);
        serializer.SerializeValue(ref favoriteWeapon);
        serializer.SerializeValue(ref wonKills);
        serializer.SerializeValue(ref wonBullets);
        serializer.SerializeValue(ref wonDistance);
        serializer.SerializeValue(ref wonDowns);
        serializer.SerializeValue(ref wonMeds);
        serializer.SerializeValue(ref wonMoney);
        serializer.SerializeValue(ref totalStarsWon);
        serializer.SerializeValue(ref isOverallMVP);
        serializer.SerializeValue(ref totalBonusEarned);
        serializer.SerializeValue(ref isQualified);
    }
}

public partial class MatchDebriefManager : NetworkBehaviour
{
    /// <summary>
    /// Set by the first Awake; later copies destroy themselves.
    /// </summary>
    public static MatchDebriefManager Instance;

    // ГЛОБАЛЬНЫЕ ТРЕБОВАНИЯ
    public const float MIN_SQUAD_DISTANCE = 200f;
    /// <summary>
    /// A squad qualifies if the highway distance reaches MIN_SQUAD_DISTANCE or if at least
    /// MIN_MATCH_TIME seconds have passed since ResetMatchStats; either condition alone is enough.
    /// </summary>
    public const float MIN_MATCH_TIME = 45f;

    // ТРЕБОВАНИЯ К НАГРАДАМ
    public const int REQ_KILLS = 3;
    public const float REQ_DISTANCE = 250f;
    public const int REQ_BULLETS = 60;
    public const int REQ_MEDS = 2;
    public const float REQ_IRONCLAD_DIST = 200f;
    public const int REQ_MONEY = 1500;

    // Локальная статистика матча
    public static int MatchKills = 0;
    /// <summary>
    /// Static, so every counter is shared by all instances in the process and lasts until
    /// ResetMatchStats; OnMatchEnded sends them under the local client id, so they describe the
    /// local player.
    /// </summary>
    public static int MatchBulletsFired = 0;
    public static float MatchDistance = 0f;
    public static int MatchDowns = 0;
    public static int MatchRevivesAndMeds = 0;
    public static int MatchMoneySpent = 0;
    /// <summary>
    /// Shot count per weapon name, read only to pick the favorite weapon.
    /// </summary>
    public static Dictionary<string, int> MatchWeaponShots = new Dictionary<string, int>();

    // Хранилище отчетов в контексте Debrief
    public static List<MatchPlayerReport> SquadReports = new List<MatchPlayerReport>();
    /// <summary>
    /// Raised by BroadcastDebriefClientRpc once SquadReports holds the server's results, and
    /// lowered again by ResetMatchStats.
    /// </summary>
    public static bool DebriefReady = false;
    public static bool SquadQualified = false;

    /// <summary>
    /// Server-side store of submitted reports keyed by client id; the award pass copies its values
    /// into a list.
    /// </summary>
    private Dictionary<ulong, MatchPlayerReport> _serverCollectedReports = new Dictionary<ulong, MatchPlayerReport>();
    /// <summary>
    /// Static guard so the bonus is credited at most once on this peer even if the broadcast
    /// arrives more than once; cleared by ResetMatchStats.
    /// </summary>
    private static bool _payoutGiven = false;
    private static float _matchStartTime = 0f;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            // A second manager destroys its whole GameObject and returns before resetting, so the
            // stats of the running match stay intact.
            Destroy(gameObject);
            return;
        }

        ResetMatchStats();
    }

    public static void ResetMatchStats()
    {
        MatchKills = 0;
        MatchBulletsFired = 0;
        MatchDistance = 0f;
        MatchDowns = 0;
        MatchRevivesAndMeds = 0;
        MatchMoneySpent = 0;
        MatchWeaponShots.Clear();
        SquadReports.Clear();
        DebriefReady = false;
        SquadQualified = false;
        _payoutGiven = false;

        // Start point for matchDuration in the award pass; for example, a reset at Time.time 10
        // and awards at 60 give 50 s, which passes MIN_MATCH_TIME.
        _matchStartTime = Time.time;
    }

    // Методы регистрации боевых событий
    public static void RegisterKill() => MatchKills++;

    public static void RegisterShot(string weapon)
    {
        // Every call counts as a bullet, but only named weapons enter the per-weapon tally.
        MatchBulletsFired++;
        if (!string.IsNullOrEmpty(weapon))
        {
            if (!MatchWeaponShots.ContainsKey(weapon)) MatchWeaponShots[weapon] = 0;
            MatchWeaponShots[weapon]++;
        }
    }

    public static void RegisterDistance(float d) => MatchDistance += d;
    public static void RegisterDown() => MatchDowns++;
    public static void RegisterMedAction() => MatchRevivesAndMeds++;
    /// <summary>
    /// The cost is added exactly as given, so a negative value lowers the total.
    /// </summary>
    public static void RegisterPurchase(int cost) => MatchMoneySpent += cost;

    // ==========================================
    // ФИНАЛИЗАЦИЯ И АГРЕГАЦИЯ СТАТИСТИКИ
    // ==========================================

    public void OnMatchEnded()
    {
        // Only the owning instance reports, so each player sends one report built from the static
        // counters.
        if (!IsOwner) return;

        // Находим любимое оружие локально
        string topWeapon = "None";
        int maxShots = -1;
        // Strict > keeps the weapon reached first in enumeration on a tie; with no named shots the
        // name stays None.
        foreach (var kvp in MatchWeaponShots)
        {
            if (kvp.Value > maxShots)
            {
                maxShots = kvp.Value;
                topWeapon = kvp.Key;
            }
        }

        // Узнаем имя оператора (например, "OGRE")
        string displayOpName = "Operative";
        PlayerSkinManager skinManager = GetComponent<PlayerSkinManager>();
        // The skin index is checked against the array length before use; otherwise the name stays
        // Operative.
        if (skinManager != null && skinManager.availableSkins != null && skinManager.currentSkinIndex.Value < skinManager.availableSkins.Length)
        {
            displayOpName = skinManager.availableSkins[skinManager.currentSkinIndex.Value].GetBaseOperatorName();
        }

        // Собираем отчет
        MatchPlayerReport report = new MatchPlayerReport
        {
            clientId = NetworkManager.Singleton.LocalClientId,
            callsign = NetworkMenu.Callsign,
            operativeName = displayOpName,
            kills = MatchKills,
            bulletsFired = MatchBulletsFired,
            distanceWalked = MatchDistance,
            downs = MatchDowns,
            revivesAndMeds = MatchRevivesAndMeds,
            moneySpent = MatchMoneySpent,
            favoriteWeapon = topWeapon
        };

        SubmitMatchReportServerRpc(report);
    }

    private void CalculateAwardsAndBroadcast()
    {
        // Works on a copy, so the writes below change this list and not the dictionary; each
        // struct is copied out, edited and written back by index.
        List<MatchPlayerReport> allReports = new List<MatchPlayerReport>(_serverCollectedReports.Values);

        // Общие условия квалификации отряда
        float globalMaxDist = HighwayManager.Instance != null ? HighwayManager.Instance.localDistance : 0f;
        float matchDuration = Time.time - _matchStartTime;
        // Either condition qualifies: 120 units after 50 s passes on time, 210 units after 20 s
        // passes on distance, but 120 units after 20 s fails. Without a HighwayManager the
        // distance counts as 0 and only time can qualify.
        bool squadQualified = globalMaxDist >= MIN_SQUAD_DISTANCE || matchDuration >= MIN_MATCH_TIME;

        // Если отряд не прошел квалификацию — обнуляем всем отчеты
        if (allReports.Count > 0 && squadQualified)
        {
            // 1. Убийства
            ulong topKiller = ulong.MaxValue;
            // Each award starts its running maximum one below the requirement, so a winner needs
            // at least the requirement (3 kills here) and strictly more than every earlier report;
            // on a tie the earlier report keeps it, and if nobody reaches the requirement the
            // winner stays ulong.MaxValue, which matches no client.
            int maxKills = REQ_KILLS - 1;
            foreach (var p in allReports) { if (p.kills > maxKills) { maxKills = p.kills; topKiller = p.clientId; } }

            // 2. Марафонец
            ulong topWalker = ulong.MaxValue;
            // Any distance above 249.9 wins here, so 250 qualifies and 249.9 does not.
            float maxDist = 249.9f;
            foreach (var p in allReports) { if (p.distanceWalked > maxDist) { maxDist = p.distanceWalked; topWalker = p.clientId; } }

            // 3. Штурмовик
            ulong topShooter = ulong.MaxValue;
            int maxBullets = REQ_BULLETS - 1;
            foreach (var p in allReports) { if (p.bulletsFired > maxBullets) { maxBullets = p.bulletsFired; topShooter = p.clientId; } }

            // 4. Медсанбат
            ulong topMedic = ulong.MaxValue;
            int maxMeds = REQ_MEDS - 1;
            foreach (var p in allReports) { if (p.revivesAndMeds > maxMeds) { maxMeds = p.revivesAndMeds; topMedic = p.clientId; } }

            // 5. Стальной (попадает ли в дистанционный лимит)
            ulong topIronclad = ulong.MaxValue;
            // Only a player with zero downs who walked at least REQ_IRONCLAD_DIST can win; the
            // first such report takes it, because later zero-down players are not below 0.
            int minDownsWithLimit = 1;
            foreach (var p in allReports)
            {
                if (p.downs < minDownsWithLimit && p.distanceWalked >= REQ_IRONCLAD_DIST)
                {
                    minDownsWithLimit = p.downs;
                    topIronclad = p.clientId;
                }
            }

            // 6. Коллекционер
            ulong topSpender = ulong.MaxValue;
            int maxMoney = REQ_MONEY - 1;
            foreach (var p in allReports) { if (p.moneySpent > maxMoney) { maxMoney = p.moneySpent; topSpender = p.clientId; } }

            // Считаем звезды
            for (int i = 0; i < allReports.Count; i++)
            {
                MatchPlayerReport report = allReports[i];
                // Every flag is reassigned for each report, so client-supplied values are
                // replaced; the star count is the number of won flags, from 0 to 6.
                report.isQualified = true; // Отряд справился

                report.wonKills = (report.clientId == topKiller);
                report.wonDistance = (report.clientId == topWalker);
                report.wonBullets = (report.clientId == topShooter);
                report.wonMeds = (report.clientId == topMedic);
                report.wonDowns = (report.clientId == topIronclad);
                report.wonMoney = (report.clientId == topSpender);

                int stars = 0;
                if (report.wonKills) stars++;
                if (report.wonDistance) stars++;
                if (report.wonBullets) stars++;
                if (report.wonMeds) stars++;
                if (report.wonDowns) stars++;
                if (report.wonMoney) stars++;

                report.totalStarsWon = stars;
                allReports[i] = report;
            }

            // Определение лучшего в отряде (Overall MVP)
            ulong overallMVP = ulong.MaxValue;
            // Starting at 1 means the MVP needs at least 2 stars and strictly more than every
            // earlier report: stars of 2 and 2 give MVP to the first report, while 1 and 1 give no
            // MVP.
            int maxGlobalStars = 1;
            foreach (var p in allReports)
            {
                if (p.totalStarsWon > maxGlobalStars) { maxGlobalStars = p.totalStarsWon; overallMVP = p.clientId; }
            }

            // Выплата QI монет
            for (int i = 0; i < allReports.Count; i++)
            {
                MatchPlayerReport report = allReports[i];
                report.isOverallMVP = (report.clientId == overallMVP);

                // For example, 3 stars plus MVP give 15000 + 10000 = 25000; the highest possible
                // bonus is 6 stars plus MVP, 40000.
                int starBonus = report.totalStarsWon * 5000;
                int mvpBonus = report.isOverallMVP ? 10000 : 0;

                report.totalBonusEarned = starBonus + mvpBonus;
                allReports[i] = report;
            }
        }
        else
        {
            // ОТРЯД НЕ КВАЛИФИЦИРОВАН: Все обнуляем
            for (int i = 0; i < allReports.Count; i++)
            {
                // Also reached when no reports exist; the loop then does nothing and an empty
                // array is broadcast.
                MatchPlayerReport report = allReports[i];
                report.isQualified = false;
                report.wonKills = false; report.wonDistance = false; report.wonBullets = false;
                report.wonMeds = false; report.wonDowns = false; report.wonMoney = false;
                report.totalStarsWon = 0; report.isOverallMVP = false; report.totalBonusEarned = 0;
                allReports[i] = report;
            }
        }

        // The squad flag is sent separately, so peers learn the outcome even when the array is
        // empty.
        BroadcastDebriefClientRpc(allReports.ToArray(), squadQualified);
    }

    /// <summary>
    /// SendTo.Everyone runs this on every peer, the host included, so each peer stores the full
    /// list and pays out only its own entry.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void BroadcastDebriefClientRpc(MatchPlayerReport[] allReports, bool isSquadQualified)
    {
        SquadReports.Clear();
        SquadReports.AddRange(allReports);
        SquadQualified = isSquadQualified;
        DebriefReady = true;

        // Pays only for a qualified squad, and only once until the next ResetMatchStats.
        if (!_payoutGiven && isSquadQualified)
        {
            _payoutGiven = true;

            // Without a NetworkManager the local id falls back to 0.
            ulong localId = NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0;

            foreach (var report in allReports)
            {
                if (report.clientId == localId)
                {
                    if (report.totalBonusEarned > 0)
                    {
                        // AddMoneyLocal is used when an EconomyManager exists; otherwise the
                        // profile is changed and saved directly, and with neither of them nothing
                        // is credited.
                        if (EconomyManager.Instance != null)
                        {
                            // ВАЖНО: Разделяем локальное начисление только для профиля
                            EconomyManager.Instance.AddMoneyLocal(report.totalBonusEarned);
                        }
                        else if (EconomyManager.Profile != null)
                        {
                            EconomyManager.Profile.totalMoney += report.totalBonusEarned;
                            EconomyManager.SaveProfile();
                        }
                    }
                }
            }
        }
    }
}
