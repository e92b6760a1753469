/*
 * Draws an immediate-mode requisition (gacha) interface with three views: a main-menu carousel
 * card, a full-screen modal, and a result popup. The caller passes a virtual width and height to
 * `DrawMainMenuWidget` and `DrawGachaModal` every GUI pass, while `Update` ticks two timers. The
 * static `IsOpen` switches between the card and the modal and pauses the carousel. The modal sorts
 * a copy of the current banner's loot pool by rarity, shows it as a card grid, and details the
 * selected card in a side dossier that holds the spin button. A spin deducts the cost from
 * `EconomyManager.Profile`, saves, asks `GachaRoller.Roll` for a result and opens the popup, which
 * closes on a click or after a countdown.
 */
using UnityEngine;
using System.Collections.Generic;

public class GachaUI : MonoBehaviour
{
    /// <summary>
    /// Static, so one flag is shared by every instance. True draws the modal and freezes the
    /// carousel; the card's buttons set it, and the exit and close buttons clear it.
    /// </summary>
    public static bool IsOpen = false;
    /// <summary>
    /// IMGUI keeps no scroll state between frames, so each scroll view's offset is stored here and
    /// fed back into `BeginScrollView` on every pass.
    /// </summary>
    private Vector2 _rewardsScrollPos = Vector2.zero;
    /// <summary>
    /// One offset is shared by the operator and weapon stats views. It is not reset when the
    /// inspected card changes, so a new card opens at the previous scroll depth.
    /// </summary>
    private Vector2 _statsScrollPos = Vector2.zero;

    /// <summary>
    /// Slots may be null: the main-menu card draws nothing for a null slot and the modal gives it
    /// no tab.
    /// </summary>
    [Header("--- GACHA BANNERS CATALOG ---")]
    public GachaBannerData[] allBanners;

    [Header("--- AUDIO ---")]
    public AudioClip buySound;
    /// <summary>
    /// Also stands in for `hoverSound` when that clip is unassigned.
    /// </summary>
    public AudioClip clickSound;
    public AudioClip hoverSound;

    /// <summary>
    /// Created in `Awake`; `PlaySound` does nothing while this is null.
    /// </summary>
    private AudioSource _audioSource;
    /// <summary>
    /// Both draw methods reset this to 0 when it falls outside `allBanners`, for example after the
    /// array shrinks.
    /// </summary>
    private int _currentBannerIndex = 0;
    /// <summary>
    /// Indexes the rarity-sorted copy built each frame, not the asset's own `lootPool`, so 0 is
    /// always the rarest card. It is reset to 0 when the modal opens, when the banner changes and
    /// on each carousel step.
    /// </summary>
    private int _inspectedRewardIndex = 0;
    /// <summary>
    /// Persists across cards within a banner, so moving to another operator or weapon keeps the
    /// stats view on.
    /// </summary>
    private bool _showDetailedStats = false;

    // Auto-cycle timer variables for carousel banner on main menu
    private float _autoCycleTimer = 0f;
    /// <summary>
    /// Seconds between carousel steps.
    /// </summary>
    private const float AUTO_CYCLE_INTERVAL = 6f;

    // Result popup state
    private bool _showResultModal = false;
    /// <summary>
    /// Counted down in `Update` and read by the popup to show the whole seconds left on its claim
    /// button.
    /// </summary>
    private float _resultAutoCloseTimer = 0f;
    private const float RESULT_AUTO_CLOSE_DURATION = 5f; // 5 second timeout

    /// <summary>
    /// Set only by a spin. The popup is shown only after a spin, so it reads `entry`, `isDuplicate`
    /// and `compensationMoney` from a filled result.
    /// </summary>
    private GachaRoller.SpinResult _lastResult;
    /// <summary>
    /// Hover is tracked by reward name so the hover sound plays once per entry into a card. Cards
    /// sharing a name share this state.
    /// </summary>
    private string _lastHoveredRewardName = "";

    // Military HUD styles
    private GUIStyle _titleStyle;
    private GUIStyle _subTitleStyle;
    private GUIStyle _btnPrimary;
    private GUIStyle _btnSecondary;
    private GUIStyle _cardBoxStyle;
    private GUIStyle _badgeClaimedStyle;
    private GUIStyle _badgeReadyStyle;
    private GUIStyle _cardTitleStyle;
    private GUIStyle _orderBadgeStyle;
    private GUIStyle _dimLabelStyle;
    private GUIStyle _brightHeaderStyle;
    private GUIStyle _dupeNoticeStyle;
    /// <summary>
    /// Styles need `GUI.skin`, so they are built on the first draw call rather than in `Awake`.
    /// </summary>
    private bool _stylesInit = false;

    // Cache to avoid generating hundreds of Texture2Ds every frame in OnGUI
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();

    /// <summary>
    /// Adds a dedicated source at runtime instead of needing one on the object.
    /// </summary>
    void Awake()
    {
        _audioSource = gameObject.AddComponent<AudioSource>();
        // 0 makes the source fully 2D, so UI sounds keep the same volume wherever the object sits.
        _audioSource.spatialBlend = 0f;
    }

    /// <summary>
    /// Runs two independent timers: the popup auto-close, and the carousel step that only runs
    /// while the modal is hidden.
    /// </summary>
    void Update()
    {
        if (_showResultModal)
        {
            // The timer is set to 5 by a spin. Closing early by a click leaves it running, which
            // is harmless because the next spin resets it.
            _resultAutoCloseTimer -= Time.deltaTime;
            if (_resultAutoCloseTimer <= 0f)
            {
                _showResultModal = false; // Auto close
            }
        }

        // Auto-cycle banner carousel on main menu if gacha modal is closed
        if (!IsOpen && allBanners != null && allBanners.Length > 1)
        {
            // Only advances with two or more banners; with one there is nothing to cycle to.
            _autoCycleTimer += Time.deltaTime;
            if (_autoCycleTimer >= AUTO_CYCLE_INTERVAL)
            {
                // Reset to zero rather than reduced by the interval, so the frame's overshoot is
                // dropped.
                _autoCycleTimer = 0f;
                // Wraps around: with 3 banners, index 2 becomes (2 + 1) % 3 = 0.
                _currentBannerIndex = (_currentBannerIndex + 1) % allBanners.Length;
                // A new banner starts with its first, rarest card inspected.
                _inspectedRewardIndex = 0;
            }
        }
    }

    /// <summary>
    /// Runs its body once; afterwards every draw call returns at the guard. The background textures
    /// come from `MakeTex`, so equal colours reuse one texture.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInit) return;

        // These three colours are shared by several styles below.
        Color gold = new Color(1f, 0.78f, 0.2f, 1f);        // safety yellow
        Color cream = new Color(0.92f, 0.82f, 0.55f, 1f);   // military cream
        Color sage = new Color(0.78f, 0.86f, 0.78f, 1f);    // light military green

