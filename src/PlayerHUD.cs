/*
 * Draws the owning player's heads-up display with immediate-mode GUI: vitals pylons and a portrait
 * on the left, weapon, ammo, attachments and quick slots on the right, and progress panels,
 * crosshair and full-screen vignettes over the center. All layout is done on a virtual canvas 850
 * units tall, scaled to the real screen height, and every style and texture is built lazily on the
 * first draw. When the shared match-lost flag turns true, Update asks the debrief manager once to
 * finish the match. OnGUI then swaps the HUD for a scrolling after-action report. Its buttons end
 * the network session and reload the active scene through a standalone coroutine runner.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Unity adds these two components automatically when this one is added. Awake caches them, and
/// OnGUI draws nothing if either is missing. The skin manager, sound manager and inventory UI are
/// optional, and every use checks them for null.
/// </summary>
[RequireComponent(typeof(PlayerCombat))]
[RequireComponent(typeof(PlayerController))]
public class PlayerHUD : NetworkBehaviour
{
    private PlayerCombat _combat;
    private PlayerController _controller;
    private PlayerSoundManager _soundManager;
    private PlayerSkinManager _skinManager;
    /// <summary>
    /// Id of the button the pointer currently rests on. DrawBtn uses it so the hover sound plays
    /// once when the pointer enters, not on every repaint. An empty string means no button is
    /// hovered.
    /// </summary>
    private string _hoveredBtnId = "";

    // Cached styles for maximum OnGUI performance
    private GUIStyle _hudGlassBox;
    private GUIStyle _hudGlassBorder;
    private GUIStyle _hudActiveBorder;
    private GUIStyle _previewFrameStyle;
    private GUIStyle _headerGoldStyle;
    private GUIStyle _nameWhiteStyle;
    private GUIStyle _dimLabelStyle;
    private GUIStyle _alertLabelStyle;
    private GUIStyle _statusRightStyle;
    private GUIStyle _ammoBigDigits;
    private GUIStyle _ammoCapDigits;
    private GUIStyle _badgeCaliberStyle;
    private GUIStyle _badgeFireModeStyle;
    private GUIStyle _magBreakdownStyle;
    private GUIStyle _wpnNameStyle;
    private GUIStyle _hpDigitsUnderPortrait;
    private GUIStyle _barBgStyle;
    private GUIStyle _hpFillHigh;
    private GUIStyle _hpFillMid;
    private GUIStyle _hpFillLow;
    private GUIStyle _stamFillStyle;
    private GUIStyle _stamExhaustedStyle;
    private GUIStyle _hungerFillStyle;
    private GUIStyle _waterFillStyle;
    private GUIStyle _reviveFillStyle;
    private GUIStyle _crosshairStyle;
    private GUIStyle _disconnectBtnStyle;
    private GUIStyle _bottomDistanceStyle;
    private GUIStyle _centerActionTitle;
    private GUIStyle _centerActionSub;
    private GUIStyle _fogAlertStyle;
    private GUIStyle _armorHitsLabel;
    private GUIStyle _hotkeyLabel;
    private GUIStyle _moduleSlotLabel;
    private GUIStyle _pylonTagStyle;

    // Match Debrief UI Styles
    private GUIStyle _debriefCardStyle;
    private GUIStyle _debriefHeaderStyle;
    private GUIStyle _debriefRowStyle;
    private GUIStyle _debriefStarStyle;
    private GUIStyle _debriefStatValStyle;
    private GUIStyle _debriefMvpBadgeStyle;
    private GUIStyle _deathTitleStyle;
    /// <summary>
    /// Scroll offset for the debrief list. It is kept across frames because
    /// GUILayout.BeginScrollView takes the previous value and returns the new one; a local would
    /// snap the list back to the top every frame.
    /// </summary>
    private Vector2 _debriefScroll = Vector2.zero;

    /// <summary>
    /// Solid-colour textures keyed only by colour, so each distinct colour passed to MakeTex
    /// allocates one texture. For example, gold is used both by the mid-HP fill and by the
    /// disconnect button, and both share one texture. A later request for the same colour gets the
    /// first texture, whatever size it asks for.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();
    /// <summary>
    /// Set at the end of InitStyles. It is checked together with a live background texture, so the
    /// styles are rebuilt if that texture has gone.
    /// </summary>
    private bool _stylesInitialized;
    /// <summary>
    /// Every layout value in this class is in units of a virtual screen this many units tall. OnGUI
    /// divides the real height by it: a 1700-pixel-high window gives a scale of 2, so a 120-unit
    /// pylon is drawn 240 pixels tall.
    /// </summary>
    private const float REFERENCE_HEIGHT = 850f;
    /// <summary>
    /// One-shot latch so MatchDebriefManager.OnMatchEnded runs only once per match loss. It is
    /// cleared in OnNetworkSpawn so the next spawned session can trigger again.
    /// </summary>
    private bool _matchReportTriggered;

    [Header("Debug")]
    public bool showDebugSpeed = false;
    private Vector3 _lastPosition;
    /// <summary>
    /// Exponentially smoothed speed in world units per second, updated in Update from
    /// frame-to-frame displacement; _lastPosition holds the previous frame's position for that
    /// difference.
    /// </summary>
    private float _currentSpeed;
    private GUIStyle _debugStyle;
    private GUIStyle _debugBgStyle;
    /// <summary>
    /// These three textures are made once in InitStyles. The cutout mask and the black fill build
    /// the scope view, and the white radial gradient is tinted for the fog, downed and aim-settle
    /// overlays.
    /// </summary>
    private Texture2D _vignetteTex;
    private Texture2D _blackTex;
    private Texture2D _screenVignetteTex;

    private void Awake()
    {
        _combat = GetComponent<PlayerCombat>();
        _controller = GetComponent<PlayerController>();
        _skinManager = GetComponent<PlayerSkinManager>();
        // Seeds the previous position with the spawn point. Without it, the first speed sample
        // would measure from the world origin and show a huge spike.
        _lastPosition = transform.position;
    }

    /// <summary>
    /// The sound manager is fetched only for the owner, so non-owner copies keep it null and
    /// DrawBtn skips its sounds. The report latch is reset for every spawn, owner or not.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (IsOwner)
        {
            _soundManager = GetComponent<PlayerSoundManager>();
        }
        _matchReportTriggered = false;
    }

    /// <summary>
    /// Wraps GUI.Button and adds hover and click sounds. Hover tracking runs only on Repaint
    /// events, because OnGUI is called several times per frame (layout, input, repaint), and
    /// checking on every pass would test the same hover state repeatedly. The button's own id ties
    /// the shared hover field to one button at a time.
    /// </summary>
    private bool DrawBtn(Rect r, string text, GUIStyle style, string id)
    {
        bool hovered = r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            // Only the transition into the rect plays the sound. While the pointer stays inside,
            // the id already matches and nothing repeats.
            if (hovered && _hoveredBtnId != id)
            {
                _hoveredBtnId = id;
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Hover);
            }
            else if (!hovered && _hoveredBtnId == id)
            {
                // Clears the field only if this button owns it, so leaving one button never wipes
                // the hover state of another button that the pointer has just entered.
                _hoveredBtnId = "";
            }
        }
        bool clicked = GUI.Button(r, text, style);
        if (clicked)
        {
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Click);
            // Marks the clicked button as hovered so the next repaint does not see a fresh entry
            // and play a hover sound right after the click.
            _hoveredBtnId = id;
        }
        return clicked;
    }

    /// <summary>
    /// Draws a filled rectangle by tinting Unity's built-in white texture through GUI.color, so any
    /// colour works without allocating a texture. The optional border is four strips of borderWidth
    /// laid inside the rect's edges.
    /// </summary>
    private void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        // GUI.color is shared by all later GUI calls, so the previous tint is saved here and
        // restored at the end.
        Color prev = GUI.color;
        GUI.color = fillCol;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        // Passing Color.clear or a zero width skips the border. The full-screen dim and the
        // quick-slot count backing use this to get a plain fill.
        if (borderCol != Color.clear && borderWidth > 0f)
        {
            GUI.color = borderCol;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderWidth, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderWidth, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
        }
        GUI.color = prev;
    }

    /// <summary>
    /// Splits the width into equal segments separated by fixed gaps. Example: width 248, 16
    /// segments, gap 2.5 gives 37.5 units of gaps and segments about 13.28 wide; a fill of 0.5
    /// lights 8 of them from the left.
    /// </summary>
    private void DrawHorizontalSegmentedBar(Rect position, float fillPercent, Color fillColor, Color emptyColor, int totalSegments = 16, float gap = 2f)
    {
        // Returns early on zero or negative counts, which would otherwise divide by zero below.
        if (totalSegments <= 0) return;
        float totalGapWidth = (totalSegments - 1) * gap;
        float segmentWidth = (position.width - totalGapWidth) / totalSegments;
        // Rounds the fill to whole segments. With 16 segments a fill of 0.03 gives 0.48, so no
        // segment is lit, while 0.04 gives 0.64, which lights one. Values outside 0–1 are clamped
        // first.
        int filledSegs = Mathf.RoundToInt(Mathf.Clamp01(fillPercent) * totalSegments);

        Color prev = GUI.color;
        for (int i = 0; i < totalSegments; i++)
        {
            Rect segRect = new Rect(position.x + i * (segmentWidth + gap), position.y, segmentWidth, position.height);
            GUI.color = (i < filledSegs) ? fillColor : emptyColor;
            GUI.DrawTexture(segRect, Texture2D.whiteTexture);
        }
        GUI.color = prev;
    }

    /// <summary>
    /// Same segment maths as the horizontal bar, but it fills upward from the bottom edge, so
    /// segment 0 is the lowest.
    /// </summary>
    private void DrawVerticalSegmentedBar(Rect position, float fillPercent, Color fillColor, Color emptyColor, int totalSegments = 16, float gap = 2.5f)
    {
        if (totalSegments <= 0) return;
        float totalGapHeight = (totalSegments - 1) * gap;
        float segmentHeight = (position.height - totalGapHeight) / totalSegments;
        int filledSegs = Mathf.RoundToInt(Mathf.Clamp01(fillPercent) * totalSegments);

        Color prev = GUI.color;
        for (int i = 0; i < totalSegments; i++)
        {
            // Counts up from the bottom edge. For a 120-tall bar with 16 segments and a 2.5 gap,
            // segments are 5.156 tall. Segment 0 sits at y + 114.84, and segment 15 gives 120 -
            // 82.5 - 37.5 = 0, exactly the top edge.
            float yPos = position.y + position.height - ((i + 1) * segmentHeight) - (i * gap);
            Rect segRect = new Rect(position.x, yPos, position.width, segmentHeight);
            GUI.color = (i < filledSegs) ? fillColor : emptyColor;
            GUI.DrawTexture(segRect, Texture2D.whiteTexture);
        }
        GUI.color = prev;
    }

    /// <summary>
    /// Snapshot of one quick-use slot, rebuilt every OnGUI pass in DrawRightWeaponDock. isActive
    /// selects the amber border instead of the green one.
    /// </summary>
    private struct QuickSlotItem
    {
        public string hotkey;
        public Texture2D icon;
        public int count;
        public bool isActive;
    }

    private void Update()
    {
        // Speed sampling and the debrief trigger run only on the spawned owner. Other players'
        // copies of this component do nothing each frame.
        if (!IsSpawned || !IsOwner) return;

        if (Input.GetKeyDown(KeyCode.F3))
        {
            showDebugSpeed = !showDebugSpeed;
        }

        Vector3 deltaPos = transform.position - _lastPosition;
        // Raw speed is displacement over frame time, so a frame that moves 0.1 units in 0.02 s
        // reads 5 units per second.
        float rawSpeed = deltaPos.magnitude / Time.deltaTime;
        // Lerp with factor deltaTime × 10 smooths out jitter. At 60 fps each frame moves about a
        // sixth of the way toward the raw value, so the display settles within a few tenths of a
        // second.
        _currentSpeed = Mathf.Lerp(_currentSpeed, rawSpeed, Time.deltaTime * 10f);
        _lastPosition = transform.position;

        // Trigger match debrief calculation and collection when entering MatchLost state
        if (PlayerCombat.IsMatchLost.Value && !_matchReportTriggered)
        {
            // The latch is set before calling out, so the manager is asked only once even though
            // the lost flag stays true on every later frame.
            _matchReportTriggered = true;
            if (MatchDebriefManager.Instance != null)
            {
                MatchDebriefManager.Instance.OnMatchEnded();
            }
        }
    }

    private void LateUpdate()
    {
        // LateUpdate runs after every Update, so while the match is lost this forces the cursor
        // free and visible again after any script that locked it earlier in the same frame.
        if (!IsSpawned || !IsOwner) return;

        // Forcibly re-assert cursor visibility after match end to defend against overrides
        if (PlayerCombat.IsMatchLost.Value)
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
    }

    /// <summary>
    /// Builds every GUIStyle and texture the HUD uses. It must be called from inside OnGUI, because
    /// GUI.skin is only available there. Styles made from other styles (center titles, hotkey and
    /// death labels) copy their base, so those bases must be created earlier in this method.
    /// </summary>
    private void InitStyles()
    {
        // Skips the rebuild only if the flag is set and the glass box still has its background. A
        // destroyed Unity texture compares equal to null, so losing it forces every style to be
        // rebuilt instead of drawing empty boxes.
        if (_stylesInitialized && _hudGlassBox != null && _hudGlassBox.normal.background != null)
            return;

        // MIL-TEC Terminal Colors
        Color gold = new Color(1.00f, 0.78f, 0.20f, 1.00f); // Golden Amber
        Color cream = new Color(0.92f, 0.82f, 0.55f, 1.00f); // Soft vintage cream for helper details
        Color hudBorderGreen = new Color(0.24f, 0.38f, 0.24f, 0.90f); // Military Olive
        Color activeBorderAmber = new Color(1.00f, 0.78f, 0.20f, 0.95f);
        Color whiteGreen = new Color(0.96f, 0.98f, 0.96f, 1.00f);
        Color dimGreenLabel = new Color(0.70f, 0.80f, 0.70f, 1.00f);
        Color alertRedHdr = new Color(0.95f, 0.25f, 0.25f, 1.00f);
        Color glassFill = new Color(0.03f, 0.05f, 0.03f, 0.65f);
        Color opaqueDebrief = new Color(0.04f, 0.06f, 0.04f, 0.96f);

        // Each of these boxes gets its own 8×8 texture with a one-pixel ring in the border colour
        // and the fill inside. MakeBorderTex does not cache, so each call allocates a new texture.
        _hudGlassBox = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(8, 8, hudBorderGreen, glassFill) } };
        _hudGlassBorder = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(8, 8, hudBorderGreen, new Color(0.02f, 0.04f, 0.02f, 0.50f)) } };
        _hudActiveBorder = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(8, 8, activeBorderAmber, new Color(0.12f, 0.18f, 0.12f, 0.85f)) } };
        _previewFrameStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(8, 8, new Color(0.20f, 0.30f, 0.20f, 0.85f), new Color(0.02f, 0.04f, 0.02f, 0.60f)) } };

        // Bar fills use 2×2 solid textures through MakeTex, so fills with the same colour share
        // one cached texture.
        _barBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.02f, 0.03f, 0.02f, 0.85f)) } };
        _hpFillHigh = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.20f, 0.88f, 0.35f, 0.98f)) } };
        _hpFillMid = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, gold) } };
        _hpFillLow = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, alertRedHdr) } };
        _stamFillStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.95f, 0.80f, 0.35f, 0.98f)) } };
        _stamExhaustedStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, alertRedHdr) } };
        _hungerFillStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.95f, 0.55f, 0.15f, 0.98f)) } };
        _waterFillStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.20f, 0.72f, 0.98f, 0.98f)) } };
        _reviveFillStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.25f, 0.90f, 0.35f, 0.98f)) } };

        _headerGoldStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            fontStyle = FontStyle.Bold,
            normal = { textColor = gold },
            clipping = TextClipping.Clip
        };

        _nameWhiteStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            normal = { textColor = whiteGreen },
            clipping = TextClipping.Clip
        };

        _dimLabelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            normal = { textColor = dimGreenLabel },
            clipping = TextClipping.Clip
        };

        _alertLabelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            normal = { textColor = alertRedHdr },
            clipping = TextClipping.Clip
        };

        _statusRightStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleRight,
            normal = { textColor = cream },
            clipping = TextClipping.Clip
        };

        // The pylon tags are stacked letters joined by newlines in a 20-unit-wide rect. Overflow
        // lets the glyphs spill past that narrow rect instead of being cut off.
        _pylonTagStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 10,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.LowerCenter,
            normal = { textColor = gold },
            clipping = TextClipping.Overflow
        };

        _hpDigitsUnderPortrait = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = cream },
            clipping = TextClipping.Overflow
        };

        _ammoBigDigits = new GUIStyle(GUI.skin.label)
        {
            fontSize = 36,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleRight,
            normal = { textColor = gold },
            clipping = TextClipping.Overflow
        };

        _ammoCapDigits = new GUIStyle(GUI.skin.label)
        {
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            normal = { textColor = cream },
            clipping = TextClipping.Overflow
        };

        _badgeCaliberStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 10,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = cream },
            clipping = TextClipping.Overflow
        };

        _badgeFireModeStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 10,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = gold },
            clipping = TextClipping.Overflow
        };

        // Rich text is enabled because the reserve-ammo and magazine rows embed color tags.
        // Without it the tags would print literally.
        _magBreakdownStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleRight,
            normal = { textColor = whiteGreen },
            richText = true,
            clipping = TextClipping.Overflow
        };

        _wpnNameStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = gold },
            clipping = TextClipping.Overflow
        };

        // Same gold as the other labels, with alpha lowered to 0.85 so the crosshair stays
        // slightly see-through.
        _crosshairStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 24,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = new Color(gold.r, gold.g, gold.b, 0.85f) }
        };

        _bottomDistanceStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = gold },
            clipping = TextClipping.Overflow
        };

        _debugStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            normal = { textColor = gold }
        };

        // A 220×50 texture whose size matches the debug box drawn in DrawCenterActionWidgets, so
        // its one-pixel gold border maps onto the box edges.
        _debugBgStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeBorderTex(220, 50, gold, new Color(0.05f, 0.07f, 0.05f, 0.90f)) }
        };

        // Used by both debrief buttons. Normal and hover backgrounds come from the MakeTex cache,
        // so the gold here is the same texture as the mid-HP fill.
        _disconnectBtnStyle = new GUIStyle(GUI.skin.button)
        {
            fontSize = 15,
            fontStyle = FontStyle.Bold,
            normal = { background = MakeTex(2, 2, gold), textColor = Color.black },
            hover = { background = MakeTex(2, 2, Color.white), textColor = Color.black }
        };

        // These three copy already-built styles and override only alignment, size and colour, so
        // they must stay below the styles they copy.
        _centerActionTitle = new GUIStyle(_nameWhiteStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 15, normal = { textColor = gold } };
        _centerActionSub = new GUIStyle(_dimLabelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 11, normal = { textColor = Color.white } };
        _fogAlertStyle = new GUIStyle(_alertLabelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 34 };

        _armorHitsLabel = new GUIStyle(GUI.skin.label)
        {
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            normal = { textColor = gold },
            alignment = TextAnchor.LowerRight,
            clipping = TextClipping.Overflow
        };

        _moduleSlotLabel = new GUIStyle(_dimLabelStyle) { fontSize = 10, alignment = TextAnchor.MiddleCenter };

        _hotkeyLabel = new GUIStyle(_nameWhiteStyle)
        {
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            normal = { textColor = cream },
            clipping = TextClipping.Overflow
        };

        _deathTitleStyle = new GUIStyle(_alertLabelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 28 };

        // Match Debrief Cards Setup
        _debriefCardStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeBorderTex(16, 16, hudBorderGreen, opaqueDebrief) },
            padding = new RectOffset(12, 12, 10, 10)
        };

        // Used as the background of a horizontal layout group. The box padding keeps the header
        // text off the edges.
        _debriefHeaderStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.16f, 0.22f, 0.16f, 0.98f)), textColor = gold },
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(8, 8, 4, 4)
        };

        _debriefRowStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.12f, 0.90f)) },
            padding = new RectOffset(8, 8, 5, 5)
        };

        _debriefStarStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            normal = { textColor = gold },
            alignment = TextAnchor.MiddleLeft
        };

        // Used with GUILayout.Box in the debrief header, with black text on a solid gold
        // background.
        _debriefMvpBadgeStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeTex(2, 2, gold), textColor = Color.black },
            fontSize = 12,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            padding = new RectOffset(8, 8, 3, 3)
        };

        _debriefStatValStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white },
            alignment = TextAnchor.MiddleRight
        };

        // Full-screen helper textures. The two 256-pixel masks are stretched to screen size when
        // drawn, and bilinear filtering keeps their gradients smooth.
        _blackTex = MakeTex(2, 2, Color.black);
        _vignetteTex = MakeCircleCutoutTex(256);
        _screenVignetteTex = MakeScreenVignette(256);
        // Set last so a failure partway through leaves the flag false and the whole build is
        // retried next frame.
        _stylesInitialized = true;
    }

    /// <summary>
    /// Builds a white square whose alpha grows with distance from the centre as (d / maxDist)^2.5.
    /// Callers tint it through GUI.color to get red fog or downed pulses, or black aim dimming. At
    /// size 256, maxDist is about 181. A pixel halfway out gets alpha 0.5^2.5 ≈ 0.18, and the
    /// corners reach 1.
    /// </summary>
    private Texture2D MakeScreenVignette(int size)
    {
        Texture2D tex = new Texture2D(size, size);
        Color[] colors = new Color[size * size];
        Vector2 center = new Vector2(size / 2f, size / 2f);
        // Half the diagonal, so only the corners reach full opacity and the edge midpoints stay at
        // about 0.18.
        float maxDist = center.magnitude;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dist = Vector2.Distance(new Vector2(x, y), center);
                float alpha = Mathf.Pow(dist / maxDist, 2.5f);
                colors[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }
        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels(colors);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Builds a black mask that is clear inside a circle of radius 0.45 × size and ramps to opaque
    /// over the next 0.05 × size. At 256 that is a 115.2 radius with a 12.8 ramp: a pixel at
    /// distance 121.6 gets alpha 0.5, and from 128 outward it is fully black.
    /// </summary>
    private Texture2D MakeCircleCutoutTex(int size)
    {
        Texture2D tex = new Texture2D(size, size);
        Color[] colors = new Color[size * size];
        float center = size / 2f;
        float radius = size * 0.45f;
        float softness = size * 0.05f;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dist = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                // Negative values inside the circle clamp to 0, so the centre stays fully
                // see-through for the scope view.
                float alpha = Mathf.Clamp01((dist - radius) / softness);
                colors[y * size + x] = new Color(0f, 0f, 0f, alpha);
            }
        }
        tex.filterMode = FilterMode.Bilinear;
        tex.SetPixels(colors);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Returns a solid-colour texture, reusing the cached one for that colour if it still exists.
    /// </summary>
    private Texture2D MakeTex(int width, int height, Color col)
    {
        // The extra null check catches cached textures that Unity has destroyed. Those are
        // recreated and replace the stale cache entry.
        if (_texCache.TryGetValue(col, out Texture2D existing) && existing != null)
            return existing;

        Color[] pix = new Color[width * height];
        for (int i = 0; i < pix.Length; i++) pix[i] = col;
        Texture2D result = new Texture2D(width, height);
        // Point filtering keeps stretched solid fills free of blurring from neighbouring pixels.
        result.filterMode = FilterMode.Point;
        result.SetPixels(pix);
        result.Apply();
        _texCache[col] = result;
        return result;
    }

    /// <summary>
    /// Builds a texture with a one-pixel ring in the border colour around the fill colour. Unlike
    /// MakeTex, it creates a new texture on every call.
    /// </summary>
    private Texture2D MakeBorderTex(int w, int h, Color border, Color fill)
    {
        // Sizes are raised to at least 4 so there is always interior fill inside the ring. A
        // request of 2×2 becomes 4×4, with a 2×2 fill in the middle.
        w = Mathf.Max(4, w); h = Mathf.Max(4, h);
        Color[] pix = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Only the outermost row and column on each side count as border, so an 8×8
                // texture has 28 border pixels and 36 fill pixels.
                bool isBorder = (x == 0 || x == w - 1 || y == 0 || y == h - 1);
                pix[y * w + x] = isBorder ? border : fill;
            }
        }
        Texture2D tex = new Texture2D(w, h);
        tex.filterMode = FilterMode.Point;
        tex.SetPixels(pix);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// Picks the sprite for the portrait box in this order: the active variant's portrait, then the
    /// variant's body sprite, then the skin's own portrait. It returns null if the skin list is
    /// empty, the networked index is out of range, or no sprite with a texture is found.
    /// </summary>
    private Texture2D GetOperatorPortrait()
    {
        if (_skinManager != null && _skinManager.availableSkins != null && _skinManager.availableSkins.Length > 0)
        {
            // The index comes from a network variable, so it is checked against the local array
            // before use. A value synced for a longer skin list would otherwise throw.
            int idx = _skinManager.currentSkinIndex.Value;
            if (idx >= 0 && idx < _skinManager.availableSkins.Length)
            {
                SkinData curr = _skinManager.availableSkins[idx];
                if (curr != null)
                {
                    SkinVariant variant = curr.GetActiveVariant();
                    Sprite spr = (variant != null && variant.portraitSprite != null) ? variant.portraitSprite :
                                 (variant != null && variant.bodySprite != null) ? variant.bodySprite :
                                 curr.portraitSprite;
                    
                    if (spr != null && spr.texture != null)
                    {
                        // Returns the sprite's whole source texture. GUI.DrawTexture then draws
                        // all of it, not just the sprite's sub-rectangle.
                        return spr.texture;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Counts backpack magazines that match the weapon's caliber and sorts them by how full they
    /// are: full at 95% or more, high at 65% or more, mid at 35% or more, low above zero, empty at
    /// zero. For a 30-round magazine, 29 rounds is full, 20 is high, 10 is low and 0 is empty.
    /// </summary>
    private void GetMagazineBreakdown(TacticalInventoryUI inv, WeaponData wd, 
        out int totalMags, out int fullCount, out int highCount, out int midCount, out int lowCount, out int emptyCount)
    {
        totalMags = 0;
        fullCount = 0;
        highCount = 0;
        midCount = 0;
        lowCount = 0;
        emptyCount = 0;

        // All six counts stay zero if the inventory, its backpack list or the weapon data is
        // missing, so the caller can always print them.
        if (inv == null || inv.backpackItems == null || wd == null) return;

        foreach (var item in inv.backpackItems)
        {
            if (item != null && item.data != null && item.data.type == ItemType.Magazine && item.data.caliber == wd.caliber)
            {
                totalMags++;
                // A capacity of zero or less is treated as 1, which avoids dividing by zero. Any
                // such magazine holding one round or more then counts as full.
                int maxCap = Mathf.Max(1, item.data.maxCapacity);
                float fillRatio = (float)item.currentAmmo / maxCap;
                
                if (fillRatio >= 0.95f) fullCount++;
                else if (fillRatio >= 0.65f) highCount++;
                else if (fillRatio >= 0.35f) midCount++;
                else if (fillRatio > 0f) lowCount++;
                else emptyCount++;
            }
        }
    }

    private void OnGUI()
    {
        // Resets the shared tint first so a colour left behind by earlier GUI code does not tint
        // this HUD.
        GUI.color = Color.white;

        if (!IsSpawned || !IsOwner || !NetworkMenu.IsGameActive) return;
        if (_combat == null || _controller == null) return;

        // Styles are built only after the guards, so non-owners and inactive games never allocate
        // any textures.
        InitStyles();

        // Example: a 1920×1080 window gives a scale of 1080 / 850 ≈ 1.27 and a virtual width of
        // about 1511. Wider windows only add horizontal space; the height is always 850 units.
        float uiScale = Screen.height / REFERENCE_HEIGHT;
        // The scaling matrix stays in force for the rest of this OnGUI call, so every helper
        // below, the debrief included, works in virtual units.
        GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));
        float vW = Screen.width / uiScale;
        float vH = REFERENCE_HEIGHT;

        // If the match is lost, render the After-Action Debrief Modal
        if (PlayerCombat.IsMatchLost.Value)
        {
            // The debrief is drawn before the menu checks and then returns, so it stays visible
            // even if the inventory, shop, mod or Esc menu flags are still set.
            DrawMatchDebriefModal(vW, vH);
            return;
        }

        // Any open local menu hides the whole HUD, including the vignettes and the scope mask.
        if (TacticalInventoryUI.IsLocalOpen || TacticalShopUI.IsLocalOpen || TacticalModUI.IsLocalOpen || NetworkMenu.IsEscMenuOpen)
            return;

        bool survivalActive = !NetworkMenu.MutatorDisableSurvival;

        // --- 1. FULLSCREEN OVERLAYS ---
        DrawVignetteAndStatusOverlays(vW, vH);

        // --- 2. TELEMETRY & DISTANCE PATH ---
        if (HighwayManager.Instance != null && !NetworkMenu.IsGateKeeperMode)
        {
            // Centres a 200-wide label 32 units above the bottom edge. With a virtual width of
            // 1511 it starts at x = 655.5.
            float dist = HighwayManager.Instance.localDistance;
            float labelW = 200f;
            GUI.Label(new Rect((vW - labelW) * 0.5f, vH - 32f, labelW, 24f), $"{dist:F0} M", _bottomDistanceStyle);
        }

        // --- 3. LEFT TELEMETRY DOCK (PORTRAIT & VERTICAL PYLONS) ---
        DrawLeftTelemetryDock(vW, vH, survivalActive);

        // --- 4. RIGHT WEAPON & QUICK CONSUMABLES DOCK ---
        DrawRightWeaponDock(vW, vH);

        // --- 5. CENTER WIDGETS & STATES ---
        DrawCenterActionWidgets(vW, vH);
    }

    /// <summary>
    /// Lays out, left to right from x = 25: the HP pylon at 25, stamina at 42, the 120-unit
    /// portrait at 60, and, when survival is on, hunger at 188 and water at 203. Equipped armor
    /// sits in a row above the portrait. Everything is anchored to dockBaseY = vH - 145, so the
    /// pylons span y 705 to 825.
    /// </summary>
    private void DrawLeftTelemetryDock(float vW, float vH, bool survivalActive)
    {
        TacticalInventoryUI inv = GetComponent<TacticalInventoryUI>();

        float pad = 25f;
        float dockBaseY = vH - 145f;
        float pylonH = 120f;
        float pylonW = 12f;

        // HP VERTICAL PYLON
        float hpX = pad;
        Rect hpRect = new Rect(hpX, dockBaseY, pylonW, pylonH);

        float hp = _combat.currentHP.Value;
        float maxHp = _combat.GetMaxHP();
        // Current HP over the combat component's maximum, clamped to 0–1 for the bar.
        float hpPct = Mathf.Clamp01(hp / maxHp);

        GUI.Label(new Rect(hpX - 4f, dockBaseY - 32f, pylonW + 8f, 30f), "H\nP", _pylonTagStyle);

        // Above 0.5 is green, above 0.25 is amber, otherwise red. Exactly half health, such as 50
        // of 100, is therefore already amber.
        Color hpFillCol = hpPct > 0.5f ? new Color(0.20f, 0.88f, 0.35f, 0.95f) : (hpPct > 0.25f ? new Color(1f, 0.78f, 0.2f, 1f) : new Color(0.95f, 0.25f, 0.25f, 1f));
        DrawVerticalSegmentedBar(hpRect, hpPct, hpFillCol, new Color(0.12f, 0.18f, 0.12f, 0.45f), 16, 2.5f);

        // STAMINA VERTICAL PYLON
        float stamW = 10f;
        float stamX = hpX + pylonW + 5f;
        Rect stamRect = new Rect(stamX, dockBaseY, stamW, pylonH);

        // Stamina is read directly from the controller fields and clamped to 0–1.
        float stamPct = Mathf.Clamp01(_controller.currentStamina / _controller.maxStamina);

        GUI.Label(new Rect(stamX - 4f, dockBaseY - 44f, stamW + 8f, 42f), "S\nT\nM", _pylonTagStyle);

        // While exhausted, the bar turns red whatever its fill, so an empty bar and a recovering
        // bar both read as exhausted.
        Color stamCol = _controller.isStaminaExhausted ? new Color(0.95f, 0.25f, 0.25f, 1f) : new Color(0.95f, 0.80f, 0.35f, 0.95f);
        DrawVerticalSegmentedBar(stamRect, stamPct, stamCol, new Color(0.12f, 0.18f, 0.12f, 0.45f), 16, 2.5f);

        float postStamX = stamX + stamW + 8f;

        // OPERATOR PORTRAIT BOX
        float portraitSize = 120f;
        Rect portraitRect = new Rect(postStamX, dockBaseY, portraitSize, portraitSize);

        DrawBorderedBox(portraitRect, new Color(0.24f, 0.38f, 0.24f, 0.90f), new Color(0.02f, 0.04f, 0.02f, 0.65f), 1.5f);

        Texture2D opPortrait = GetOperatorPortrait();
        if (opPortrait != null)
        {
            GUI.DrawTexture(new Rect(portraitRect.x + 3f, portraitRect.y + 3f, portraitRect.width - 6f, portraitRect.height - 6f), opPortrait, ScaleMode.ScaleToFit);
        }

        // HP is printed with no decimals under the portrait, so 47.6 shows as 48.
        GUI.Label(new Rect(postStamX, dockBaseY + portraitSize + 3f, portraitSize, 18f), $"{hp:F0}", _hpDigitsUnderPortrait);

        // HUNGER & WATER PYLONS
        if (survivalActive)
        {
            float hungerW = 10f;
            float hungerX = postStamX + portraitSize + 8f;
            Rect hungerRect = new Rect(hungerX, dockBaseY, hungerW, pylonH);

            // Hunger and water are divided by 100, so the bars assume a 0–100 scale. Larger values
            // simply show a full bar.
            float hungerPct = Mathf.Clamp01(_combat.currentHunger.Value / 100f);

            GUI.Label(new Rect(hungerX - 4f, dockBaseY - 44f, hungerW + 8f, 42f), "H\nU\nN", _pylonTagStyle);
            DrawVerticalSegmentedBar(hungerRect, hungerPct, new Color(0.95f, 0.55f, 0.15f, 0.95f), new Color(0.12f, 0.18f, 0.12f, 0.45f), 16, 2.5f);

            float waterW = 10f;
            float waterX = hungerX + hungerW + 5f;
            Rect waterRect = new Rect(waterX, dockBaseY, waterW, pylonH);

            float waterPct = Mathf.Clamp01(_combat.currentWater.Value / 100f);

            GUI.Label(new Rect(waterX - 4f, dockBaseY - 44f, waterW + 8f, 42f), "H\n2\nO", _pylonTagStyle);
            DrawVerticalSegmentedBar(waterRect, waterPct, new Color(0.20f, 0.72f, 0.98f, 0.95f), new Color(0.12f, 0.18f, 0.12f, 0.45f), 16, 2.5f);
        }

        // ARMOR SLOTS (Above Portrait, 2 Slots)
        if (inv != null)
        {
            float armorBoxSize = 44f;
            // Armor boxes are 44 units square and sit 6 units above the pylons, so their top is at
            // y = 655 on the 850 canvas.
            float armorBoxY = dockBaseY - armorBoxSize - 6f;
            
            // 2-Slot row starting at the portrait's left edge
            float armorStartX = postStamX;

            // Slot 0: Helmet
            if (inv.equippedHelmet != null && inv.equippedHelmet.data != null)
            {
                Rect binRect = new Rect(armorStartX, armorBoxY, armorBoxSize, armorBoxSize);
                DrawBorderedBox(binRect, new Color(0.24f, 0.38f, 0.24f, 0.90f), new Color(0.04f, 0.06f, 0.04f, 0.60f), 1.2f);
                
                if (inv.equippedHelmet.data.icon != null)
                {
                    GUI.DrawTexture(new Rect(binRect.x + 3f, binRect.y + 3f, binRect.width - 6f, binRect.height - 6f), inv.equippedHelmet.data.icon, ScaleMode.ScaleToFit);
                }

                Rect countRect = new Rect(binRect.x, binRect.y + 24f, binRect.width - 3f, 16f);
                // The count printed over the armor icon is the item's currentAmmo field,
                // right-aligned near the box's lower edge.
                GUI.Label(countRect, $"x{inv.equippedHelmet.currentAmmo}", _armorHitsLabel);

                // The x position moves on only when a helmet is drawn, so a vest with no helmet
                // takes the first slot at the portrait's left edge.
                armorStartX += armorBoxSize + 6f;
            }

            // Slot 1: Vest
            if (inv.equippedVest != null && inv.equippedVest.data != null)
            {
                Rect binRect = new Rect(armorStartX, armorBoxY, armorBoxSize, armorBoxSize);
                DrawBorderedBox(binRect, new Color(0.24f, 0.38f, 0.24f, 0.90f), new Color(0.04f, 0.06f, 0.04f, 0.60f), 1.2f);
                
                if (inv.equippedVest.data.icon != null)
                {
                    GUI.DrawTexture(new Rect(binRect.x + 3f, binRect.y + 3f, binRect.width - 6f, binRect.height - 6f), inv.equippedVest.data.icon, ScaleMode.ScaleToFit);
                }

                Rect countRect = new Rect(binRect.x, binRect.y + 24f, binRect.width - 3f, 16f);
                GUI.Label(countRect, $"x{inv.equippedVest.currentAmmo}", _armorHitsLabel);
            }
        }
    }

    /// <summary>
    /// Anchors a 430×150 dock 25 units from the bottom-right corner. The weapon column fills its
    /// right 210 units, and the ammo counters, magazine breakdown and quick slots stack to the left
    /// of that column. The attachment row floats above the dock. With a virtual width of 1511, the
    /// dock starts at x = 1056 and the weapon column at 1276.
    /// </summary>
    private void DrawRightWeaponDock(float vW, float vH)
    {
        TacticalInventoryUI inv = GetComponent<TacticalInventoryUI>();
        InventoryItem equippedWeapon = _combat.GetActiveWeapon();

        float dockW = 430f;
        float dockH = 150f;
        float dockX = vW - dockW - 25f;
        float dockY = vH - dockH - 25f;

        if (equippedWeapon != null && equippedWeapon.data != null)
        {
            string wpnName = equippedWeapon.data.itemName.ToUpper();
            // Strips the caliber enum name down to a short label: a name such as Caliber_A_B
            // becomes A.B.
            string caliberLabel = equippedWeapon.data.caliber.ToString().Replace("Caliber_", "").Replace("Shell_", "").Replace("_", ".");
            if (caliberLabel == "None") caliberLabel = "TACTICAL";

            float weaponColW = 210f;
            float leftColX = dockX + dockW - weaponColW;
            float frameY = dockY + 36f;

            // ATTACHMENTS PORT (5-SLOT GRID RENDER)
            WeaponData wd = equippedWeapon.data as WeaponData;
            if (wd != null)
            {
                // A fixed display order for the five slot types. Positions are reserved for all
                // five, so slot types the weapon lacks leave a blank gap instead of shifting the
                // rest.
                AttachmentArchetype[] slots = new AttachmentArchetype[] {
                    AttachmentArchetype.Stock,
                    AttachmentArchetype.Sight,
                    AttachmentArchetype.Laser,
                    AttachmentArchetype.Grip,
                    AttachmentArchetype.Muzzle
                };

                float slotSize = 34f;
                float engravingY = dockY - slotSize - 8f;
                // Each slot is 34 units plus a 4-unit gap, giving a 190-unit row right-aligned
                // with the dock edge, 42 units above the dock top.
                float rowW = slots.Length * (slotSize + 4f);
                float slotsX = dockX + dockW - rowW;

                for (int i = 0; i < slots.Length; i++)
                {
                    var slot = slots[i];
                    Rect slotRect = new Rect(slotsX + i * (slotSize + 4f), engravingY, slotSize, slotSize);

                    if (wd.availableSlots != null && wd.availableSlots.Contains(slot))
                    {
                        InventoryItem installed = null;
                        if (equippedWeapon.attachments != null)
                        {
                            // Installed attachments are keyed by their index in availableSlots, so
                            // this scans for an index whose slot type matches. The first one
                            // holding an item with data wins.
                            for (int sIdx = 0; sIdx < wd.availableSlots.Count; sIdx++)
                            {
                                if (wd.availableSlots[sIdx] == slot && equippedWeapon.attachments.TryGetValue(sIdx, out InventoryItem att) && att != null && att.data != null)
                                {
                                    installed = att;
                                    break;
                                }
                            }
                        }

                        bool occupied = installed != null;
                        Color borderCol = occupied ? new Color(1f, 0.78f, 0.20f, 0.95f) : new Color(0.24f, 0.38f, 0.24f, 0.70f);
                        DrawBorderedBox(slotRect, borderCol, new Color(0.04f, 0.06f, 0.04f, 0.60f), 1.2f);

                        if (occupied && installed.data.icon != null)
                        {
                            GUI.DrawTexture(new Rect(slotRect.x + 2f, slotRect.y + 2f, slotRect.width - 4f, slotRect.height - 4f), installed.data.icon, ScaleMode.ScaleToFit);
                        }
                        else
                        {
                            // An empty slot shows the first three letters of its type in upper
                            // case, so Stock shows STO and Grip shows GRI.
                            string slotText = slot.ToString().Substring(0, Mathf.Min(3, slot.ToString().Length)).ToUpper();
                            GUI.Label(slotRect, slotText, _moduleSlotLabel);
                        }
                    }
                }
            }

            float topMetaRowY = dockY + 8f;
            Rect caliberBadgeRect = new Rect(leftColX, topMetaRowY, 95f, 22f);
            DrawBorderedBox(caliberBadgeRect, new Color(0.24f, 0.38f, 0.24f, 0.90f), new Color(0.08f, 0.12f, 0.08f, 0.85f), 1f);
            GUI.Label(caliberBadgeRect, caliberLabel, _badgeCaliberStyle);

            if (wd != null && wd.allowedFireModes != null && wd.allowedFireModes.Count > 0)
            {
                int fmIdx = equippedWeapon.currentFireModeIndex;
                // A stored index past the end of the weapon's mode list falls back to the first
                // mode instead of throwing.
                if (fmIdx >= wd.allowedFireModes.Count) fmIdx = 0;
                FireMode fmEnum = wd.allowedFireModes[fmIdx];
                // Only Auto and Burst get their own labels. Any other mode is shown as
                // semi-automatic.
                string modeString = fmEnum == FireMode.Auto ? "AUTO [>>>]" : (fmEnum == FireMode.Burst ? "BURST [3]" : "SEMI [1]");

                Rect fireModeBadgeRect = new Rect(leftColX + 102f, topMetaRowY, 108f, 22f);
                DrawBorderedBox(fireModeBadgeRect, new Color(1f, 0.78f, 0.20f, 0.95f), new Color(0.14f, 0.20f, 0.14f, 0.90f), 1f);
                GUI.Label(fireModeBadgeRect, modeString, _badgeFireModeStyle);
            }

            // QUICK SLOT MARKS
            if (inv != null)
            {
                // The tactical item comes first, followed by each filled hotbar slot in array
                // order. Empty hotbar entries are skipped without leaving a gap.
                List<QuickSlotItem> quickSlots = new List<QuickSlotItem>();

                if (inv.equippedTactical != null && inv.equippedTactical.data != null)
                {
                    // The count is the total currentAmmo of every backpack item with the same
                    // itemName, plus the equipped item itself when it is not in the backpack, so
                    // it is not counted twice. Example: backpack stacks of 2 and 3 and an equipped
                    // item of 1 held outside the backpack show x6.
                    int tacticalTotalAmmo = 0;
                    if (inv.backpackItems != null)
                    {
                        foreach (var bItem in inv.backpackItems)
                        {
                            if (bItem != null && bItem.data != null && bItem.data.itemName == inv.equippedTactical.data.itemName)
                            {
                                tacticalTotalAmmo += bItem.currentAmmo;
                            }
                        }
                    }
                    if (inv.backpackItems != null && !inv.backpackItems.Contains(inv.equippedTactical))
                        tacticalTotalAmmo += inv.equippedTactical.currentAmmo;

                    // The tactical slot is the only entry marked active, so it alone gets the
                    // amber border.
                    quickSlots.Add(new QuickSlotItem
                    {
                        hotkey = "[ G ]",
                        icon = inv.equippedTactical.data.icon,
                        count = tacticalTotalAmmo,
                        isActive = true
                    });
                }

                if (inv.quickHotbars != null)
                {
                    for (int i = 0; i < inv.quickHotbars.Length; i++)
                    {
                        InventoryItem slotItem = inv.quickHotbars[i];
                        if (slotItem != null && slotItem.data != null)
                        {
                            // Same totalling rule as the tactical slot: same-name backpack stacks
                            // plus the hotbar item itself if it is outside the backpack.
                            int hotbarTotalAmmo = 0;
                            if (inv.backpackItems != null)
                            {
                                foreach (var bItem in inv.backpackItems)
                                {
                                    if (bItem != null && bItem.data != null && bItem.data.itemName == slotItem.data.itemName)
                                    {
                                        hotbarTotalAmmo += bItem.currentAmmo;
                                    }
                                }
                            }
                            if (inv.backpackItems != null && !inv.backpackItems.Contains(slotItem))
                                hotbarTotalAmmo += slotItem.currentAmmo;

                            quickSlots.Add(new QuickSlotItem
                            {
                                hotkey = $"[ {i + 4} ]",
                                icon = slotItem.data.icon,
                                count = hotbarTotalAmmo,
                                isActive = false
                            });
                        }
                    }
                }

                if (quickSlots.Count > 0)
                {
                    float qSlotSize = 42f;
                    float qSlotGap = 8f;
                    // Three slots take 3 × 42 + 2 × 8 = 142 units. The row ends 8 units left of
                    // the weapon column and sits 14 units below the dock top.
                    float totalQW = quickSlots.Count * (qSlotSize) + (quickSlots.Count - 1) * qSlotGap;
                    float qX = leftColX - 8f - totalQW;
                    float qY = frameY - 22f;

                    for (int qIdx = 0; qIdx < quickSlots.Count; qIdx++)
                    {
                        QuickSlotItem qItem = quickSlots[qIdx];
                        Rect qRect = new Rect(qX + qIdx * (qSlotSize + qSlotGap), qY, qSlotSize, qSlotSize);

                        Color qBorderCol = qItem.isActive ? new Color(1f, 0.78f, 0.20f, 0.95f) : new Color(0.24f, 0.38f, 0.24f, 0.85f);
                        DrawBorderedBox(qRect, qBorderCol, new Color(0.04f, 0.06f, 0.04f, 0.85f), 1.2f);

                        if (qItem.icon != null)
                        {
                            GUI.DrawTexture(new Rect(qRect.x + 3f, qRect.y + 3f, qRect.width - 6f, qRect.height - 6f), qItem.icon, ScaleMode.ScaleToFit);
                        }

                        GUI.Label(new Rect(qRect.x - 6f, qRect.y - 17f, qRect.width + 12f, 16f), qItem.hotkey, _hotkeyLabel);
                        
                        // A small dark patch in the box's lower-right corner. The count label is
                        // then drawn right-aligned across the box's width, so the digits land on
                        // that patch.
                        Rect qCnt = new Rect(qRect.x + qRect.width - 24f, qRect.y + qRect.height - 15f, 24f, 15f);
                        DrawBorderedBox(qCnt, Color.clear, new Color(0.02f, 0.03f, 0.02f, 0.75f), 0f);
                        GUI.Label(new Rect(qRect.x + 2f, qRect.y + qRect.height - 16f, qRect.width - 4f, 15f), $"x{qItem.count}", _armorHitsLabel);
                    }
                }
            }

            // MAIN WEAPON PREVIEW FRAME
            Rect weaponFrameRect = new Rect(leftColX, frameY, weaponColW, 105f);
            DrawBorderedBox(weaponFrameRect, new Color(0.24f, 0.38f, 0.24f, 0.85f), new Color(0.02f, 0.04f, 0.02f, 0.50f), 1.2f);

            Texture2D wpnIcon = equippedWeapon.data.icon;
            if (wd != null)
            {
                // The icon for the weapon's skinId replaces the base icon when that variant has
                // one; otherwise the base data icon is kept.
                WeaponSkinVariant matchedVar = wd.GetVariantById(equippedWeapon.skinId);
                if (matchedVar != null && matchedVar.icon != null)
                {
                    wpnIcon = matchedVar.icon;
                }
            }
            if (wpnIcon != null)
            {
                GUI.DrawTexture(new Rect(weaponFrameRect.x + 6f, weaponFrameRect.y + 6f, weaponFrameRect.width - 12f, weaponFrameRect.height - 12f), wpnIcon, ScaleMode.ScaleToFit);
            }

            GUI.Label(new Rect(leftColX, frameY + 105f + 8f, weaponColW, 20f), wpnName, _wpnNameStyle);

            // AMMO COUNTERS ROW
            float ammoRowY = frameY + 34f;
            float numCounterW = 125f;
            float ammoNumX = leftColX - numCounterW - 4f;

            string countStr = "--";
            string maxStr = "";

            // Weapons that need no magazine show their own round count and capacity. Other weapons
            // show the attached magazine. With neither, the counter reads -- and the capacity
            // label is empty.
            if (wd != null && wd.noMagazineRequired)
            {
                // Until the weapon or magazine is marked inspected, the count is replaced by ?,
                // while the capacity is still shown.
                countStr = equippedWeapon.isInspected ? $"{equippedWeapon.currentAmmo}" : "?";
                maxStr = $" / {wd.maxCapacity}";
            }
            else if (equippedWeapon.attachedMagazine != null)
            {
                countStr = equippedWeapon.attachedMagazine.isInspected ? $"{equippedWeapon.attachedMagazine.currentAmmo}" : "?";
                maxStr = $" / {equippedWeapon.attachedMagazine.data.maxCapacity}";
            }

            // The big digits are right-aligned in an 80-wide rect that ends just before the
            // capacity label at leftColX - 44, so the two read as one value such as 27 / 30.
            GUI.Label(new Rect(ammoNumX, ammoRowY, numCounterW - 45f, 38f), countStr, _ammoBigDigits);
            GUI.Label(new Rect(leftColX - 44f, ammoRowY + 12f, 44f, 22f), maxStr, _ammoCapDigits);

            float spareRowY = ammoRowY + 44f;
            float breakdownW = 210f;
            float breakdownX = leftColX - breakdownW - 4f;
            
            if (wd != null)
            {
                if (wd.noMagazineRequired)
                {
                    // For weapons without magazines, the reserve is the sum of same-caliber ammo
                    // boxes in the backpack. Three boxes holding 90 rounds in total read RES: 90
                    // RND (3B).
                    int looseTotal = 0;
                    int looseBoxCount = 0;
                    if (inv != null && inv.backpackItems != null)
                    {
                        foreach (var item in inv.backpackItems)
                        {
                            if (item != null && item.data != null && item.data.type == ItemType.AmmoBox && item.data.caliber == wd.caliber)
                            {
                                looseTotal += item.currentAmmo;
                                looseBoxCount++;
                            }
                        }
                    }
                    GUI.Label(new Rect(breakdownX, spareRowY, breakdownW, 16f), $"RES: <color=#FFD700>{looseTotal} RND</color> ({looseBoxCount}B)", _magBreakdownStyle);
                }
                else
                {
                    int mTotal, mFull, mHigh, mMid, mLow, mEmpty;
                    GetMagazineBreakdown(inv, wd, out mTotal, out mFull, out mHigh, out mMid, out mLow, out mEmpty);

                    // Prints the total, then one coloured glyph and count per fill bucket in the
                    // same order GetMagazineBreakdown sorts them: full, high, mid, low, empty.
                    string bulletRow = $"MAGS: <color=#FFD700>{mTotal}</color> [ " +
                                       $"<color=#5CD65C>■{mFull}</color> " +
                                       $"<color=#A6E22E>▰{mHigh}</color> " +
                                       $"<color=#FFD700>▱{mMid}</color> " +
                                       $"<color=#FF8800>▭{mLow}</color> " +
                                       $"<color=#FF4444>▢{mEmpty}</color> ]";
                    
                    GUI.Label(new Rect(breakdownX, spareRowY, breakdownW, 18f), bulletRow, _magBreakdownStyle);
                }
            }
        }
        else
        {
            // Shown when there is no active weapon or it has no data. No badges or counters are
            // drawn in that case.
            GUI.Label(new Rect(dockX + 20f, dockY + 50f, 300f, 26f), "UNARMED // NO WEAPON", _dimLabelStyle);
        }
    }

    /// <summary>
    /// Draws up to three progress panels, each centred horizontally at its own height: healing at
    /// 38% of the height, reload or gear switch at 58%, and revive 60 units below the centre.
    /// Several can show at once. The crosshair and the debug speed box follow.
    /// </summary>
    private void DrawCenterActionWidgets(float vW, float vH)
    {
        TacticalInventoryUI inv = GetComponent<TacticalInventoryUI>();

        // Healing Progress
        if (_combat.isHealing)
        {
            float w = 280f, bH = 58f;
            float x = (vW - w) * 0.5f;
            float y = vH * 0.38f;
            Rect m = new Rect(x, y, w, bH);
            DrawBorderedBox(m, new Color(0.25f, 0.85f, 0.35f, 0.95f), new Color(0.04f, 0.06f, 0.04f, 0.70f), 1.5f);

            // Medical progress comes from the inventory UI. If that component is missing, the bar
            // stays empty but the panel still shows.
            float prog = (inv != null) ? inv.GetMedicalProgress() : 0f;
            GUI.Label(new Rect(x, y + 6f, w, 20f), "APPLYING MEDICAL CARE", _centerActionTitle);
            
            Rect barRect = new Rect(x + 16f, y + 28f, w - 32f, 9f);
            DrawHorizontalSegmentedBar(barRect, prog, new Color(0.25f, 0.85f, 0.35f, 0.95f), new Color(0.10f, 0.16f, 0.10f, 0.60f), 16, 2.5f);
            GUI.Label(new Rect(x, y + 40f, w, 16f), "[ RMB ] CANCEL", _centerActionSub);
        }

        // Reload/Switch Progress
        if (_combat.isReloading || _combat.isSwitching)
        {
            // When both reload and switch flags are set, the reload title wins. The progress value
            // is the same either way.
            string phaseTitle = _combat.isReloading ? "RELOADING SERVICE WEAPON" : "SWITCHING GEAR";
            float prog = _combat.GetActionProgress();
            float w = 260f, bH = 38f;
            float x = (vW - w) * 0.5f;
            float y = vH * 0.58f;
            Rect m = new Rect(x, y, w, bH);
            DrawBorderedBox(m, new Color(0.24f, 0.38f, 0.24f, 0.85f), new Color(0.04f, 0.06f, 0.04f, 0.70f), 1.2f);

            GUI.Label(new Rect(x, y + 4f, w, 16f), phaseTitle, _centerActionSub);
            Rect barRect = new Rect(x + 12f, y + 22f, w - 24f, 7f);
            DrawHorizontalSegmentedBar(barRect, prog, new Color(1f, 0.78f, 0.20f, 1f), new Color(0.10f, 0.16f, 0.10f, 0.60f), 14, 2.5f);
        }

        // Revive Hold [F]
        if (_combat.targetToRevive != null && !_combat.isDowned.Value)
        {
            // The revive timer is divided by the fixed required time and clamped, so halfway
            // through lights 8 of the 16 segments. The panel is hidden while this player is
            // downed.
            float rProg = Mathf.Clamp01(_combat.reviveTimer / PlayerCombat.REVIVE_TIME_REQUIRED);
            float w = 280f, bH = 48f;
            float x = (vW - w) * 0.5f;
            float y = vH * 0.5f + 60f;
            Rect m = new Rect(x, y, w, bH);
            DrawBorderedBox(m, new Color(0.25f, 0.90f, 0.35f, 0.95f), new Color(0.04f, 0.06f, 0.04f, 0.70f), 1.5f);

            GUI.Label(new Rect(x, y + 4f, w, 20f), "HOLD [ F ] TO REVIVE OPERATIVE", _centerActionTitle);
            Rect barRect = new Rect(x + 14f, y + 26f, w - 28f, 8f);
            DrawHorizontalSegmentedBar(barRect, rProg, new Color(0.25f, 0.90f, 0.35f, 0.95f), new Color(0.10f, 0.16f, 0.10f, 0.60f), 16, 2.5f);
        }

        // CROSSHAIRS & LASERS
        bool showCrosshair = false;
        // A crosshair shows when hip-firing with a laser that is not a flashlight, or when aiming
        // down sights with a sight flagged to show one. A weapon with no attachment dictionary
        // never shows one.
        InventoryItem equippedWpn = _combat.GetActiveWeapon();
        if (equippedWpn != null && equippedWpn.attachments != null)
        {
            bool hasLaser = false;
            bool hasCrosshair = false;
            foreach (var att in equippedWpn.attachments.Values)
            {
                if (att.data.attachmentArchetype == AttachmentArchetype.Laser && !att.data.isFlashlight) hasLaser = true;
                if (att.data.attachmentArchetype == AttachmentArchetype.Sight && att.data.showCrosshairInADS) hasCrosshair = true;
            }
            if (!_combat.isADS && hasLaser) showCrosshair = true;
            if (_combat.isADS && hasCrosshair) showCrosshair = true;
        }
        if (showCrosshair)
        {
            // A 50×50 text crosshair centred on the virtual screen, so it scales with the HUD and
            // stays centred at any resolution.
            GUI.Label(new Rect((vW - 50f) / 2f, (vH - 50f) / 2f, 50f, 50f), "[ + ]", _crosshairStyle);
        }

        // SPEED DEBUG DISPLAY
        if (showDebugSpeed)
        {
            // The debug box uses fixed virtual coordinates, so it scales with the HUD like
            // everything else.
            float mod = _combat.GetSpeedMultiplier();
            GUI.Box(new Rect(20, 20, 220, 50), "", _debugBgStyle);
            GUI.Label(new Rect(28, 24, 200, 16), $"VELOCITY: {_currentSpeed:F1} M/S", _debugStyle);
            GUI.Label(new Rect(28, 42, 200, 16), $"MODIFIER: {mod:F2}X", _debugStyle);
        }
    }

    /// <summary>
    /// Layers full-screen effects in draw order, so later layers cover earlier ones: fog warning,
    /// downed pulse, aim dimming, then the scope mask. Each layer sets GUI.color for its texture
    /// and resets it to white afterwards.
    /// </summary>
    private void DrawVignetteAndStatusOverlays(float vW, float vH)
    {
        // Fog Alert
        if (_combat.fogTimer > 0f && !_combat.isDowned.Value && !PlayerCombat.IsMatchLost.Value)
        {
            // The countdown shows the time left before the fog limit. With a fog timer of 3.5 and
            // a limit of 10, it reads 6.5s.
            float fRemaining = PlayerCombat.MAX_FOG_TIME - _combat.fogTimer;
            // PingPong over time × 4 within 0.5 makes the red alpha swing between 0.35 and 0.85
            // and back every quarter second.
            float pulse = Mathf.PingPong(Time.time * 4f, 0.5f);
            
            GUI.color = new Color(0.85f, 0f, 0f, 0.35f + pulse);
            GUI.DrawTexture(new Rect(0, 0, vW, vH), _screenVignetteTex, ScaleMode.StretchToFill);
            GUI.color = Color.white;

            GUI.Label(new Rect(0, vH * 0.15f, vW, 40f), "WARNING: SIGNAL LOST IN FOG", _fogAlertStyle);
            GUI.Label(new Rect(0, vH * 0.15f + 40f, vW, 26f), $"RETURN TO SQUAD OR FACE TERMINATION: {fRemaining:F1}s", _alertLabelStyle);
        }

        // Downed Vignette
        if (_combat.isDowned.Value)
        {
            // Slower and stronger than the fog pulse: the alpha runs from 0.65 up to 1.1 and back
            // about every 0.36 seconds.
            float pulse = Mathf.PingPong(Time.time * 2.5f, 0.45f);
            GUI.color = new Color(0.7f, 0f, 0f, 0.65f + pulse);
            GUI.DrawTexture(new Rect(0, 0, vW, vH), _screenVignetteTex, ScaleMode.StretchToFill);
            GUI.color = Color.white;

            GUI.Label(new Rect(0, vH * 0.74f, vW, 30f), "CRITICAL CONDITION - AWAITING REVIVE", _alertLabelStyle);
        }

        // ADS Dark Vignette / Circle Scope
        float dimAlpha = Mathf.Clamp01(_combat.aimSettleTimer / _combat.aimSettleDuration);
        if (dimAlpha > 0f && !_combat.isDowned.Value)
        {
            GUI.color = new Color(0f, 0f, 0f, dimAlpha * 0.45f);
            GUI.DrawTexture(new Rect(0, 0, vW, vH), _screenVignetteTex);
            GUI.color = Color.white;
        }

        if (_combat.isADS)
        {
            // The scope is a square 75% of the virtual height, centred on screen. At 850 high that
            // is 637.5 units, so its left edge is at vW / 2 - 318.75.
            float scopeSize = vH * 0.75f;
            float centerX = vW / 2f;
            float centerY = vH / 2f;
            float left = centerX - scopeSize / 2f;
            float right = centerX + scopeSize / 2f;
            float top = centerY - scopeSize / 2f;
            float bottom = centerY + scopeSize / 2f;

            // The cutout mask is alpha-blended over the square, leaving a soft clear circle in its
            // middle and black toward its corners.
            GUI.DrawTexture(new Rect(left, top, scopeSize, scopeSize), _vignetteTex, ScaleMode.StretchToFill, true);
            float expand = 5f;
            // Four black rectangles reaching 5000 units off-screen cover everything outside the
            // square at any aspect ratio. Each overlaps the square by 5 units, where the mask is
            // already nearly opaque, so no seam shows at the border.
            GUI.DrawTexture(new Rect(-5000, -5000, 5000 + left + expand, 5000 * 2f), _blackTex);
            GUI.DrawTexture(new Rect(right - expand, -5000, 5000, 5000 * 2f), _blackTex);
            GUI.DrawTexture(new Rect(left - expand, -5000, scopeSize + expand * 2f, 5000 + top + expand), _blackTex);
            GUI.DrawTexture(new Rect(left - expand, bottom - expand, scopeSize + expand * 2f, 5000 * 2f), _blackTex);
        }
    }

    /// <summary>
    /// Draws a dimmed backdrop and a 1160×730 frame centred on the virtual screen, then lays out
    /// the title, qualification line, one scrolling card per squad report, and a button row. All
    /// GUILayout Begin and End calls must stay paired, because unbalanced groups make Unity's
    /// layout pass raise errors.
    /// </summary>
    private void DrawMatchDebriefModal(float vW, float vH)
    {
        // Full screen dim overlay
        DrawBorderedBox(new Rect(0, 0, vW, vH), Color.clear, new Color(0.03f, 0.04f, 0.03f, 0.94f), 1f);

        // Modal Container
        float modalW = 1160f;
        float modalH = 730f;
        float modalX = (vW - modalW) / 2f;
        float modalY = (vH - modalH) / 2f;

        DrawBorderedBox(new Rect(modalX, modalY, modalW, modalH), new Color(0.85f, 0.25f, 0.25f, 0.90f), new Color(0.07f, 0.09f, 0.07f, 0.98f), 2f);

        GUILayout.BeginArea(new Rect(modalX + 20f, modalY + 16f, modalW - 40f, modalH - 32f));
        GUILayout.BeginVertical();

        // HEADER TITLE
        GUILayout.Label("SQUAD ELIMINATED // AFTER ACTION DEBRIEFING", _deathTitleStyle);

        // SQUAD QUALIFICATION INDICATOR
        float finalHighwayDist = (HighwayManager.Instance != null) ? HighwayManager.Instance.localDistance : 0f;
        // The squad-wide qualified flag decides both this banner and, below, whether any card
        // shows stars or rewards.
        string qualText = MatchDebriefManager.SquadQualified
            ? "<color=#5CD65C>[ MISSION QUALIFIED: HONORS ACTIVE ]</color>"
            : "<color=#FF4444>[ DISQUALIFIED: MINIMUM SECTOR DISTANCE (200M) NOT REACHED ]</color>";

        GUIStyle qualDebriefStyle = new GUIStyle(_nameWhiteStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 14 };
        // The personal best comes from the economy profile's stored record, next to this match's
        // final highway distance.
        GUILayout.Label($"SECTOR DISTANCE: {finalHighwayDist:F0} M  |  PERSONAL BEST: {EconomyManager.Profile.maxDistanceRecord:F0} M  |  {qualText}", qualDebriefStyle);
        GUILayout.Space(10f);

        // LIST USER REPORTS
        _debriefScroll = GUILayout.BeginScrollView(_debriefScroll, GUILayout.Height(modalH - 165f));

        List<MatchPlayerReport> reports = MatchDebriefManager.SquadReports;
        // With no squad reports yet, a single report is built from the local match counters. Its
        // favourite weapon is the key with the most shots; ties keep the first seen, and no shots
        // gives None.
        if (reports == null || reports.Count == 0)
        {
            // Solo local fallback snapshot
            string localFavWpn = "None";
            int maxShot = -1;
            foreach (var pair in MatchDebriefManager.MatchWeaponShots)
            {
                if (pair.Value > maxShot)
                {
                    maxShot = pair.Value;
                    localFavWpn = pair.Key;
                }
            }

            reports = new List<MatchPlayerReport>()
            {
                new MatchPlayerReport()
                {
                    clientId = NetworkManager.Singleton.LocalClientId,
                    callsign = NetworkMenu.Callsign,
                    operativeName = _skinManager != null && _skinManager.availableSkins != null && _skinManager.currentSkinIndex.Value < _skinManager.availableSkins.Length ? _skinManager.availableSkins[_skinManager.currentSkinIndex.Value].GetBaseOperatorName() : "Operative",
                    kills = MatchDebriefManager.MatchKills,
                    bulletsFired = MatchDebriefManager.MatchBulletsFired,
                    distanceWalked = MatchDebriefManager.MatchDistance,
                    downs = MatchDebriefManager.MatchDowns,
                    revivesAndMeds = MatchDebriefManager.MatchRevivesAndMeds,
                    moneySpent = MatchDebriefManager.MatchMoneySpent,
                    favoriteWeapon = localFavWpn,
                    wonKills = false,
                    wonBullets = false,
                    wonDistance = false,
                    wonDowns = false,
                    wonMeds = false,
                    wonMoney = false,
                    totalStarsWon = 0,
                    isOverallMVP = false,
                    totalBonusEarned = 0,
                    isQualified = MatchDebriefManager.SquadQualified
                }
            };
        }

        foreach (var report in reports)
        {
            bool isMe = (report.clientId == NetworkManager.Singleton.LocalClientId);
            // Stars, rewards and MVP status show only when both the player's own report and the
            // whole squad are qualified.
            bool hasStars = report.isQualified && MatchDebriefManager.SquadQualified;

            GUILayout.BeginVertical(_debriefCardStyle);

            // PLAYER HEADER ROW
            GUILayout.BeginHorizontal(_debriefHeaderStyle);
            string suffix = isMe ? " <color=#5CD65C>(YOU)</color>" : "";
            GUILayout.Label($"<b>CALLSIGN: {report.callsign.ToString().ToUpper()}</b>{suffix}  //  OP: <color=#FFD700>{report.operativeName.ToString().ToUpper()}</color>", _nameWhiteStyle);
            GUILayout.FlexibleSpace();

            // The MVP badge and the rewards label sit at the right end of the header row, pushed
            // there by the flexible space.
            if (hasStars && report.isOverallMVP)
            {
                GUILayout.Box("👑 SUPREME MATCH MVP (+ $10,000)", _debriefMvpBadgeStyle, GUILayout.Height(24f));
                GUILayout.Space(8f);
            }

            // A qualified player with a zero bonus gets no rewards label at all. Only unqualified
            // cards show the disabled notice.
            if (hasStars && report.totalBonusEarned > 0)
            {
                GUILayout.Label($"★ REWARDS EARNED: <color=#5CD65C>+${report.totalBonusEarned:N0}</color>", _debriefStarStyle);
            }
            else if (!hasStars)
            {
                GUILayout.Label("<color=#888888>[ REWARDS DISABLED: NOT QUALIFIED ]</color>", _dimLabelStyle);
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);

            // INDIVIDUAL STATS MATRIX
            GUILayout.BeginHorizontal();

            // Column A
            GUILayout.BeginVertical(GUILayout.Width((modalW - 90f) * 0.33f));
            DrawDebriefMetric("NEUTRALIZATIONS", $"{report.kills} KILLS", report.kills > 0 ? new Color(1.00f, 0.78f, 0.20f, 1f) : Color.white, hasStars && report.wonKills);
            DrawDebriefMetric("BULLETS DISCHARGED", $"{report.bulletsFired:N0} RNDS", Color.white, hasStars && report.wonBullets);
            DrawDebriefMetric("SERVICE WEAPON", report.favoriteWeapon.ToString().ToUpper(), new Color(0.92f, 0.82f, 0.55f, 1f), false);
            GUILayout.EndVertical();

            GUILayout.Space(8f);

            // Column B
            GUILayout.BeginVertical(GUILayout.Width((modalW - 90f) * 0.33f));
            DrawDebriefMetric("DISTANCE COVERED", $"{report.distanceWalked:F0} M", new Color(1.00f, 0.78f, 0.20f, 1f), hasStars && report.wonDistance);
            // Downs show red when there is at least one and green at zero, so a clean run is
            // highlighted.
            DrawDebriefMetric("DOWNED (WIA)", $"{report.downs} TIMES", report.downs > 0 ? new Color(1f, 0.5f, 0.5f, 1f) : new Color(0.35f, 0.85f, 0.35f, 1f), hasStars && report.wonDowns);
            DrawDebriefMetric("MED / STIMULANTS", $"{report.revivesAndMeds} USES", Color.white, hasStars && report.wonMeds);
            GUILayout.EndVertical();

            GUILayout.Space(8f);

            // Column C
            GUILayout.BeginVertical(GUILayout.Width((modalW - 90f) * 0.33f));
            DrawDebriefMetric("SUPPLY REQUISITION", $"${report.moneySpent:N0}", new Color(0.35f, 0.85f, 0.35f, 1f), hasStars && report.wonMoney);
            // Without qualification, the star count and bounty are replaced with fixed zero texts,
            // whatever the report fields hold.
            string starsStr = hasStars ? $"★ {report.totalStarsWon} AWARDS" : "0 AWARDS (NO QUAL)";
            DrawDebriefMetric("STARS EARNED", starsStr, (hasStars && report.totalStarsWon > 0) ? new Color(1.00f, 0.78f, 0.20f, 1f) : Color.gray, false);
            string bountyStr = hasStars ? $"+${report.totalBonusEarned:N0}" : "$0 (DISQUALIFIED)";
            DrawDebriefMetric("TOTAL BOUNTY PAYOUT", bountyStr, (hasStars && report.totalBonusEarned > 0) ? new Color(0.35f, 0.85f, 0.35f, 1f) : Color.gray, false);
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(8f);
        }

        GUILayout.EndScrollView();

        // BOTTOM MENU ROW
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();

        // GetRect reserves a slot in the layout, and DrawBtn then draws and hit-tests at that
        // rect. This lets the custom hover and click sounds work inside an automatic layout.
        Rect quitRect = GUILayoutUtility.GetRect(240f, 44f, GUILayout.Width(240f), GUILayout.Height(44f));
        if (DrawBtn(quitRect, "QUIT TO LOBBY", _disconnectBtnStyle, "btn_hud_quit"))
        {
            // Quitting sets neither rehost nor rejoin, so the restart only reloads the scene.
            ShutdownAndRestart(false, false);
        }

        GUILayout.FlexibleSpace();

        // Only the host sees the redeploy button. Clients see a waiting label instead and restart
        // when the host's RPC reaches them.
        if (IsServer)
        {
            Rect retryRect = GUILayoutUtility.GetRect(280f, 44f, GUILayout.Width(280f), GUILayout.Height(44f));
            if (DrawBtn(retryRect, "REDEPLOY NEXT SEED", _disconnectBtnStyle, "btn_hud_retry"))
            {
                TriggerRedeployRpc();
            }
        }
        else
        {
            GUILayout.Label("<color=#FFD700>WAITING FOR HOST TO REDEPLOY...</color>", _dimLabelStyle);
        }

        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Draws one label-and-value row inside a debrief card. The value is tinted through GUI.color,
    /// and a winning stat gets the gold star suffix added.
    /// </summary>
    private void DrawDebriefMetric(string label, string val, Color valCol, bool hasStar = false)
    {
        GUILayout.BeginHorizontal(_debriefRowStyle, GUILayout.Height(24f));
        GUILayout.Label(label, _dimLabelStyle);
        GUILayout.FlexibleSpace();

        // The previous tint is saved and restored so the row's colour does not carry over into
        // later labels.
        Color prevValCol = GUI.color;
        GUI.color = valCol;
        GUILayout.Label(hasStar ? val + "  <color=#FFD700>★ [+$5K]</color>" : val, _debriefStatValStyle);
        GUI.color = prevValCol;

        GUILayout.EndHorizontal();
        GUILayout.Space(2f);
    }

    /// <summary>
    /// SendTo.Everyone runs this on the host and on every client, including the one that sent it,
    /// so the whole session restarts together.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    private void TriggerRedeployRpc()
    {
        // The host passes rehost true and clients pass rejoin true, so each side comes back in its
        // own role after the reload.
        ShutdownAndRestart(IsServer, !IsServer);
    }

    /// <summary>
    /// Sets the static auto-host and auto-join flags, which survive the scene reload, and hands the
    /// teardown to a fresh GameObject so it keeps running after this player object is destroyed.
    /// </summary>
    private void ShutdownAndRestart(bool rehost, bool rejoin = false)
    {
        RestartSequenceRunner runner = new GameObject("RestartSequence").AddComponent<RestartSequenceRunner>();
        runner.isRehosting = rehost;
        runner.isRejoining = rejoin;

        NetworkMenu.AutoHostNext = rehost;
        NetworkMenu.AutoJoinNext = rejoin;

        runner.Begin();
    }

    /// <summary>
    /// Runs the teardown-and-reload sequence as a coroutine on its own GameObject. Begin must be
    /// called once after the two flags are set.
    /// </summary>
    public class RestartSequenceRunner : MonoBehaviour
    {
        public bool isRehosting;
        public bool isRejoining;

        public void Begin()
        {
            // Moving the object into the persistent scene keeps the coroutine alive through the
            // network shutdown and the scene reload it triggers.
            DontDestroyOnLoad(gameObject);
            StartCoroutine(RunSequence());
        }

        /// <summary>
        /// The order is: show the loading screen, wait a frame, clear the game and menu flags,
        /// silence audio, shut down networking and wait for it to finish, remove the network
        /// manager object, then show a role-specific message and reload the active scene.
        /// </summary>
        private System.Collections.IEnumerator RunSequence()
        {
            if (LoadingScreen.Instance != null) LoadingScreen.Instance.Show("TERMINATING SECURE CONNECTION...");
            // Yields one frame so the loading screen gets a frame to appear before the heavier
            // teardown begins.
            yield return null;

            // Clearing these static flags makes every HUD and menu's OnGUI return early during the
            // teardown.
            NetworkMenu.IsGameActive = false;
            TacticalInventoryUI.IsLocalOpen = false;
            TacticalShopUI.IsLocalOpen = false;
            TacticalModUI.IsLocalOpen = false;

            StopAllWorldAudio();
            yield return new WaitForSeconds(0.2f);

            if (NetworkManager.Singleton != null)
            {
                // Passing false keeps the pending message queue instead of discarding it. The wait
                // below ends once the shutdown finishes or the singleton disappears.
                NetworkManager.Singleton.Shutdown(false);
                yield return new WaitUntil(() => NetworkManager.Singleton == null || !NetworkManager.Singleton.ShutdownInProgress);
                if (NetworkManager.Singleton != null)
                {
                    // The manager's object is destroyed, so the reloaded scene starts without the
                    // previous session's network manager.
                    Destroy(NetworkManager.Singleton.gameObject);
                }
            }

            yield return new WaitForSeconds(0.5f);

            // The host and a plain quit wait 1 second. Clients wait 2, so they start after the
            // host before the auto-join flag is acted on.
            if (isRehosting)
            {
                if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("GENERATING NEW WORLD SEED...");
                yield return new WaitForSeconds(1f);
            }
            else if (isRejoining)
            {
                if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("AWAITING HOST UPLINK...");
                yield return new WaitForSeconds(2f);
            }
            else
            {
                if (LoadingScreen.Instance != null) LoadingScreen.Instance.UpdateText("RETURNING TO MIL-TEC OS ROOT...");
                yield return new WaitForSeconds(1f);
            }

            // Reloads whichever scene is active by its build index, then destroys the runner,
            // since it is not needed after the reload is requested.
            UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
            Destroy(gameObject);
        }

        /// <summary>
        /// Stops every loaded AudioSource found by the search, then destroys objects whose names
        /// start with any of the listed prefixes, so ambient and explosion sound objects do not
        /// play into the loading screen.
        /// </summary>
        private void StopAllWorldAudio()
        {
            AudioSource[] sources = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
            foreach (var src in sources)
            {
                if (src != null) src.Stop();
            }

            string[] prefabPrefixes = new string[] { "Ambient_Car", "Ambient_Environment", "ExplosionSound" };
            GameObject[] allObjs = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None);
            foreach (var obj in allObjs)
            {
                if (obj == null) continue;
                foreach (var prefix in prefabPrefixes)
                {
                    if (obj.name.StartsWith(prefix))
                    {
                        Destroy(obj);
                    }
                }
            }
        }
    }
}
