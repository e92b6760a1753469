/*
 * Draws a full-screen battle pass shop with Unity's immediate-mode GUI. It shows a catalog of
 * passes, or the chosen pass's reward grid next to a detail panel. DrawBattlePassModal is the
 * entry point: it must be called on each OnGUI pass while the static IsOpen flag is set. It builds
 * the styles lazily, makes sure the profile lists exist, and picks a view from _selectedPassIndex.
 * Each purchase or claim checks EconomyManager.Profile.totalMoney, deducts the price, records the
 * id and saves the profile. Rewards unlock one after another in indexNumber order. Hover and click
 * state persists in fields between frames.
 */
using System.Collections.Generic;
using UnityEngine;

public class BattlePassUI : MonoBehaviour
{
    /// <summary>
    /// Static, so every instance shares it. Either exit button clears it, and the modal returns at
    /// once while it is false.
    /// </summary>
    public static bool IsOpen = false;

    [Header("--- BATTLEPASS CATALOG ---")]
    public List<BattlePassData> battlePasses = new List<BattlePassData>();

    [Header("--- AUDIO ---")]
    public AudioClip buySound;
    public AudioClip clickSound;
    public AudioClip hoverSound;

    private AudioSource _audioSource;
    /// <summary>
    /// -1 shows the catalog. Any other value is used directly as an index into battlePasses by the
    /// rewards view.
    /// </summary>
    private int _selectedPassIndex = -1;
    /// <summary>
    /// Index into the selected pass's sorted reward list. The detail panel draws only its frame
    /// when this is -1 or past the end of the list.
    /// </summary>
    private int _inspectedRewardIndex = -1;
    private Vector2 _catalogScrollPos = Vector2.zero;
    private Vector2 _rewardsScrollPos = Vector2.zero;
    /// <summary>
    /// One flag for all rewards, so the stats view stays open when a different reward is inspected.
    /// </summary>
    private bool _showBPStats = false;
    private Vector2 _bpStatsScrollPos = Vector2.zero;

    /// <summary>
    /// Id of the reward card under the pointer as of the last repaint. It is reset to an empty
    /// string when the pointer leaves, so the hover sound plays once per entry rather than every
    /// frame.
    /// </summary>
    private string _lastHoveredRewardId = "";
    /// <summary>
    /// Same hover bookkeeping for catalog cards, keyed by list index instead of reward id.
    /// </summary>
    private int _lastHoveredPassIndex = -1;
    /// <summary>
    /// A double click is a second MouseDown on the same card index within DOUBLE_CLICK_THRESHOLD
    /// seconds. For example, clicks at 10.00 and 10.30 give a delta of 0.30, which is under 0.35
    /// and counts; a second click at 10.40 does not.
    /// </summary>
    private int _lastRewardClickIndex = -1;
    private float _lastRewardClickTime = 0f;
    private const float DOUBLE_CLICK_THRESHOLD = 0.35f;

    /// <summary>
    /// Keyed by exact color, so styles that are rebuilt every frame reuse one 2x2 texture per
    /// distinct color instead of allocating a new one.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();

    private GUIStyle _titleStyle;
    private GUIStyle _subTitleStyle;
    private GUIStyle _btnPrimary;
    private GUIStyle _btnSecondary;
    private GUIStyle _cardBoxStyle;
    private GUIStyle _badgeClaimedStyle;
    private GUIStyle _badgeReadyStyle;
    private GUIStyle _badgeLockedStyle;
    private GUIStyle _cardTitleStyle;
    private GUIStyle _orderBadgeStyle;
    private GUIStyle _barBgStyle;
    private GUIStyle _barFillStyle;
    private GUIStyle _dimLabelStyle;
    private GUIStyle _brightHeaderStyle;
    /// <summary>
    /// GUI.skin can only be read inside OnGUI, so the styles are built on the first draw rather
    /// than in Awake. This flag makes sure that happens once.
    /// </summary>
    private bool _stylesInit = false;

    private void Awake()
    {
        // spatialBlend 0 makes the source fully 2D, so UI sounds play at the same loudness
        // wherever the listener is.
        _audioSource = gameObject.AddComponent<AudioSource>();
        _audioSource.spatialBlend = 0f;

        if (battlePasses == null || battlePasses.Count == 0)
        {
            // The default pass has an empty reward list, so it shows as a locked card reporting 0
            // items, and buying it unlocks nothing claimable.
            BattlePassData desertBP = new BattlePassData
            {
                passId = "BP_DESERT_APOC",
                passTitle = "SEASON 1: DESERT APOCALYPSE",
                passPrice = 1500,
                rewards = new List<BattlePassReward>()
            };
            battlePasses = new List<BattlePassData> { desertBP };
        }
    }

    /// <summary>
    /// Each style is copied from the current GUI.skin and then overridden. Backgrounds come from
    /// MakeTex, so repeated colors such as gold share one cached texture.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInit) return;

        Color gold = new Color(1f, 0.78f, 0.2f, 1f);
        Color tacTan = new Color(0.92f, 0.82f, 0.55f, 1f);
        Color dimMilGreen = new Color(0.78f, 0.86f, 0.78f, 1f);