        // Frame style with a dark translucent background and 12 px padding.
        _cardBoxStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.1f, 0.13f, 0.1f, 0.95f)) },
            padding = new RectOffset(12, 12, 12, 12)
        };

        _titleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 22,
            fontStyle = FontStyle.Bold,
            normal = { textColor = gold },
            alignment = TextAnchor.MiddleLeft
        };

        _subTitleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            normal = { textColor = cream },
            alignment = TextAnchor.MiddleLeft
        };

        _dimLabelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            fontStyle = FontStyle.Bold,
            normal = { textColor = sage },
            wordWrap = true
        };

        _brightHeaderStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            normal = { textColor = gold }
        };

        _dupeNoticeStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            wordWrap = true,
            normal = { textColor = new Color(1f, 0.85f, 0.25f, 1f) }
        };

        // Main call-to-action button; it turns white on hover and darker while pressed.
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
            normal = { background = MakeTex(2, 2, new Color(0.18f, 0.24f, 0.18f, 0.95f)), textColor = cream },
            hover = { background = MakeTex(2, 2, new Color(0.3f, 0.4f, 0.3f, 1f)), textColor = Color.white },
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        // Green status badge for owned cards.
        _badgeClaimedStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.15f, 0.6f, 0.25f, 0.95f)), textColor = Color.white },
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        // Dark badge with gold text for unowned cards; it shows the duplicate payout.
        _badgeReadyStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.2f, 0.26f, 0.2f, 0.95f)), textColor = gold },
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _orderBadgeStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.08f, 0.12f, 0.08f, 0.95f)), textColor = gold },
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        // Copies `_subTitleStyle`, so it must be built after that style. Its text colour is
        // overwritten for each card with the rarity colour.
        _cardTitleStyle = new GUIStyle(_subTitleStyle)
        {
            fontSize = 11,
            alignment = TextAnchor.MiddleCenter,
            wordWrap = true,
            clipping = TextClipping.Clip
        };

        _stylesInit = true;
    }

    /// <summary>
    /// Draws the carousel card for the current banner at a fixed 360×180 size, anchored near the
    /// top-right: with vw = 1920 its x is 1920 − 360 − 40 = 1520.
    /// </summary>
    public void DrawMainMenuWidget(float vw, float vh)
    {
        // With no banners the method returns before `InitStyles`, so nothing is drawn and no
        // styles are built.
        if (allBanners == null || allBanners.Length == 0) return;
        InitStyles();
        if (_currentBannerIndex < 0 || _currentBannerIndex >= allBanners.Length) _currentBannerIndex = 0;
        GachaBannerData banner = allBanners[_currentBannerIndex];
        // A null slot draws nothing this frame; `Update` still moves the carousel past it after
        // the interval.
        if (banner == null) return;

        // True only when the pool is non-empty and every entry is owned; it swaps the cost line
        // for a claimed line.
        bool isClaimed = IsBannerFullyClaimed(banner);

        float widgetW = 360f;
        float widgetH = 180f;
        float x = vw - widgetW - 40f;
        float y = 95f;

        Rect widgetRect = new Rect(x, y, widgetW, widgetH);

        // Gold 2 px frame around a near-black fill.
        DrawBorderedBox(widgetRect, new Color(1f, 0.78f, 0.2f, 0.9f), new Color(0.08f, 0.1f, 0.08f, 0.95f), 2f);

        if (banner.bannerCoverArt != null)
        {
            GUI.DrawTexture(new Rect(x + 4, y + 4, widgetW - 8, widgetH - 8), banner.bannerCoverArt, ScaleMode.ScaleAndCrop);
            // A translucent dark layer over the cover art keeps the text above it readable.
            GUI.Box(new Rect(x + 4, y + 4, widgetW - 8, widgetH - 8), "", new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.02f, 0.04f, 0.02f, 0.68f)) } });
        }

        // The layout area is inset 14 px horizontally and 12 px vertically inside the frame.
        GUILayout.BeginArea(new Rect(x + 14, y + 12, widgetW - 28, widgetH - 24));
        GUILayout.BeginVertical();

        GUIStyle reqLabel = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(1f, 0.78f, 0.2f, 1f) }
        };
        GUILayout.Label("SUPPLY REQUISITION // " + banner.bannerTitle.ToUpper(), reqLabel);

        GUIStyle subLabel = new GUIStyle(GUI.skin.label)
        {
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white },
            wordWrap = true
        };

        // Fixed height, so a wrapped subtitle cannot push the cost row off the card.
        GUILayout.Label(banner.bannerSubtitle, subLabel, GUILayout.Height(44));

        // Pushes the cost and button row to the bottom of the card.
        GUILayout.FlexibleSpace();

        GUILayout.BeginHorizontal();
        if (isClaimed)
        {
            GUILayout.Label("<color=#5CD65C>100% CLAIMED</color>", reqLabel);
        }
        else
        {
            // `N0` adds thousands separators, so a cost of 12500 reads "$12,500".
            GUILayout.Label($"COST: <color=#5CD65C>${banner.spinCost:N0}</color>", reqLabel);
        }
        GUILayout.FlexibleSpace();
        // Opening always starts at the first card with the stats view off.
        if (GUILayout.Button("VIEW LOTS >", _btnPrimary, GUILayout.Width(125), GUILayout.Height(32)))
        {
            IsOpen = true;
            _inspectedRewardIndex = 0;
            _showDetailedStats = false;
            PlaySound(clickSound);
        }
        GUILayout.EndHorizontal();

        GUILayout.EndVertical();
        GUILayout.EndArea();

        // Invisible button over the whole card, drawn after the layout area. A click on VIEW LOTS
        // is taken by that button first, which uses the event; a click anywhere else on the card
        // lands here and opens the modal the same way.
        if (GUI.Button(widgetRect, GUIContent.none, GUIStyle.none))
        {
            IsOpen = true;
            _inspectedRewardIndex = 0;
            _showDetailedStats = false;
            PlaySound(clickSound);
        }
    }

    /// <summary>
    /// Draws nothing while `IsOpen` is false. The order is backdrop, frame, header, tabs with
    /// progress, card grid, dossier, and finally the result popup on top.
    /// </summary>
    public void DrawGachaModal(float virtualWidth, float virtualHeight)
    {
        if (!IsOpen) return;
        InitStyles();

        // 1. Full screen dark overlay backdrop
        DrawBorderedBox(new Rect(0, 0, virtualWidth, virtualHeight), Color.clear, new Color(0.04f, 0.05f, 0.04f, 0.95f), 1f);

        // Modal centered
        float modalW = virtualWidth - 80f;
        // A 40 px margin on every side: modalX = (vw − (vw − 80)) / 2 = 40.
        float modalH = virtualHeight - 80f;
        float modalX = (virtualWidth - modalW) / 2f;
        float modalY = (virtualHeight - modalH) / 2f;

        DrawBorderedBox(new Rect(modalX, modalY, modalW, modalH), new Color(0.25f, 0.35f, 0.25f, 0.9f), new Color(0.08f, 0.11f, 0.08f, 0.98f), 2f);

        // Lock main modal interactions while result popup is open
        bool prevEnabled = GUI.enabled;
        // Disables every control in the modal while the popup is up, so clicks reach only the
        // popup, which is drawn after the flag is restored.
        if (_showResultModal) GUI.enabled = false;

        GUILayout.BeginArea(new Rect(modalX + 25, modalY + 20, modalW - 50, modalH - 40));

        // With no banners this shows a message and a close button. It must end the area and
        // restore `GUI.enabled` itself, because it returns before the normal teardown.
        if (allBanners == null || allBanners.Length == 0)
        {
            GUILayout.Label("NO ACTIVE REQUISITION BANNERS FOUND", _titleStyle);
            if (GUILayout.Button("CLOSE", _btnSecondary, GUILayout.Width(160), GUILayout.Height(40))) IsOpen = false;
            GUILayout.EndArea();
            if (_showResultModal) GUI.enabled = prevEnabled;
            return;
        }

        // Same out-of-range reset as the main-menu card.
        if (_currentBannerIndex < 0 || _currentBannerIndex >= allBanners.Length) _currentBannerIndex = 0;
        GachaBannerData currentBanner = allBanners[_currentBannerIndex];

        // Header
        GUILayout.BeginHorizontal(GUILayout.Height(36));
        GUILayout.Label("MIL-TEC SUPPLY REQUISITION // GACHA TERMINAL", _titleStyle, GUILayout.Width(620));
        GUILayout.FlexibleSpace();
        // Funds are shown only once a profile is loaded.
        if (EconomyManager.Profile != null)
        {
            GUILayout.Label($"FUNDS: <color=#5CD65C>${EconomyManager.Profile.totalMoney:N0}</color>", _subTitleStyle, GUILayout.Height(32));
        }
        GUILayout.Space(20);
        if (GUILayout.Button("[X] EXIT TO MENU", _btnSecondary, GUILayout.Width(160), GUILayout.Height(34)))
        {
            IsOpen = false;
            PlaySound(clickSound);
        }
        GUILayout.EndHorizontal();

        GUILayout.Space(6);

        // Sorts a copy so the asset's own order stays untouched. List.Sort is not stable, so cards
        // of equal rarity can appear in any order. An empty slot or a missing pool gives no cards.
        List<GachaItemEntry> lootPool = (currentBanner != null && currentBanner.lootPool != null) ? new List<GachaItemEntry>(currentBanner.lootPool) : new List<GachaItemEntry>();
        // Sort items by rarity level so the rarest items come first in the grid
        lootPool.Sort((a, b) => ((int)b.rarity).CompareTo((int)a.rarity));

        // Counts owned entries in the sorted copy. It holds the same entries as the asset, so the
        // totals match the asset's pool.
        int unlockedCount = 0;
        foreach (var itm in lootPool)
        {
            if (IsItemOwned(itm)) unlockedCount++;
        }
        int totalCount = lootPool.Count;
        // An empty pool never counts as completed, which matches `IsBannerFullyClaimed`.
        bool isBannerCompleted = totalCount > 0 && unlockedCount == totalCount;

        // Banner tab selection row
        GUILayout.BeginHorizontal(GUILayout.Height(32));
        // One tab per banner. Choosing one resets the inspected card and the stats toggle, just as
        // opening the modal does.
        for (int b = 0; b < allBanners.Length; b++)
        {
            // An empty slot gets no tab, as the main menu widget draws nothing for it.
            if (allBanners[b] == null) continue;
            bool isActive = (b == _currentBannerIndex);
            // The active banner's tab uses the primary style.
            if (GUILayout.Button(allBanners[b].bannerTitle.ToUpper(), isActive ? _btnPrimary : _btnSecondary, GUILayout.Height(30), GUILayout.Width(200)))
            {
                _currentBannerIndex = b;
                _inspectedRewardIndex = 0;
                _showDetailedStats = false;
                PlaySound(clickSound);
            }
            GUILayout.Space(6);
        }
        GUILayout.FlexibleSpace();

        GUIStyle progStyle = new GUIStyle(_subTitleStyle)
        {
            alignment = TextAnchor.MiddleRight,
            normal = { textColor = isBannerCompleted ? new Color(0.35f, 0.85f, 0.35f, 1f) : new Color(1f, 0.78f, 0.2f, 1f) }
        };
        // For example, 3 owned out of 8 reads "[ PROGRESS: 3 / 8 UNLOCKED ]".
        string progressText = isBannerCompleted ? "[ 100% COMPLETED - ALL REWARDS CLAIMED ]" : $"[ PROGRESS: {unlockedCount} / {totalCount} UNLOCKED ]";
        GUILayout.Label(progressText, progStyle, GUILayout.Height(30));
        GUILayout.EndHorizontal();

        GUILayout.Space(10);

        // Main interface
        float innerHeight = modalH - 40f - 95f;
        // `innerHeight` above takes away the area's 40 px of vertical padding and 95 px for the
        // header and tab rows. The dossier keeps a fixed 430 px width.
        float dossierW = 430f;
        // The grid gets what remains after 50 px of area padding, the dossier and a 20 px
        // allowance. With vw = 1920, modalW is 1840 and gridW is 1840 − 50 − 430 − 20 = 1340.
        float gridW = modalW - 50f - dossierW - 20f;

        GUILayout.BeginHorizontal(GUILayout.Height(innerHeight));

        // Left: four-column grid scroll area of loot cards
        GUILayout.BeginVertical(GUILayout.Width(gridW), GUILayout.Height(innerHeight));
        // The grid scrolls vertically when its rows exceed the panel height.
        _rewardsScrollPos = GUILayout.BeginScrollView(_rewardsScrollPos, GUILayout.Width(gridW), GUILayout.Height(innerHeight));

        // Read after `BeginScrollView`, so it is in the same scrolled coordinates as the card
        // rects. While the popup is up it is moved far off-screen, so no card reacts to the
        // pointer.
        Vector2 mousePos = _showResultModal ? new Vector2(-9999, -9999) : Event.current.mousePosition;

        float gap = 14f;
        float vGap = 14f;
        // Four columns share the width after 3 gaps and 20 px kept for the scrollbar: with gridW =
        // 1340, cardW = (1340 − 20 − 42) / 4 = 319.5.
        float cardW = (gridW - 20f - 3f * gap) / 4f;

        int total = lootPool.Count;
        // For example, 9 entries give ceil(9 / 4) = 3 rows, the last holding one card.
        int rowCount = Mathf.CeilToInt(total / 4f);
        // Dynamic height so two rows fit inside the scroll viewport
        float cardH = (rowCount <= 1) ? innerHeight - 24f : (innerHeight - 24f - vGap) / 2f;
        // The computed height is clamped to 220–360 px. With vh = 1080, innerHeight is 865, so 3
        // rows give (865 − 24 − 14) / 2 = 413.5, which is clamped to 360.
        cardH = Mathf.Clamp(cardH, 220f, 360f); // Tall card sizing for grid fit

        for (int row = 0; row < rowCount; row++)
        {
            GUILayout.BeginHorizontal();
            for (int col = 0; col < 4; col++)
            {
                // `idx` counts over the sorted list, which is why the `#01` badge marks the rarest
                // card.
                int idx = (row * 4) + col;
                if (idx < total)
                {
                    GachaItemEntry entry = lootPool[idx];
                    bool isOwned = IsItemOwned(entry);
                    bool isInspected = (idx == _inspectedRewardIndex);

                    // Reserves the card's space in the layout. The rect it returns is only
                    // meaningful on non-layout events such as Repaint and MouseDown.
                    Rect cardRect = GUILayoutUtility.GetRect(cardW, cardH, GUILayout.Width(cardW), GUILayout.Height(cardH));

                    bool hovered = false;
                    // Hover is worked out only on Repaint, when the rects are real; other events
                    // reuse the stored name.
                    if (Event.current.type == EventType.Repaint && !_showResultModal)
                    {
                        hovered = cardRect.Contains(mousePos);
                        if (hovered)
                        {
                            // The sound fires only when the hovered name changes, so resting on a
                            // card plays it once.
                            if (_lastHoveredRewardName != entry.rewardName)
                            {
                                _lastHoveredRewardName = entry.rewardName;
                                // Falls back to the click sound and plays it at 30% of the UI
                                // volume.
                                PlaySound(hoverSound != null ? hoverSound : clickSound, 0.3f);
                            }
                        }
                        else if (_lastHoveredRewardName == entry.rewardName)
                        {
                            // Leaving the card that was last hovered clears the name, so returning
                            // to it plays the sound again.
                            _lastHoveredRewardName = "";
                        }
                    }
                    else if (!_showResultModal)
                    {
                        hovered = (_lastHoveredRewardName == entry.rewardName);
                    }

                    Color rarityCol = GetRarityColor(entry.rarity);
                    // The border is gold for the inspected card, else white for the hovered one,
                    // else the rarity colour. Multiplying a `Color` by 0.85 scales alpha too, so
                    // the rarity border is slightly translucent.
                    Color borderCol = isInspected ? new Color(1f, 0.85f, 0.2f, 1f) : (hovered ? Color.white : rarityCol * 0.85f);

                    Color fillCol = isInspected ? new Color(0.2f, 0.24f, 0.16f, 0.98f) : new Color(0.1f, 0.13f, 0.1f, 0.95f);
                    DrawBorderedBox(cardRect, borderCol, fillCol, isInspected ? 2.5f : 1.5f);

                    // Selects on press. The event is not used here, so it still reaches later
                    // controls.
                    if (!_showResultModal && Event.current.type == EventType.MouseDown && cardRect.Contains(mousePos))
                    {
                        _inspectedRewardIndex = idx;
                        PlaySound(clickSound);
                    }

                    // Order Badge (#01, #02, ...)
                    Rect orderBadgeRect = new Rect(cardRect.x + 6, cardRect.y + 6, 38f, 22f);
                    // `D2` pads to two digits: idx 0 shows "#01" and idx 11 shows "#12".
                    GUI.Box(orderBadgeRect, $"#{idx + 1:D2}", _orderBadgeStyle);

                    // Item name title
                    Rect titleRect = new Rect(cardRect.x + 48, cardRect.y + 6, cardRect.width - 54, 22f);
                    // One shared style is recoloured per card just before its label is drawn.
                    _cardTitleStyle.normal.textColor = rarityCol;
                    GUI.Label(titleRect, entry.rewardName.ToUpper(), _cardTitleStyle);

                    // Main reward image
                    Rect imgRect = new Rect(cardRect.x + 8f, cardRect.y + 34f, cardRect.width - 16f, cardRect.height - 74f);
                    // Unowned cards are drawn slightly dimmed; the previous tint is restored
                    // straight after, so later drawing is not affected.
                    Color origCol = GUI.color;
                    if (!isOwned)
                    {
                        GUI.color = new Color(0.85f, 0.85f, 0.85f, 0.92f);
                    }
                    DrawRewardIcon(imgRect, entry);
                    GUI.color = origCol;

                    // Ownership status display (CLAIMED / duplicate cash compensation)
                    Rect statusRect = new Rect(cardRect.x + 8f, cardRect.y + cardRect.height - 32f, cardRect.width - 16f, 24f);
                    // Owned cards show CLAIMED. Unowned ones preview the payout `GachaRoller`
                    // gives for a duplicate of that rarity.
                    if (isOwned)
                    {
                        GUI.Box(statusRect, "CLAIMED ✓", _badgeClaimedStyle);
                    }
                    else
                    {
                        int dupComp = GachaRoller.GetCompensation(entry.rarity);
                        GUI.Box(statusRect, $"DUP: +${dupComp:N0}", _badgeReadyStyle);
                    }
                }
                else
                {
                    // Keeps the last row's empty columns the same width, so its cards line up with
                    // the rows above.
                    GUILayout.Space(cardW);
                }

                // Gaps go only between columns, three per row.
                if (col < 3)
                {
                    GUILayout.Space(gap);
                }
            }

            GUILayout.EndHorizontal();

            // Vertical gaps go only between rows.
            if (row < rowCount - 1)
            {
                GUILayout.Space(vGap);
            }
        }

        // Bottom padding space in scroll view
        GUILayout.Space(20);

        GUILayout.EndScrollView();
        GUILayout.EndVertical();

        GUILayout.Space(16);

        // Right side: Dossier info layout & spin action button
        DrawBattlePassStyleDossier(lootPool, _inspectedRewardIndex, dossierW, innerHeight, currentBanner);

        GUILayout.EndHorizontal();

        GUILayout.EndArea();

        // Re-enables the GUI before the popup is drawn, so the popup's buttons work.
        if (_showResultModal) GUI.enabled = prevEnabled;

        // Draw Spin Result overlay modal (on top of everything)
        if (_showResultModal)
        {
            DrawResultPopup(virtualWidth, virtualHeight);
        }
    }

    /// <summary>
    /// Lays out the dossier for `lootPool[index]` by hand, moving a running y offset down the
    /// panel. Wrapped text is measured with `CalcHeight` so that the lines after it do not overlap.
    /// The spin button is pinned to the bottom.
    /// </summary>
    private void DrawBattlePassStyleDossier(List<GachaItemEntry> lootPool, int index, float dossierW, float dossierH, GachaBannerData banner)
    {
        // Reserve the dossier rect through the layout system so it sits beside the grid
        Rect dossierRect = GUILayoutUtility.GetRect(dossierW, dossierH, GUILayout.Width(dossierW), GUILayout.Height(dossierH));
        // Draws the panel frame before any content, so the text lies on top of it.
        DrawBorderedBox(dossierRect, new Color(0.25f, 0.35f, 0.25f, 0.85f), new Color(0.12f, 0.15f, 0.12f, 0.95f), 1.5f);

        // Inner content margin offset inside dossier box
        float innerPad = 14f;
        // 14 px inset on all sides.
        Rect contentRect = new Rect(dossierRect.x + innerPad, dossierRect.y + innerPad, dossierRect.width - innerPad * 2f, dossierRect.height - innerPad * 2f);

        // An index outside the pool, for example in an empty pool, leaves only the empty frame,
        // with no spin button.
        if (index >= 0 && index < lootPool.Count)
        {
            GachaItemEntry item = lootPool[index];
            bool isOwned = IsItemOwned(item);

            float currentY = contentRect.y;

            // 1. Dossier Heading: "DOSSIER // REQUISITION #01"
            Rect headerRect = new Rect(contentRect.x, currentY, contentRect.width, 22f);
            GUI.Label(headerRect, $"DOSSIER // REQUISITION #{(index + 1):D2}", _titleStyle);
            currentY += 26f;

            // 2. Item Name (always wordWrap to guarantee zero text clipping)
            GUIStyle dynNameStyle = new GUIStyle(_subTitleStyle) { fontSize = 14, wordWrap = true, alignment = TextAnchor.UpperLeft };
            GUIContent nameContent = new GUIContent("NAME: " + item.rewardName.ToUpper());
            // Measures the wrapped name at the content width, and y advances by exactly that
            // height plus 4 px.
            float nameH = dynNameStyle.CalcHeight(nameContent, contentRect.width);
            GUI.Label(new Rect(contentRect.x, currentY, contentRect.width, nameH), nameContent, dynNameStyle);
            currentY += nameH + 4f;

            // 3. Item Rarity
            GUI.Label(new Rect(contentRect.x, currentY, contentRect.width, 18f), "RARITY: " + item.rarity.ToString().ToUpper(), _subTitleStyle);
            currentY += 20f;

            // 4. Item Type Descriptor (wordWrap enabled to fit long skin names safely)
            string typeStr = "TYPE: " + item.rewardType.ToString().ToUpper();
            // Operator links are checked first, so an entry with both an operator and a weapon is
            // labelled as an operative skin.
            if (item.targetOperator != null)
            {
                typeStr = "TYPE: OPERATIVE SKIN (" + item.targetOperator.GetBaseOperatorName().ToUpper() + ")";
            }
            else if (item.targetWeapon != null)
            {
                typeStr = "TYPE: WEAPON SKIN (" + item.targetWeapon.itemName.ToUpper() + ")";
            }
            GUIStyle dynTypeStyle = new GUIStyle(_subTitleStyle) { fontSize = 13, wordWrap = true, alignment = TextAnchor.UpperLeft };
            GUIContent typeContent = new GUIContent(typeStr);
            float typeH = dynTypeStyle.CalcHeight(typeContent, contentRect.width);
            GUI.Label(new Rect(contentRect.x, currentY, contentRect.width, typeH), typeContent, dynTypeStyle);
            currentY += typeH + 6f;

            // Only operator and weapon rewards have a detailed stats view
            bool hasDetailedStats = (item.targetOperator != null || item.targetWeapon != null);

            // The toggle appears only when `hasDetailedStats` is true, that is, for entries that
            // link an operator or a weapon.
            if (hasDetailedStats)
            {
                // Toggle Checkbox row: "[ ] SHOW DETAILED STATS"
                string checkMark = _showDetailedStats ? "[X] SHOW DETAILED STATS" : "[ ] SHOW DETAILED STATS";
                if (GUI.Button(new Rect(contentRect.x, currentY, contentRect.width, 26f), checkMark, _btnSecondary))
                {
                    _showDetailedStats = !_showDetailedStats;
                    PlaySound(clickSound);
                }
                currentY += 32f;
            }

            // 5. Image preview / Stats Panel container
            float actionBtnH = 46f;
            // The button's top edge is fixed 46 px above the content bottom, whatever height the
            // text above it takes.
            float actionBtnY = contentRect.y + contentRect.height - actionBtnH; // Global Y of the bottom button
            float availH = actionBtnY - 10f - currentY;
            // The panel fills the space down to 10 px above the button. For example, actionBtnY =
            // 800 and currentY = 700 give 90, which is raised to 120.
            availH = Mathf.Max(availH, 120f); // Minimum 120px height so stats area fits beautifully

            Rect statsPanelRect = new Rect(contentRect.x, currentY, contentRect.width, availH);
            DrawBorderedBox(statsPanelRect, new Color(0.2f, 0.3f, 0.2f, 0.9f), new Color(0.06f, 0.08f, 0.06f, 0.95f), 1f);

            // Both checks are needed because the toggle state persists. An item without stats
            // falls through to the image even when the toggle is on.
            if (_showDetailedStats && hasDetailedStats)
            {
                Rect innerStatsRect = new Rect(statsPanelRect.x + 8f, statsPanelRect.y + 8f, statsPanelRect.width - 16f, statsPanelRect.height - 16f);

                if (item.targetOperator != null)
                {
                    SkinData op = item.targetOperator;
                    // Dedicated scroll position for the stats panel
                    _statsScrollPos = GUI.BeginScrollView(innerStatsRect, _statsScrollPos, new Rect(0, 0, innerStatsRect.width - 20f, 290f));
                    float yLocal = 0;

                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 20), "--- BIOMETRICS ---", _brightHeaderStyle);
                    yLocal += 20;
                    // `0.##` shows up to two decimals and drops trailing zeros: 12.50 shows "12.5"
                    // and 100 shows "100".
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• HEALTH           : {op.hpBonus:0.##} HP", _dimLabelStyle);
                    yLocal += 18;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• STAMINA          : {op.staminaBonus:0.##} SP", _dimLabelStyle);
                    yLocal += 18;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• STAMINA REGEN    : {op.staminaRegenBase:0.##} SP/sec", _dimLabelStyle);
                    yLocal += 18;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• JUMP STAMINA COST: {op.jumpStaminaCost:0.##} SP", _dimLabelStyle);
                    yLocal += 18;

                    yLocal += 4;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 20), "--- LOCOMOTION (SPEED) ---", _brightHeaderStyle);
                    yLocal += 20;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• WALK SPEED BASE  : {op.walkSpeedBase:0.##} m/s", _dimLabelStyle);
                    yLocal += 18;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• SPRINT SPEED BASE: {op.sprintSpeedBase:0.##} m/s", _dimLabelStyle);
                    yLocal += 18;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• CROUCH SPEED BASE: {op.crouchSpeedBase:0.##} m/s", _dimLabelStyle);
                    yLocal += 18;

                    yLocal += 4;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 20), "--- WEAPON HANDLING ---", _brightHeaderStyle);
                    yLocal += 20;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• AIM SETTLE TIME  : {op.aimSettleDuration:0.##} sec", _dimLabelStyle);
                    yLocal += 18;

                    yLocal += 4;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 20), "--- SPECIALIZATION ---", _brightHeaderStyle);
                    yLocal += 20;
                    // An operator with no masteries gets a single placeholder line instead of an
                    // empty section.
                    if (op.masteries != null && op.masteries.Length > 0)
                    {
                        foreach (var m in op.masteries)
                        {
                            GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• {m.category}: Recoil x{m.recoilMult:0.##} | Spread x{m.spreadMult:0.##}", _dimLabelStyle);
                            yLocal += 18;
                        }
                    }
                    else
                    {
                        GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), "• Standard Mastery (No Buffs)", _dimLabelStyle);
                    }
                    // Every `BeginScrollView` needs its matching end before drawing continues
                    // outside the view.
                    GUI.EndScrollView();
                }
                else if (item.targetWeapon != null)
                {
                    WeaponData wd = item.targetWeapon;
                    // Strips the two prefixes and turns the remaining underscores into dots, so a
                    // name of the form Caliber_X_Y becomes "X.Y".
                    string caliberStr = wd.caliber.ToString().Replace("Caliber_", "").Replace("Shell_", "").Replace("_", ".");
                    // `fireRate` is read as seconds per shot: 0.1 gives 600 RPM. The 0.001 floor
                    // keeps a zero value from dividing by zero and caps the result at 60000.
                    float rpmVal = 60.0f / Mathf.Max(0.001f, wd.fireRate);
                    // Same scroll scheme as the operator view, with a shorter content height of
                    // 220 px.
                    _statsScrollPos = GUI.BeginScrollView(innerStatsRect, _statsScrollPos, new Rect(0, 0, innerStatsRect.width - 20f, 220f));
                    float yLocal = 0;

                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 20), "--- TACTICAL SPECS ---", _brightHeaderStyle);
                    yLocal += 20;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• CALIBER & AMMO : {caliberStr}", _dimLabelStyle);
                    yLocal += 18;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• BULLET DAMAGE  : {wd.damage:0.##} HP", _dimLabelStyle);
                    yLocal += 18;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• FIRE RATE (RPM): {rpmVal:F0} RPM", _dimLabelStyle);
                    yLocal += 18;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• RANGE / AP     : {wd.range:0.##}M / {wd.armorPenetration} AP", _dimLabelStyle);
                    yLocal += 18;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• RELOAD TIME    : {wd.reloadTime:0.##} sec", _dimLabelStyle);
                    yLocal += 18;

                    yLocal += 4;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 20), "--- RECOIL PROFILE ---", _brightHeaderStyle);
                    yLocal += 20;
                    // Spread is shown as a percentage: 0.035 shows as "3.5%".
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• HIP SPREAD/REC: {wd.hipSpread * 100f:0.##}% / V:{wd.hipVerticalRecoil:0.##}", _dimLabelStyle);
                    yLocal += 18;
                    GUI.Label(new Rect(0, yLocal, innerStatsRect.width, 18), $"• ADS SPREAD/REC: {wd.adsSpread * 100f:0.##}% / V:{wd.adsVerticalRecoil:0.##}", _dimLabelStyle);
                    yLocal += 18;
                    GUI.EndScrollView();
                }
            }
            else
            {
                // Shows the image when stats are off or unavailable, dimmed for unowned items as
                // on the cards.
                Color origColor = GUI.color;
                if (!isOwned)
                {
                    GUI.color = new Color(0.85f, 0.85f, 0.85f, 0.95f);
                }
                // Passes true so the dossier prefers the full-body art over the portrait.
                DrawRewardIcon(new Rect(statsPanelRect.x + 8f, statsPanelRect.y + 8f, statsPanelRect.width - 16f, statsPanelRect.height - 16f), item, true);
                GUI.color = origColor;
            }

            // 6. Bottom Roll action button at dossier bottom
            bool isBannerClaimed = IsBannerFullyClaimed(banner);
            // Spinning also needs a loaded profile, enough funds, an unclaimed banner and no popup
            // already showing.
            bool canAfford = EconomyManager.Profile != null && EconomyManager.Profile.totalMoney >= banner.spinCost && !isBannerClaimed && !_showResultModal;

            Rect actionBtnRect = new Rect(contentRect.x, actionBtnY, contentRect.width, actionBtnH);

            // A fully claimed banner shows a plain box in place of the button. Its hover state
            // copies its normal state, so it does not react to the pointer.
            if (isBannerClaimed)
            {
                GUIStyle allClaimedStyle = new GUIStyle(_btnSecondary)
                {
                    normal = { textColor = new Color(0.35f, 0.85f, 0.35f, 1f), background = MakeTex(2, 2, new Color(0.12f, 0.2f, 0.12f, 0.95f)) },
                    hover = { textColor = new Color(0.35f, 0.85f, 0.35f, 1f), background = MakeTex(2, 2, new Color(0.12f, 0.2f, 0.12f, 0.95f)) }
                };
                GUI.Box(actionBtnRect, $"[ ALL REWARDS CLAIMED ✓ ]", allClaimedStyle);
            }
            else
            {
                // Greys the button out when spinning is not allowed, then turns the GUI back on
                // once it is drawn.
                GUI.enabled = canAfford;
                if (GUI.Button(actionBtnRect, $"SPIN REQUISITION [ -${banner.spinCost:N0} ]", _btnPrimary))
                {
                    if (EconomyManager.Profile != null)
                    {
                        // The cost is taken and saved before the roll. Whatever the roll grants is
                        // handled by `GachaRoller`.
                        EconomyManager.Profile.totalMoney -= banner.spinCost;
                        EconomyManager.SaveProfile();
                    }

                    _lastResult = GachaRoller.Roll(banner);
                    _showResultModal = true;
                    // Starts the 5-second countdown that `Update` uses to close the popup.
                    _resultAutoCloseTimer = RESULT_AUTO_CLOSE_DURATION;

                    PlaySound(buySound);
                }
                GUI.enabled = true;
            }
        }
    }

    // Check if entire banner is fully claimed
    private bool IsBannerFullyClaimed(GachaBannerData banner)
    {
        // A null banner or an empty pool returns false, so the claimed badge never shows for a
        // banner with nothing in it. Otherwise it returns false at the first unowned entry.
        if (banner == null || banner.lootPool == null || banner.lootPool.Count == 0) return false;
        foreach (var entry in banner.lootPool)
        {
            if (!IsItemOwned(entry)) return false;
        }
        return true;
    }

    /// <summary>
    /// Picks the best art for a reward and falls back step by step. For operators it tries the
    /// variant sprites, then the operator sprites. For weapons it tries the reward's preview icon,
    /// then the weapon icon. Last of all it tries the bare preview icon, and with none of these
    /// nothing is drawn.
    /// </summary>
    private void DrawRewardIcon(Rect position, GachaItemEntry reward, bool preferFullBody = false)
    {
        if (reward == null) return;

        // With full body preferred, an explicit full-size sprite wins over any linked art.
        if (preferFullBody && reward.fullSizeSprite != null)
        {
            DrawSprite(position, reward.fullSizeSprite);
            return;
        }

        if (reward.targetOperator != null)
        {
            // The variant is looked up by the entry's skin id and can be null, which sends the
            // lookup to the operator's own sprites.
            SkinVariant variant = reward.targetOperator.GetVariantById(reward.targetSkinId);
            Sprite spr = null;

            if (preferFullBody)
            {
                if (reward.fullSizeSprite != null) spr = reward.fullSizeSprite;
                else if (variant != null && variant.bodySprite != null) spr = variant.bodySprite;
                else if (variant != null && variant.portraitSprite != null) spr = variant.portraitSprite;
                else spr = (reward.targetOperator.skinSprite != null) ? reward.targetOperator.skinSprite : reward.targetOperator.portraitSprite;
            }
            else
            {
                // Cards prefer the variant portrait, then its body sprite; with no variant they
                // use the operator portrait.
                spr = (variant != null) ? ((variant.portraitSprite != null) ? variant.portraitSprite : variant.bodySprite) : reward.targetOperator.portraitSprite;
            }

            // If every sprite is missing, drawing falls through to the weapon and preview-icon
            // branches below.
            if (spr != null)
            {
                DrawSprite(position, spr);
                return;
            }
        }

        if (reward.targetWeapon != null)
        {
            // The entry's own preview icon overrides the weapon's stock icon.
            Texture2D weaponTex = (reward.previewIcon != null) ? reward.previewIcon : reward.targetWeapon.icon;
            if (weaponTex != null)
            {
                GUI.DrawTexture(position, weaponTex, ScaleMode.ScaleToFit);
                return;
            }
        }

        if (reward.previewIcon != null)
        {
            GUI.DrawTexture(position, reward.previewIcon, ScaleMode.ScaleToFit);
        }
    }

    /// <summary>
    /// Draws a sprite that may sit inside a larger atlas texture. Only its `textureRect` is drawn,
    /// scaled to fit and centred in `position`.
    /// </summary>
    private void DrawSprite(Rect position, Sprite sprite)
    {
        if (sprite == null || sprite.texture == null) return;
        Texture2D tex = sprite.texture;
        Rect spriteRect = sprite.textureRect;
        // A zero-sized region would give an aspect of 0 or infinity, so it draws nothing.
        if (spriteRect.width <= 0f || spriteRect.height <= 0f) return;

        // Converts pixel coordinates to 0–1 UVs. A 256×512 region at (256, 0) in a 1024×1024
        // texture becomes (0.25, 0, 0.25, 0.5).
        Rect uv = new Rect(spriteRect.x / tex.width, spriteRect.y / tex.height, spriteRect.width / tex.width, spriteRect.height / tex.height);
        float aspect = spriteRect.width / spriteRect.height;

        float targetH = position.height;
        // Fits by height first and falls back to width. A 300×400 slot with a square sprite gives
        // 400 wide, which is too wide, so it becomes 300×300 with a 50 px vertical offset.
        float targetW = targetH * aspect;

        if (targetW > position.width)
        {
            targetW = position.width;
            targetH = targetW / aspect;
        }

        float offsetX = (position.width - targetW) * 0.5f;
        float offsetY = (position.height - targetH) * 0.5f;

        // The final true draws with alpha blending, so transparent sprite pixels stay see-through.
        GUI.DrawTextureWithTexCoords(new Rect(position.x + offsetX, position.y + offsetY, targetW, targetH), tex, uv, true);
    }

    /// <summary>
    /// Draws the spin result over the whole screen, with the GUI enabled again by the caller. Every
    /// button in it closes the popup and plays the click sound.
    /// </summary>
    private void DrawResultPopup(float virtualWidth, float virtualHeight)
    {
        // Backdrop overlay
        Rect screenRect = new Rect(0f, 0f, virtualWidth, virtualHeight);
        GUI.Box(screenRect, "", new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0f, 0f, 0f, 0.92f)) } });
        // An invisible full-screen button, so a click anywhere dismisses the result.
        if (GUI.Button(screenRect, GUIContent.none, GUIStyle.none))
        {
            _showResultModal = false;
            PlaySound(clickSound);
        }

        // Dynamic equipment card size driven by screen dimensions so nothing is cut off
        float rewardW = Mathf.Min(600f, virtualWidth - 60f);
        // The card is capped at 600×740 and shrinks on smaller screens. On 1920×1080 it sits at
        // (660, 170).
        float rewardH = Mathf.Min(740f, virtualHeight - 40f);
        Rect modalRect = new Rect((virtualWidth - rewardW) * 0.5f, (virtualHeight - rewardH) * 0.5f, rewardW, rewardH);

        // The hex colour is placed inside rich-text colour tags for the name and rarity lines.
        string rarityColorHex = OperatorClassExtensions.GetRarityHexColor(_lastResult.entry.rarity);

        DrawBorderedBox(modalRect, new Color(1f, 0.78f, 0.2f, 1f), new Color(0.07f, 0.09f, 0.07f, 0.98f), 3f);

        // The card itself is also a close target.
        if (GUI.Button(modalRect, GUIContent.none, GUIStyle.none))
        {
            _showResultModal = false;
            PlaySound(clickSound);
        }

        float innerPad = 18f;
        Rect contentRect = new Rect(modalRect.x + innerPad, modalRect.y + innerPad, modalRect.width - (innerPad * 2f), modalRect.height - (innerPad * 2f));

        float currentY = contentRect.y;

        // Unlocked Header Title
        GUI.Label(new Rect(contentRect.x, currentY, contentRect.width - 40f, 26f), $"SUPPLY CRATE UNLOCKED // ACQUIRED", _titleStyle);

        // X Close button in top right of modal
        if (GUI.Button(new Rect(contentRect.x + contentRect.width - 34f, currentY, 34f, 26f), "✕", _btnSecondary))
        {
            _showResultModal = false;
            PlaySound(clickSound);
        }
        currentY += 34f;

        // Full prominent reward texture card— becomes tall and full size on equipment card (driven by dynamic parent box height)
        float actionBtnH = 46f;
        float footerLabelsH = 130f;
        // The image takes what is left after the header, the 130 px of footer labels and the
        // button, clamped to 240–440 px. For a 740 px card, 704 − 34 − 130 − 46 = 494, which
        // becomes 440.
        float imgH = Mathf.Clamp(contentRect.height - (currentY - contentRect.y) - footerLabelsH - actionBtnH, 240f, 440f);

        Rect imgRect = new Rect(contentRect.x, currentY, contentRect.width, imgH);
        DrawBorderedBox(imgRect, new Color(0.22f, 0.32f, 0.22f, 0.95f), new Color(0.04f, 0.05f, 0.04f, 0.98f), 1.5f);
        // Uses the same full-body preference as the dossier.
        DrawRewardIcon(new Rect(imgRect.x + 8f, imgRect.y + 8f, imgRect.width - 16f, imgRect.height - 16f), _lastResult.entry, true);
        currentY += imgH + 12f;

        // Item Name (Acquired)
        GUIStyle resNameStyle = new GUIStyle(_titleStyle)
        {
            fontSize = 20,
            alignment = TextAnchor.MiddleCenter
        };
        GUI.Label(new Rect(contentRect.x, currentY, contentRect.width, 24), $"ACQUIRED: <color=" + rarityColorHex + ">" + _lastResult.entry.rewardName.ToUpper() + "</color>", resNameStyle);
        currentY += 26f;

        // Item Rarity
        GUIStyle resRarityStyle = new GUIStyle(_subTitleStyle)
        {
            fontSize = 14,
            alignment = TextAnchor.MiddleCenter
        };
        GUI.Label(new Rect(contentRect.x, currentY, contentRect.width, 20), $"RARITY: <color=" + rarityColorHex + ">" + _lastResult.entry.rarity.ToString().ToUpper() + "</color>", resRarityStyle);
        currentY += 22f;

        // Duplicate alert banner or Unique unlock confirm
        if (_lastResult.isDuplicate)
        {
            GUI.Label(new Rect(contentRect.x, currentY, contentRect.width, 38), $"★ DUPLICATE REQUISITION DETECTED!\nREFUND CASH CREDITED: <color=#5CD65C>+${_lastResult.compensationMoney:N0}</color>", _dupeNoticeStyle);
        }
        else
        {
            GUIStyle confirmStyle = new GUIStyle(_dimLabelStyle)
            {
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(0.35f, 0.85f, 0.35f, 1f) }
            };
            GUI.Label(new Rect(contentRect.x, currentY, contentRect.width, 20), $"✓ NEW UNIQUE ITEM UNLOCKED IN OPERATIVE DOSSIER", confirmStyle);

            // Inform player if a weapon camo requires the base weapon
            if (_lastResult.entry.rewardType == GachaRewardType.WeaponSkin && _lastResult.entry.targetWeapon != null)
            {
                // The base-weapon warning is shown only for weapon-skin results whose base weapon
                // is not unlocked.
                if (!IsBaseWeaponUnlocked(_lastResult.entry.targetWeapon))
                {
                    GUIStyle noticeStyle = new GUIStyle(_dimLabelStyle)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        normal = { textColor = new Color(1f, 0.6f, 0.2f, 1f) }
                    };
                    GUI.Label(new Rect(contentRect.x, currentY + 18, contentRect.width, 20), $"⚠️ Note: You need the base weapon to equip this camo.", noticeStyle);
                }
            }
        }

        // Bottom Claim button / Auto close counter at popup bottom over the empty background space
        Rect confirmRect = new Rect(contentRect.x, contentRect.y + contentRect.height - actionBtnH, contentRect.width, actionBtnH);

        // Rounded up and kept at least 1, so the label never shows 0s: 4.2 shows 5s and 0.3 shows
        // 1s.
        int timeRemaining = Mathf.Max(1, Mathf.CeilToInt(_resultAutoCloseTimer));
        if (GUI.Button(confirmRect, $"CLAIM & CONTINUE ({timeRemaining}s)", _btnPrimary))
        {
            _showResultModal = false;
            PlaySound(clickSound);
        }
    }

    // --- OWNERSHIP CHECKS ---
    private bool IsItemOwned(GachaItemEntry item)
    {
        // Ownership means the key from `GachaRoller.GetUnlockKey` is in the profile's unlocked
        // list. Without a profile or a key the entry counts as unowned.
        if (item == null || EconomyManager.Profile == null) return false;
        string key = GachaRoller.GetUnlockKey(item);
        if (string.IsNullOrEmpty(key)) return false;
        return EconomyManager.Profile.unlockedSkins.Contains(key);
    }

    private bool IsBaseWeaponUnlocked(WeaponData wd)
    {
        if (wd == null) return false;
        // The first skin in the list is taken as the base skin. With no skins the id falls back to
        // "weapon_default".
        string defaultId = (wd.skins != null && wd.skins.Count > 0) ? wd.skins[0].skinId : "weapon_default";
        // These ids count as always owned.
        if (defaultId == "weapon_default" || defaultId == "default" || defaultId == "starter") return true;
        // Otherwise the base skin id or the weapon's item name must be in the profile's unlocked
        // list.
        return EconomyManager.Profile != null && (EconomyManager.Profile.unlockedSkins.Contains(defaultId) || EconomyManager.Profile.unlockedSkins.Contains(wd.itemName));
    }

    private bool IsBaseOperatorUnlocked(SkinData op)
    {
        // Same check for operators: the first variant is the base, and a missing list falls back
        // to "default".
        if (op == null) return false;
        SkinVariant baseVar = (op.skins != null && op.skins.Count > 0) ? op.skins[0] : null;
        string varId = baseVar != null ? baseVar.skinId : "default";
        // Any of these three ids means the operator is always available.
        if (varId == "operator_default" || varId == "default" || varId == "starter") return true;
        return EconomyManager.Profile != null && (EconomyManager.Profile.unlockedSkins.Contains(varId) || EconomyManager.Profile.unlockedSkins.Contains(op.operatorName));
    }

    // --- STYLING & VISUAL UTILS ---
    private void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        // Fills the rect with a tinted white texture, then draws four border strips inside its
        // edges, so the box never grows past `rect`.
        Color orig = GUI.color;

        GUI.color = fillCol;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);

        // Passing `Color.clear` or a zero width skips the border; the full-screen backdrop uses
        // this.
        if (borderCol != Color.clear && borderWidth > 0)
        {
            GUI.color = borderCol;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderWidth), Texture2D.whiteTexture); // top
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderWidth, rect.width, borderWidth), Texture2D.whiteTexture); // bottom
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderWidth, rect.height), Texture2D.whiteTexture); // left
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderWidth, rect.y, borderWidth, rect.height), Texture2D.whiteTexture); // right
        }

        // Restores the tint, so callers' later drawing is not coloured.
        GUI.color = orig;
    }

    /// <summary>
    /// Maps each rarity to its card colour; any other value is drawn white.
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
    /// Volume is the profile's UI volume times `volumeMult`, with a UI volume of 1 used when no
    /// profile is loaded.
    /// </summary>
    private void PlaySound(AudioClip clip, float volumeMult = 1f)
    {
        if (clip != null && _audioSource != null)
        {
            float uiVol = EconomyManager.Profile != null ? EconomyManager.Profile.uiVol : 1f;
            _audioSource.PlayOneShot(clip, uiVol * volumeMult);
        }
    }

    /// <summary>
    /// Solid-colour textures are cached by colour alone, so a later request with the same colour
    /// but a different size gets the cached texture.
    /// </summary>
    private Texture2D MakeTex(int texWidth, int texHeight, Color color)
    {
        // Reuse cached textures to avoid per-frame allocations in OnGUI
        if (_texCache.TryGetValue(color, out Texture2D cachedTex) && cachedTex != null)
        {
            return cachedTex;
        }

        Color[] pixels = new Color[texWidth * texHeight];
        for (int p = 0; p < pixels.Length; p++) pixels[p] = color;
        // Reached only on a cache miss, or when the cached texture has been destroyed, which
        // Unity's null check reports as null.
        Texture2D tex = new Texture2D(texWidth, texHeight);
        tex.SetPixels(pixels);
        tex.Apply();

        // Overwrites any destroyed entry with the new texture.
        _texCache[color] = tex;
        return tex;
    }
}