        _cardBoxStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.12f, 0.15f, 0.12f, 0.95f)) },
            padding = new RectOffset(12, 12, 12, 12)
        };

        _titleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 28,
            fontStyle = FontStyle.Bold,
            normal = { textColor = gold },
            alignment = TextAnchor.MiddleLeft
        };

        _subTitleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            normal = { textColor = tacTan },
            alignment = TextAnchor.MiddleLeft
        };

        _dimLabelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            normal = { textColor = dimMilGreen },
            wordWrap = false
        };

        _brightHeaderStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            normal = { textColor = gold }
        };

        _btnPrimary = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, gold), textColor = Color.black },
            hover = { background = MakeTex(2, 2, Color.white), textColor = Color.black },
            active = { background = MakeTex(2, 2, new Color(0.8f, 0.6f, 0.1f, 1f)), textColor = Color.black },
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _btnSecondary = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, new Color(0.18f, 0.24f, 0.18f, 0.95f)), textColor = tacTan },
            hover = { background = MakeTex(2, 2, new Color(0.3f, 0.4f, 0.3f, 1f)), textColor = Color.white },
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _badgeClaimedStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.15f, 0.6f, 0.25f, 0.95f)), textColor = Color.white },
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _badgeReadyStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, gold), textColor = Color.black },
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _badgeLockedStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.35f, 0.15f, 0.15f, 0.85f)), textColor = new Color(0.85f, 0.6f, 0.6f, 1f) },
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _orderBadgeStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.08f, 0.12f, 0.08f, 0.95f)), textColor = gold },
            fontSize = 12,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        // Derived from _subTitleStyle, so it stays bold. Its text color is overwritten with the
        // rarity color just before each card title is drawn.
        _cardTitleStyle = new GUIStyle(_subTitleStyle)
        {
            fontSize = 11,
            alignment = TextAnchor.MiddleCenter,
            wordWrap = true,
            clipping = TextClipping.Clip
        };

        // The bar is two boxes in the same rect. The fill box's width is scaled by the claim
        // ratio, so an empty pass draws only the dark background.
        _barBgStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.06f, 0.08f, 0.06f, 0.9f)) }
        };

        _barFillStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, gold) }
        };

        _stylesInit = true;
    }

    /// <summary>
    /// vW and vH are the drawing surface size. For 1920x1080 the panel is 1840x1000 at offset
    /// (40,40), and the layout area inside it is 1790x960 at (65,60).
    /// </summary>
    public void DrawBattlePassModal(float vW, float vH)
    {
        if (!IsOpen) return;

        InitStyles();
        // This runs before any profile access below, because the views call Contains and Add on
        // these lists without their own null checks.
        EnsureProfileData();

        // Full-screen dimmed overlay
        DrawBorderedBox(new Rect(0, 0, vW, vH), Color.clear, new Color(0.04f, 0.05f, 0.04f, 0.94f));

        // Military Grid Terminal Panel
        float wTotal = vW - 80f;
        float hTotal = vH - 80f;
        // Centers the panel. With the 80-pixel reduction this always gives a 40-pixel margin on
        // each side.
        float xOff = (vW - wTotal) / 2f;
        float yOff = (vH - hTotal) / 2f;

        Rect containerRect = new Rect(xOff, yOff, wTotal, hTotal);
        DrawBorderedBox(containerRect, new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);

        // GUILayout rects inside this area are relative to its top-left corner. The matching
        // EndArea comes at the end of this method.
        GUILayout.BeginArea(new Rect(xOff + 25f, yOff + 20f, wTotal - 50f, hTotal - 40f));

        // ── Header (WARBONDS // BATTLEPASS TERMINAL) ──
        GUILayout.BeginHorizontal();
        GUILayout.Label("MIL-TEC WARBONDS // BATTLEPASS TERMINAL", _titleStyle, GUILayout.Width(700f));
        GUILayout.FlexibleSpace();

        // Funds are shown only when a profile exists; otherwise the header has just the title and
        // exit button.
        if (EconomyManager.Profile != null)
        {
            GUILayout.Label($"FUNDS: <color=#5CD65C>${EconomyManager.Profile.totalMoney}</color>", _subTitleStyle, GUILayout.Height(35f));
        }

        GUILayout.Space(20f);
        // Clearing IsOpen only takes effect on the next call; the rest of this frame is still
        // drawn.
        if (GUILayout.Button("[X] EXIT TO MENU", _btnSecondary, GUILayout.Width(160f), GUILayout.Height(38f)))
        {
            IsOpen = false;
            PlaySound(clickSound, 1f);
        }
        GUILayout.EndHorizontal();
        // The body gets the area width and hTotal-110 of height, which is the area height
        // (hTotal-40) less about 70 pixels for the header row and spacing.
        GUILayout.Space(15f);

        // ── Main Body ──
        if (_selectedPassIndex == -1)
        {
            // MAIN CATALOG VIEW
            DrawPassesCatalog(wTotal - 50f, hTotal - 110f);
        }
        else
        {
            // INDIVIDUAL PASS VIEW WITH REWARDS DOSSIER
            DrawPassRewardsView(wTotal - 50f, hTotal - 110f);
        }

        GUILayout.EndArea();
    }

    /// <summary>
    /// When there is no profile, LoadProfile is called first. Any null unlock lists are then
    /// replaced with empty ones so the later lookups and additions have a list to work on.
    /// </summary>
    private void EnsureProfileData()
    {
        if (EconomyManager.Profile == null)
            EconomyManager.LoadProfile();

        if (EconomyManager.Profile.unlockedBattlePasses == null)
            EconomyManager.Profile.unlockedBattlePasses = new List<string>();

        if (EconomyManager.Profile.unlockedRewards == null)
            EconomyManager.Profile.unlockedRewards = new List<string>();

        if (EconomyManager.Profile.unlockedSkins == null)
            EconomyManager.Profile.unlockedSkins = new List<string>();
    }

    /// <summary>
    /// Draws one card per pass, each with a banner, progress and buttons. The inspect button
    /// switches to the rewards view, and the buy button purchases the pass directly from this list.
    /// </summary>
    private void DrawPassesCatalog(float width, float height)
    {
        GUILayout.Label("AVAILABLE WARBONDS (SELECT TO INSPECT & CLAIM)", _subTitleStyle);
        GUILayout.Space(10f);

        // The scroll view leaves 60 pixels below it for the back button row.
        _catalogScrollPos = GUILayout.BeginScrollView(_catalogScrollPos, GUILayout.Width(width), GUILayout.Height(height - 60f));

        // This is read after BeginScrollView, so it is in the scroll content's coordinates, the
        // same space as the card rects compared against it later.
        Vector2 mousePos = Event.current.mousePosition;

        for (int i = 0; i < battlePasses.Count; i++)
        {
            BattlePassData bp = battlePasses[i];
            // Claims are counted only for unlocked passes; a locked card shows just the total
            // number of rewards.
            bool unlocked = EconomyManager.Profile.unlockedBattlePasses.Contains(bp.passId);

            int claimedCount = 0;
            if (unlocked && bp.rewards != null)
            {
                foreach (var r in bp.rewards)
                {
                    if (EconomyManager.Profile.unlockedRewards.Contains(r.rewardId)) claimedCount++;
                }
            }
            int totalRewards = bp.rewards != null ? bp.rewards.Count : 0;
            // Requiring at least one reward keeps an empty pass from showing as 100% completed.
            bool completed = unlocked && totalRewards > 0 && claimedCount == totalRewards;

            // Hover comes from the index stored on the last repaint, because this card's rect is
            // only known after its layout group has closed.
            bool isHovered = (_lastHoveredPassIndex == i);
            Color cardBorder = isHovered ? new Color(1f, 0.78f, 0.2f, 1f) : new Color(0.25f, 0.35f, 0.25f, 0.8f);
            Color cardFill = isHovered ? new Color(0.18f, 0.22f, 0.15f, 0.98f) : new Color(0.12f, 0.15f, 0.12f, 0.95f);

            // A new style is built each frame, but there are only two fill colors, so MakeTex
            // returns cached textures.
            GUIStyle rowCardStyle = new GUIStyle(GUI.skin.box)
            {
                normal = { background = MakeTex(2, 2, cardFill) },
                padding = new RectOffset(20, 20, 20, 20)
            };

            GUILayout.BeginVertical(rowCardStyle, GUILayout.Width(width - 35f));
            GUILayout.BeginHorizontal();

            // Left: Pass Thumbnail Banner (16:9 aspect)
            float bannerW = 600f;
            // 600 × 0.5625 = 337.5, a 16:9 banner.
            float bannerH = bannerW * 0.5625f;
            Rect bannerRect = GUILayoutUtility.GetRect(bannerW, bannerH);

            if (bp.bannerTexture != null)
            {
                GUI.DrawTexture(bannerRect, bp.bannerTexture, ScaleMode.ScaleAndCrop);
            }
            else
            {
                // With no banner texture, a placeholder frame and label fill the same rect, so the
                // card keeps its height.
                DrawBorderedBox(bannerRect, cardBorder * 0.5f, new Color(0.08f, 0.1f, 0.08f, 0.9f), 1f);
                GUI.Label(bannerRect, "WARBOND COVER BANNER\n(800x450)", new GUIStyle(_subTitleStyle) { alignment = TextAnchor.MiddleCenter });
            }

            GUILayout.Space(30f);

            // Middle/Right: Digital Dossier Data
            GUILayout.BeginVertical();
            GUILayout.Label(bp.passTitle, _titleStyle);
            GUILayout.Space(12f);

            // For example, 3 of 10 claimed gives 0.3, and the fill is 150 of the bar's 500 pixels.
            // With no rewards the ratio is 0, which avoids dividing by zero.
            float progressRatio = totalRewards > 0 ? (float)claimedCount / totalRewards : 0f;

            if (unlocked)
            {
                GUILayout.Label($"REWARDS CLAIMED: <color=#FFD700>{claimedCount} / {totalRewards}</color>", _subTitleStyle);
                GUILayout.Space(6f);

                GUILayout.BeginHorizontal(GUILayout.Width(500f));
                Rect barRect = GUILayoutUtility.GetRect(500f, 18f);
                GUI.Box(barRect, "", _barBgStyle);
                GUI.Box(new Rect(barRect.x, barRect.y, barRect.width * progressRatio, barRect.height), "", _barFillStyle);
                GUILayout.EndHorizontal();

                GUILayout.Space(12f);
                GUILayout.Label(completed ? "STATUS: <color=#5CD65C>✓ 100% COMPLETED / CLOSED</color>" : "STATUS: <color=#5CD65C>✓ UNLOCKED & ACTIVE</color>", _subTitleStyle);
            }
            else
            {
                GUILayout.Label($"TOTAL REWARDS: <color=#FFD700>{totalRewards} ITEMS</color>", _subTitleStyle);
                GUILayout.Space(12f);
                GUILayout.Label("STATUS: <color=#FF4444>🔒 LOCKED</color>", _subTitleStyle);
            }

            GUILayout.FlexibleSpace();

            GUILayout.BeginHorizontal();
            // Selecting a pass also inspects its first reward. The rewards view takes over on the
            // next GUI pass.
            if (GUILayout.Button("INSPECT REWARDS", _btnSecondary, GUILayout.Width(240f), GUILayout.Height(50f)))
            {
                _selectedPassIndex = i;
                _inspectedRewardIndex = 0; // Auto-inspect first item
                PlaySound(clickSound, 1f);
            }

            GUILayout.Space(20f);

            // The buy button is only offered while the pass is locked, so it cannot be bought
            // twice from here. With too little money the click does nothing, and no sound plays.
            if (!unlocked)
            {
                if (GUILayout.Button($"BUY WARBOND (${bp.passPrice})", _btnPrimary, GUILayout.Width(260f), GUILayout.Height(50f)))
                {
                    if (EconomyManager.Profile.totalMoney >= bp.passPrice)
                    {
                        // Money is deducted and the pass id recorded before SaveProfile, so the
                        // saved profile has both changes.
                        EconomyManager.Profile.totalMoney -= bp.passPrice;
                        EconomyManager.Profile.unlockedBattlePasses.Add(bp.passId);
                        EconomyManager.SaveProfile();
                        PlaySound(buySound, 1f);
                    }
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            // GetLastRect returns the card's outer vertical group. It only holds the real rect
            // outside the Layout event, so drawing and hover testing wait for Repaint.
            Rect cardRect = GUILayoutUtility.GetLastRect();
            if (Event.current.type == EventType.Repaint)
            {
                // A clear fill means only the four edges are drawn, on top of the card content.
                DrawBorderedBox(cardRect, cardBorder, Color.clear, 1f);
                bool inCard = cardRect.Contains(mousePos);
                // The hover sound plays once, when the pointer first enters a card. Leaving clears
                // the stored index only if it still points at this card.
                if (inCard && _lastHoveredPassIndex != i)
                {
                    _lastHoveredPassIndex = i;
                    PlaySound(hoverSound != null ? hoverSound : clickSound, 0.4f);
                }
                else if (!inCard && _lastHoveredPassIndex == i)
                {
                    _lastHoveredPassIndex = -1;
                }
            }

            GUILayout.Space(22f);
        }

        GUILayout.EndScrollView();

        GUILayout.BeginHorizontal();
        if (GUILayout.Button("< BACK TO MENU", _btnSecondary, GUILayout.Width(220f), GUILayout.Height(42f)))
        {
            IsOpen = false;
            PlaySound(clickSound, 1f);
        }
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// _selectedPassIndex must be a valid index into battlePasses here. The view lays out a row of
    /// header and status text, then the reward grid on the left and the detail panel on the right.
    /// </summary>
    private void DrawPassRewardsView(float width, float height)
    {
        BattlePassData bp = battlePasses[_selectedPassIndex];
        bool unlocked = EconomyManager.Profile.unlockedBattlePasses.Contains(bp.passId);

        // Unlike the catalog, claims are counted even when the pass is locked. They only show in
        // the status text once the pass is unlocked.
        int claimedCount = 0;
        if (bp.rewards != null)
        {
            foreach (var r in bp.rewards)
            {
                if (EconomyManager.Profile.unlockedRewards.Contains(r.rewardId)) claimedCount++;
            }
        }
        int totalRewards = bp.rewards != null ? bp.rewards.Count : 0;
        bool completed = unlocked && totalRewards > 0 && claimedCount == totalRewards;

        GUILayout.BeginHorizontal();
        // The back button closes the horizontal group opened above and returns early, so nothing
        // else is laid out this frame and the catalog is drawn on the next pass.
        if (GUILayout.Button("< BACK TO CATALOG", _btnSecondary, GUILayout.Width(220f), GUILayout.Height(36f)))
        {
            _selectedPassIndex = -1;
            PlaySound(clickSound, 1f);
            GUILayout.EndHorizontal();
            return;
        }

        GUILayout.Space(15f);
        GUILayout.Label(bp.passTitle, _subTitleStyle, GUILayout.Height(36f));
        GUILayout.FlexibleSpace();

        // The status text is red while the pass is locked, green when all rewards are claimed, and
        // gold while partly claimed.
        if (!unlocked)
        {
            GUIStyle statusStyle = new GUIStyle(_subTitleStyle)
            {
                alignment = TextAnchor.MiddleRight,
                normal = { textColor = new Color(0.95f, 0.35f, 0.35f, 1f) }
            };
            GUILayout.Label("[ WARBOND NOT PURCHASED - REWARDS LOCKED ]", statusStyle, GUILayout.Height(36f));
        }
        else
        {
            GUIStyle statusStyle = new GUIStyle(_subTitleStyle)
            {
                alignment = TextAnchor.MiddleRight,
                normal = { textColor = completed ? new Color(0.35f, 0.85f, 0.35f, 1f) : new Color(1f, 0.78f, 0.2f, 1f) }
            };
            GUILayout.Label(completed ? "[ 100% COMPLETED - ALL REWARDS CLAIMED ]" : $"[ PROGRESS: {claimedCount} / {totalRewards} CLAIMED ]", statusStyle, GUILayout.Height(36f));
        }
        GUILayout.EndHorizontal();
        GUILayout.Space(12f);

        // Sort items by indexNumber ascending
        bp.rewards.Sort((a, b) => a.indexNumber.CompareTo(b.indexNumber));

        // The sort above reorders the pass's own list in place. The card index, the inspected
        // index, the double-click index and the previous-reward check all refer to this sorted
        // order.
        GUILayout.BeginHorizontal();

        float rightPanelW = 420f;
        float rewardsTrayW = width - rightPanelW - 25f;
        float cardW = 140f;
        float cardH = 210f;
        // Each card takes 140 pixels plus 12 pixels of spacing. For a 1790-wide body, the tray is
        // 1790-420-25 = 1345 pixels, giving floor((1345-20)/152) = 8 columns. Max keeps at least
        // one column on narrow screens.
        int columns = Mathf.Max(1, Mathf.FloorToInt((rewardsTrayW - 20f) / (cardW + 12f)));

        GUILayout.BeginVertical(GUILayout.Width(rewardsTrayW));
        // The scroll height matches the detail panel's height of height-50, so both columns line
        // up.
        _rewardsScrollPos = GUILayout.BeginScrollView(_rewardsScrollPos, GUILayout.Width(rewardsTrayW), GUILayout.Height(height - 50f));

        Vector2 mousePos = Event.current.mousePosition;

        GUILayout.BeginHorizontal();
        // Counts the cards placed so far. Every multiple of columns starts a new row.
        int placedInRow = 0;

        for (int i = 0; i < bp.rewards.Count; i++)
        {
            // A new row is opened each time a full row of cards has been placed. The first row
            // opens before the loop, and the last one is closed after it.
            if (placedInRow > 0 && placedInRow % columns == 0)
            {
                GUILayout.EndHorizontal();
                GUILayout.Space(12f);
                GUILayout.BeginHorizontal();
            }

            BattlePassReward reward = bp.rewards[i];
            bool isClaimed = EconomyManager.Profile.unlockedRewards.Contains(reward.rewardId);
            bool isInspected = (i == _inspectedRewardIndex);

            // The first reward is always open for claiming; every later one needs the reward just
            // before it claimed. For example, with #01 claimed and #02 not, #02 is claimable and
            // #03 stays locked.
            bool isUnlockedForClaim = true;
            if (i > 0)
            {
                BattlePassReward prevReward = bp.rewards[i - 1];
                if (!EconomyManager.Profile.unlockedRewards.Contains(prevReward.rewardId))
                {
                    isUnlockedForClaim = false;
                }
            }

            // Reserves a 140x210 slot in the current row. Everything on the card is drawn at fixed
            // offsets inside this rect.
            Rect cardRect = GUILayoutUtility.GetRect(cardW, cardH);

            bool isHoveredCard = false;
            // Hover is measured only on Repaint. Other events reuse the stored id, so the border
            // color stays the same across the events of a single frame.
            if (Event.current.type == EventType.Repaint)
            {
                isHoveredCard = cardRect.Contains(mousePos);
                if (isHoveredCard && _lastHoveredRewardId != reward.rewardId)
                {
                    _lastHoveredRewardId = reward.rewardId;
                    PlaySound(hoverSound != null ? hoverSound : clickSound, 0.3f);
                }
                else if (!isHoveredCard && _lastHoveredRewardId == reward.rewardId)
                {
                    _lastHoveredRewardId = "";
                }
            }
            else
            {
                isHoveredCard = (_lastHoveredRewardId == reward.rewardId);
            }

            SkinRarity rarity = reward.GetSkinRarity();
            Color rarityCol = GetRarityColor(rarity);
            // Border priority is inspected (gold), then hovered (white), then rarity color scaled
            // by 0.8. The scaling also lowers alpha: legendary (1,0.75,0.2,1) becomes
            // (0.8,0.6,0.16,0.8).
            Color cardCol = isInspected ? new Color(1f, 0.85f, 0.2f, 1f) : (isHoveredCard ? Color.white : rarityCol * 0.8f);
            Color fillCol = isInspected ? new Color(0.22f, 0.25f, 0.15f, 0.98f) : new Color(0.1f, 0.13f, 0.1f, 0.95f);

            DrawBorderedBox(cardRect, cardCol, fillCol, 1f);

            // Any press on a card inspects it and plays a click. Only a quick second press on the
            // same card can claim it.
            if (Event.current.type == EventType.MouseDown && cardRect.Contains(mousePos))
            {
                float clickDelta = Time.time - _lastRewardClickTime;
                bool isDoubleClick = (_lastRewardClickIndex == i && clickDelta < DOUBLE_CLICK_THRESHOLD);

                _lastRewardClickIndex = i;
                _lastRewardClickTime = Time.time;
                _inspectedRewardIndex = i;
                PlaySound(clickSound, 1f);

                // A claim needs all of these: the reward is not yet claimed, the pass is owned,
                // the previous reward is claimed, and there is enough money. Failing any of them
                // leaves the click as a plain inspect.
                if (isDoubleClick && !isClaimed && unlocked && isUnlockedForClaim)
                {
                    if (EconomyManager.Profile.totalMoney >= reward.price)
                    {
                        EconomyManager.Profile.totalMoney -= reward.price;
                        EconomyManager.Profile.unlockedRewards.Add(reward.rewardId);

                        // The skin id is added only when it is non-empty and not already owned, so
                        // unlockedSkins never gets a duplicate from this path.
                        string grantSkinId = reward.skinId;
                        if (!string.IsNullOrEmpty(grantSkinId) && !EconomyManager.Profile.unlockedSkins.Contains(grantSkinId))
                        {
                            EconomyManager.Profile.unlockedSkins.Add(grantSkinId);
                        }

                        EconomyManager.SaveProfile();
                        PlaySound(buySound, 1f);
                    }
                }
            }

            // Draw Order Number #XX
            Rect orderRect = new Rect(cardRect.x + 4f, cardRect.y + 4f, 38f, 20f);
            // D2 pads to two digits: 3 shows as "#03", 12 as "#12".
            GUI.Box(orderRect, $"#{reward.indexNumber:D2}", _orderBadgeStyle);

            // Draw Fitted Name Label (clipped, wordwrapped inside the card)
            Rect titleRect = new Rect(cardRect.x + 44f, cardRect.y + 4f, cardRect.width - 48f, 22f);
            string rName = reward.GetSkinName();
            // The shared title style gets this card's rarity color before drawing, since one style
            // serves every card.
            _cardTitleStyle.normal.textColor = rarityCol;
            GUI.Label(titleRect, rName.ToUpper(), _cardTitleStyle);

            // Icon Box (inside card, fitted safely)
            Rect iconRect = new Rect(cardRect.x + 6f, cardRect.y + 28f, cardRect.width - 12f, cardRect.height - 64f);
            // Unclaimed rewards that cannot be claimed yet are tinted grey; claimed ones always
            // draw at full color. GUI.color is restored afterwards so the badges below are not
            // tinted.
            Color preIconCol = GUI.color;
            if (!isClaimed && (!unlocked || !isUnlockedForClaim))
            {
                GUI.color = new Color(0.4f, 0.4f, 0.4f, 0.8f); // Dim locked/non-purchased icons
            }
            DrawRewardIcon(iconRect, reward);
            GUI.color = preIconCol;

            // Claim Button / Claimed Badge / Locked Badge
            Rect statusRect = new Rect(cardRect.x + 6f, cardRect.y + cardRect.height - 32f, cardRect.width - 12f, 26f);
            // Claimed takes precedence over locked. A ready reward shows its price, but the price
            // badge is not a button; claiming is done by double click or from the detail panel.
            if (isClaimed)
            {
                GUI.Box(statusRect, "CLAIMED ✓", _badgeClaimedStyle);
            }
            else if (!unlocked || !isUnlockedForClaim)
            {
                GUI.Box(statusRect, "LOCKED 🔒", _badgeLockedStyle);
            }
            else
            {
                GUI.Box(statusRect, $"CLAIM: ${reward.price}", _badgeReadyStyle);
            }

            placedInRow++;
            GUILayout.Space(12f);
        }

        // The row opened before the loop is closed here even with no rewards, so the begin and end
        // calls always match.
        GUILayout.EndHorizontal();

        // Extra space at the bottom so the last row can be scrolled clear of the tray's lower
        // edge.
        GUILayout.Space(40f);
        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.Space(20f);

        // ── Detailed Right Dossier Panel ──
        float detailW = 420f;
        // The panel is 420 wide; for a body height of 890 it is 840 tall.
        float detailH = height - 50f;
        GUILayout.BeginVertical(GUILayout.Width(detailW), GUILayout.Height(detailH));

        Rect detailCard = GUILayoutUtility.GetRect(detailW, detailH);
        DrawBorderedBox(detailCard, new Color(0.25f, 0.35f, 0.25f, 0.8f), new Color(0.12f, 0.15f, 0.12f, 0.95f), 1f);

        // Every element of the panel is positioned by hand inside this 14-pixel inset.
        Rect inner = new Rect(detailCard.x + 14f, detailCard.y + 14f, detailCard.width - 28f, detailCard.height - 28f);

        // Nothing is drawn inside the frame when no valid reward is inspected.
        if (_inspectedRewardIndex >= 0 && _inspectedRewardIndex < bp.rewards.Count)
        {
            BattlePassReward reward = bp.rewards[_inspectedRewardIndex];
            bool isClaimed = EconomyManager.Profile.unlockedRewards.Contains(reward.rewardId);

            // The same ordering rule as the grid, recomputed for the inspected reward.
            bool isUnlockedForClaim = true;
            if (_inspectedRewardIndex > 0)
            {
                BattlePassReward prevReward = bp.rewards[_inspectedRewardIndex - 1];
                if (!EconomyManager.Profile.unlockedRewards.Contains(prevReward.rewardId))
                {
                    isUnlockedForClaim = false;
                }
            }

            // curY moves down after each element, so the height of one label shifts everything
            // below it.
            float curY = inner.y;

            // Dossier Header
            GUI.Label(new Rect(inner.x, curY, inner.width, 22f), $"DOSSIER // REWARD #{reward.indexNumber:D2}", _titleStyle);
            curY += 26f;

            GUIStyle wrappingValueStyle = new GUIStyle(_subTitleStyle) { fontSize = 14, wordWrap = true, alignment = TextAnchor.UpperLeft };

            string nameText = "NAME: " + reward.GetSkinName().ToUpper();
            // CalcHeight gives the wrapped height at this width, so a long name takes extra lines
            // and pushes the rows beneath it down.
            float nameH = wrappingValueStyle.CalcHeight(new GUIContent(nameText), inner.width);
            GUI.Label(new Rect(inner.x, curY, inner.width, nameH), nameText, wrappingValueStyle);
            curY += nameH + 4f;

            GUI.Label(new Rect(inner.x, curY, inner.width, 18f), $"RARITY: {reward.GetSkinRarity().ToString().ToUpper()}", _subTitleStyle);
            curY += 20f;

            string classText = "TYPE: GENERAL REWARD";
            // Operator data takes precedence: a reward with both kinds of data is labelled as an
            // operative skin.
            if (reward.operatorData != null) classText = "TYPE: OPERATIVE SKIN (" + reward.operatorData.GetBaseOperatorName().ToUpper() + ")";
            else if (reward.weaponData != null) classText = "TYPE: WEAPON SKIN (" + reward.weaponData.itemName.ToUpper() + ")";

            GUIStyle classValueStyle = new GUIStyle(_subTitleStyle) { fontSize = 13, wordWrap = true, alignment = TextAnchor.UpperLeft };
            float classH = classValueStyle.CalcHeight(new GUIContent(classText), inner.width);
            GUI.Label(new Rect(inner.x, curY, inner.width, classH), classText, classValueStyle);
            curY += classH + 6f;

            // Stats Toggle
            bool hasCfgStats = (reward.operatorData != null || reward.weaponData != null);
            // The toggle appears only when there is operator or weapon data to show. Without it
            // the preview always shows the icon.
            if (hasCfgStats)
            {
                string toggleText = _showBPStats ? "[X] SHOW DETAILED STATS" : "[ ] SHOW DETAILED STATS";
                if (GUI.Button(new Rect(inner.x, curY, inner.width, 24f), toggleText, _btnSecondary))
                {
                    _showBPStats = !_showBPStats;
                    PlaySound(clickSound, 1f);
                }
                curY += 28f;
            }

            float actionRowH = 42f;
            // The preview fills whatever is left above the 42-pixel action row and an 8-pixel gap,
            // but is never shorter than 180. For example, with an inner height of 812 and curY 120
            // below its top, the preview is 812-120-42-8 = 642 pixels.
            float spaceBelow = inner.y + inner.height - curY - actionRowH - 8f;
            float bigPreviewH = Mathf.Max(spaceBelow, 180f);

            Rect bigPreviewRect = new Rect(inner.x, curY, inner.width, bigPreviewH);
            DrawBorderedBox(bigPreviewRect, new Color(0.2f, 0.3f, 0.2f, 0.9f), new Color(0.06f, 0.08f, 0.06f, 0.95f), 1f);

            if (_showBPStats && hasCfgStats)
            {
                Rect scrollInner = new Rect(bigPreviewRect.x + 8f, bigPreviewRect.y + 8f, bigPreviewRect.width - 16f, bigPreviewRect.height - 16f);
                if (reward.operatorData != null)
                {
                    SkinData sd = reward.operatorData;
                    // The content rect is fixed at 290 tall. Its width is reduced by 20 to leave
                    // room for the vertical scrollbar.
                    _bpStatsScrollPos = GUI.BeginScrollView(scrollInner, _bpStatsScrollPos, new Rect(0, 0, scrollInner.width - 20f, 290f));

                    GUI.Label(new Rect(0, 0, scrollInner.width, 20f), "--- BIOMETRICS ---", _brightHeaderStyle);
                    GUI.Label(new Rect(0, 20, scrollInner.width, 18f), $"• HEALTH           : {sd.hpBonus:0.##} HP", _dimLabelStyle);
                    GUI.Label(new Rect(0, 38, scrollInner.width, 18f), $"• STAMINA          : {sd.staminaBonus:0.##} SP", _dimLabelStyle);
                    GUI.Label(new Rect(0, 56, scrollInner.width, 18f), $"• STAMINA REGEN    : {sd.staminaRegenBase:0.##} SP/sec", _dimLabelStyle);
                    GUI.Label(new Rect(0, 74, scrollInner.width, 18f), $"• JUMP STAMINA COST: {sd.jumpStaminaCost:0.##} SP", _dimLabelStyle);

                    GUI.Label(new Rect(0, 96, scrollInner.width, 20f), "--- LOCOMOTION (SPEED) ---", _brightHeaderStyle);
                    GUI.Label(new Rect(0, 116, scrollInner.width, 18f), $"• WALK SPEED BASE  : {sd.walkSpeedBase:0.##} m/s", _dimLabelStyle);
                    GUI.Label(new Rect(0, 134, scrollInner.width, 18f), $"• SPRINT SPEED BASE: {sd.sprintSpeedBase:0.##} m/s", _dimLabelStyle);
                    GUI.Label(new Rect(0, 152, scrollInner.width, 18f), $"• CROUCH SPEED BASE: {sd.crouchSpeedBase:0.##} m/s", _dimLabelStyle);

                    GUI.Label(new Rect(0, 174, scrollInner.width, 20f), "--- WEAPON HANDLING ---", _brightHeaderStyle);
                    GUI.Label(new Rect(0, 194, scrollInner.width, 18f), $"• AIM SETTLE TIME  : {sd.aimSettleDuration:0.##} sec", _dimLabelStyle);

                    GUI.Label(new Rect(0, 216, scrollInner.width, 20f), "--- SPECIALIZATION ---", _brightHeaderStyle);
                    if (sd.masteries != null && sd.masteries.Length > 0)
                    {
                        // Masteries are listed from y=236, one 18-pixel line each.
                        float mY = 236f;
                        foreach (var m in sd.masteries)
                        {
                            GUI.Label(new Rect(0, mY, scrollInner.width, 18f), $"• {m.category}: Recoil x{m.recoilMult:0.##} | Spread x{m.spreadMult:0.##}", _dimLabelStyle);
                            mY += 18f;
                        }
                    }
                    else
                    {
                        GUI.Label(new Rect(0, 236, scrollInner.width, 18f), "• Standard Mastery (No Buffs)", _dimLabelStyle);
                    }
                    GUI.EndScrollView();
                }
                else if (reward.weaponData != null)
                {
                    WeaponData wd = reward.weaponData;
                    // Strips the "Caliber_" and "Shell_" prefixes from the enum name and turns the
                    // remaining underscores into dots, so a name of the form Caliber_A_B reads
                    // A.B.
                    string caliberName = wd.caliber.ToString().Replace("Caliber_", "").Replace("Shell_", "").Replace("_", ".");
                    // This treats fireRate as seconds per shot: 0.1 gives 60/0.1 = 600 RPM. The
                    // 0.001 floor keeps a zero rate from dividing by zero, which would show 60000.
                    float rpmVal = 60f / Mathf.Max(0.001f, wd.fireRate);

                    _bpStatsScrollPos = GUI.BeginScrollView(scrollInner, _bpStatsScrollPos, new Rect(0, 0, scrollInner.width - 20f, 220f));

                    GUI.Label(new Rect(0, 0, scrollInner.width, 20f), "--- TACTICAL SPECS ---", _brightHeaderStyle);
                    GUI.Label(new Rect(0, 20, scrollInner.width, 18f), $"• CALIBER & AMMO : {caliberName}", _dimLabelStyle);
                    GUI.Label(new Rect(0, 38, scrollInner.width, 18f), $"• BULLET DAMAGE  : {wd.damage:0.##} HP", _dimLabelStyle);
                    GUI.Label(new Rect(0, 56, scrollInner.width, 18f), $"• FIRE RATE (RPM): {rpmVal:F0} RPM", _dimLabelStyle);
                    GUI.Label(new Rect(0, 74, scrollInner.width, 18f), $"• RANGE / AP     : {wd.range:0.##}M / {wd.armorPenetration} AP", _dimLabelStyle);
                    GUI.Label(new Rect(0, 92, scrollInner.width, 18f), $"• RELOAD TIME    : {wd.reloadTime:0.##} sec", _dimLabelStyle);

                    GUI.Label(new Rect(0, 114, scrollInner.width, 20f), "--- RECOIL PROFILE ---", _brightHeaderStyle);
                    // Spread is shown as a percentage: 0.025 displays as 2.5%.
                    GUI.Label(new Rect(0, 134, scrollInner.width, 18f), $"• HIP SPREAD/REC: {wd.hipSpread * 100.0f:0.##}% / V:{wd.hipVerticalRecoil:0.##}", _dimLabelStyle);
                    GUI.Label(new Rect(0, 152, scrollInner.width, 18f), $"• ADS SPREAD/REC: {wd.adsSpread * 100.0f:0.##}% / V:{wd.adsVerticalRecoil:0.##}", _dimLabelStyle);

                    GUI.EndScrollView();
                }
            }
            else
            {
                Color preCol = GUI.color;
                if (!isClaimed && (!unlocked || !isUnlockedForClaim))
                {
                    GUI.color = new Color(0.35f, 0.35f, 0.35f, 0.85f); // Dim big icon inside preview
                }
                // The large preview asks for the full-body art, so DrawRewardIcon tries
                // fullBodyOverride and body sprites before portraits.
                DrawRewardIcon(new Rect(bigPreviewRect.x + 8f, bigPreviewRect.y + 8f, bigPreviewRect.width - 16f, bigPreviewRect.height - 16f), reward, preferFullBody: true);
                GUI.color = preCol;
            }

            // Action Claim Button at bottom
            Rect actionR = new Rect(inner.x, curY + bigPreviewH + 8f, inner.width, actionRowH);

            // The action row sits directly under the preview, at curY + bigPreviewH + 8.
            if (isClaimed)
            {
                GUIStyle claimedBigStyle = new GUIStyle(_subTitleStyle)
                {
                    fontSize = 15,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = new Color(0.36f, 0.84f, 0.36f, 1f) }
                };
                GUI.Label(actionR, "[ REWARD UNLOCKED & CLAIMED ]", claimedBigStyle);
            }
            else if (!unlocked)
            {
                // This follows the same purchase steps as the catalog's buy button.
                if (GUI.Button(actionR, $"BUY BATTLEPASS (${bp.passPrice})", _btnPrimary))
                {
                    if (EconomyManager.Profile.totalMoney >= bp.passPrice)
                    {
                        EconomyManager.Profile.totalMoney -= bp.passPrice;
                        EconomyManager.Profile.unlockedBattlePasses.Add(bp.passId);
                        EconomyManager.SaveProfile();
                        PlaySound(buySound, 1f);
                    }
                }
            }
            else if (!isUnlockedForClaim)
            {
                GUIStyle lockedStyle = new GUIStyle(_subTitleStyle)
                {
                    fontSize = 13,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = new Color(0.95f, 0.35f, 0.35f, 1f) }
                };
                GUI.Label(actionR, "[ UNLOCK PREVIOUS REWARD FIRST ]", lockedStyle);
            }
            else
            {
                // The grant here matches a double-click claim in the grid: deduct the price,
                // record the reward, add the skin if it is new, then save.
                if (GUI.Button(actionR, $"CLAIM REWARD (${reward.price})", _btnPrimary))
                {
                    if (EconomyManager.Profile.totalMoney >= reward.price)
                    {
                        EconomyManager.Profile.totalMoney -= reward.price;
                        EconomyManager.Profile.unlockedRewards.Add(reward.rewardId);

                        string grantSkinId = reward.skinId;
                        if (!string.IsNullOrEmpty(grantSkinId) && !EconomyManager.Profile.unlockedSkins.Contains(grantSkinId))
                        {
                            EconomyManager.Profile.unlockedSkins.Add(grantSkinId);
                        }

                        EconomyManager.SaveProfile();
                        PlaySound(buySound, 1f);
                    }
                }
            }
        }

        GUILayout.EndVertical();

        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Picks the first available art in priority order. With preferFullBody, fullBodyOverride comes
    /// first. Otherwise rewardIcon comes first. After that come the operator's sprites, then the
    /// weapon icon.
    /// </summary>
    private void DrawRewardIcon(Rect position, BattlePassReward reward, bool preferFullBody = false)
    {
        if (reward == null) return;

        if (preferFullBody && reward.fullBodyOverride != null)
        {
            DrawSprite(position, reward.fullBodyOverride);
            return;
        }

        if (reward.rewardIcon != null && !preferFullBody)
        {
            DrawSprite(position, reward.rewardIcon);
            return;
        }

        // For a full-body request, the chain is variant body sprite, then variant portrait, then
        // the operator's skinSprite, then its portraitSprite. Otherwise it is variant portrait
        // then variant body, or the operator portrait when no variant matches skinId.
        if (reward.operatorData != null)
        {
            SkinVariant v = reward.operatorData.GetVariantById(reward.skinId);
            Sprite spr = null;
            if (preferFullBody)
            {
                if (reward.fullBodyOverride != null) spr = reward.fullBodyOverride;
                else spr = v != null && v.bodySprite != null ? v.bodySprite : (v != null && v.portraitSprite != null ? v.portraitSprite : (reward.operatorData.skinSprite != null ? reward.operatorData.skinSprite : reward.operatorData.portraitSprite));
            }
            else
            {
                spr = v != null ? (v.portraitSprite != null ? v.portraitSprite : v.bodySprite) : reward.operatorData.portraitSprite;
            }

            if (spr != null)
            {
                DrawSprite(position, spr);
                return;
            }
        }

        if (reward.weaponData != null)
        {
            // The weapon variant's icon is preferred over the base weapon icon. It is a plain
            // Texture2D, so it is drawn with ScaleToFit instead of DrawSprite.
            WeaponSkinVariant v = reward.weaponData.GetVariantById(reward.skinId);
            Texture2D wIcon = (v != null && v.icon != null) ? v.icon : reward.weaponData.icon;
            if (wIcon != null)
            {
                GUI.DrawTexture(position, wIcon, ScaleMode.ScaleToFit);
                return;
            }
        }

        // This last fallback only changes the result for full-body requests, since rewardIcon was
        // already tried first otherwise.
        if (reward.rewardIcon != null)
        {
            DrawSprite(position, reward.rewardIcon);
        }
    }

    /// <summary>
    /// Draws the fill by tinting the white texture through GUI.color, then restores GUI.color so
    /// the caller's tint is kept.
    /// </summary>
    private void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        Color preCol = GUI.color;
        GUI.color = fillCol;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);

        // Edges are drawn inside the rect, so a 2-pixel border covers the outer 2 pixels of the
        // fill. A clear border color skips the edges entirely.
        if (borderCol != Color.clear && borderWidth > 0f)
        {
            GUI.color = borderCol;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderWidth, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderWidth, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
        }

        GUI.color = preCol;
    }

    /// <summary>
    /// Draws only the sprite's region of its texture, fitted inside position with its aspect ratio
    /// kept and centered. Sprites with a missing texture or an empty rect draw nothing.
    /// </summary>
    private void DrawSprite(Rect position, Sprite sprite)
    {
        if (sprite == null || sprite.texture == null) return;

        Texture2D tex = sprite.texture;
        Rect texRect = sprite.textureRect;

        if (texRect.width <= 0f || texRect.height <= 0f) return;

        // Converts the pixel rect to normalized coordinates. For example, a 128x128 sprite at
        // (64,0) in a 256x256 texture gives (0.25, 0, 0.5, 0.5).
        Rect texCoords = new Rect(
            texRect.x / tex.width,
            texRect.y / tex.height,
            texRect.width / tex.width,
            texRect.height / tex.height
        );

        // Fits by height first, then by width if too wide. For a 200x100 sprite (aspect 2) in a
        // 128x146 box, the height fit gives 292 wide, which is too wide, so the result is 128x64,
        // offset 41 pixels down to center it.
        float aspectRatio = texRect.width / texRect.height;
        float targetW = position.height * aspectRatio;
        float targetH = position.height;

        if (targetW > position.width)
        {
            targetW = position.width;
            targetH = targetW / aspectRatio;
        }

        Rect centeredRect = new Rect(
            position.x + (position.width - targetW) * 0.5f,
            position.y + (position.height - targetH) * 0.5f,
            targetW,
            targetH
        );

        GUI.DrawTextureWithTexCoords(centeredRect, tex, texCoords, true);
    }

    /// <summary>
    /// Rarities without a case, including any added later, fall back to white.
    /// </summary>
    private Color GetRarityColor(SkinRarity rarity)
    {
        switch (rarity)
        {
            case SkinRarity.Common: return new Color(0.7f, 0.7f, 0.7f, 1f);
            case SkinRarity.Rare: return new Color(0.3f, 0.6f, 1f, 1f);
            case SkinRarity.Epic: return new Color(0.6f, 0.2f, 1f, 1f);
            case SkinRarity.Legendary: return new Color(1f, 0.75f, 0.2f, 1f);
            case SkinRarity.Exotic: return new Color(0.95f, 0.25f, 0.25f, 1f);
            default: return Color.white;
        }
    }

    /// <summary>
    /// The final volume is the profile's uiVol times the multiplier: with uiVol 0.5, a hover at 0.3
    /// plays at 0.15. Without a profile, uiVol counts as 1.
    /// </summary>
    private void PlaySound(AudioClip clip, float volumeMult = 1f)
    {
        if (clip != null && _audioSource != null)
        {
            float volumeVal = EconomyManager.Profile != null ? EconomyManager.Profile.uiVol : 1f;
            _audioSource.PlayOneShot(clip, volumeVal * volumeMult);
        }
    }

    /// <summary>
    /// A cached texture that Unity has destroyed compares equal to null, so it is rebuilt and
    /// stored again. On a cache hit w and h are not used; every call here passes 2x2.
    /// </summary>
    private Texture2D MakeTex(int w, int h, Color c)
    {
        if (_texCache.TryGetValue(c, out Texture2D cached) && cached != null)
            return cached;

        Color[] pix = new Color[w * h];
        for (int i = 0; i < pix.Length; i++) pix[i] = c;
        Texture2D result = new Texture2D(w, h);
        result.SetPixels(pix);
        result.Apply();

        _texCache[c] = result;
        return result;
    }
}
