/*
 * Draws a weapon-attachment workbench with Unity IMGUI on the owning client, whenever the static
 * IsLocalOpen flag is set and TargetWeapon holds an item. OnGUI scales everything to a
 * 1080-unit-high canvas, draws a backdrop and header, then three columns: stat telemetry, the
 * weapon with its slot grid, and a catalog of compatible attachments taken from the
 * TacticalInventoryUI backpack on the same object. Hovering a catalog entry stores it in
 * _previewAttachment. The telemetry column draws before the catalog, so that preview shows in the
 * next OnGUI pass. Mounting, swapping and detaching move items between the backpack list and the
 * weapon's attachments dictionary, which is keyed by index into WeaponData.availableSlots. Closing
 * through Tab, Escape or the return button clears the static state and hands control back to the
 * inventory UI.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// TACTICAL ARMORY WORKBENCH [ Premium Loadout Modder ]
/// A centered dashboard UI allowing complete visual weapon attachment installation.
/// </summary>
public class TacticalModUI : NetworkBehaviour
{
    /// <summary>
    /// Static, so one flag is shared by every instance in the process; the IsOwner checks in Update
    /// and OnGUI keep only the locally owned player drawing and reacting.
    /// </summary>
    public static bool IsLocalOpen;
    /// <summary>
    /// The weapon being modded; OnGUI draws nothing while this is null, and it is cleared on close.
    /// </summary>
    public static InventoryItem TargetWeapon;

    /// <summary>
    /// Sibling component fetched in Start; it supplies backpackItems and receives items that are
    /// swapped out or detached.
    /// </summary>
    private TacticalInventoryUI _inv;
    /// <summary>
    /// May be absent; every sound call checks it for null first.
    /// </summary>
    private PlayerSoundManager _soundManager;
    /// <summary>
    /// Set at the end of InitStyles so that the styles and their textures are built only once per
    /// component.
    /// </summary>
    private bool _stylesInit;
    
    // Premium GUI Styles
    private GUIStyle _darkenStyle;
    private GUIStyle _panelBgStyle;
    private GUIStyle _statCardStyle;
    private GUIStyle _titleGoldStyle;
    private GUIStyle _headerKhakiStyle;
    private GUIStyle _slotHeaderStyle;
    private GUIStyle _textLightStyle;
    private GUIStyle _textDimStyle;
    private GUIStyle _btnStyle;
    private GUIStyle _btnInstallStyle;
    private GUIStyle _btnSwapStyle;
    private GUIStyle _slotListStyle;
    private GUIStyle _slotListHoverStyle;
    private GUIStyle _gridSlotStyle;
    private GUIStyle _gridSlotEmptyStyle;
    private GUIStyle _statLabelStyle;
    private GUIStyle _statValueStyle;
    private GUIStyle _detachOverlayStyle;
    private GUIStyle _hbTagStyle;

    /// <summary>
    /// Id of the button under the mouse, used by DrawBtn so that a hover sound plays once on entry
    /// rather than on every repaint.
    /// </summary>
    private string _hoveredBtnId = "";
    /// <summary>
    /// Solid-colour textures from MakeTex, keyed only by colour, so two requests for the same
    /// colour share one texture even if they ask for different sizes.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();

    /// <summary>
    /// Layout is written for a canvas of this height; OnGUI derives the scale and the canvas width
    /// from it.
    /// </summary>
    private const float REFERENCE_HEIGHT = 1080f;
    /// <summary>
    /// Catalog item under the mouse during the last catalog draw, or null; the telemetry column
    /// shows stats as if it were mounted.
    /// </summary>
    private InventoryItem _previewAttachment;
    /// <summary>
    /// Scroll offset of the catalog list, kept between frames so the list does not jump back to the
    /// top.
    /// </summary>
    private Vector2 _attScrollPos;

    private void Start()
    {
        _inv = GetComponent<TacticalInventoryUI>();
        _soundManager = GetComponent<PlayerSoundManager>();
    }

    private void Update()
    {
        // Only the owner with the workbench open reacts to keys.
        if (!IsOwner || !IsLocalOpen) return;
        // Tab and Escape both leave the workbench and return to the inventory view.
        if (Input.GetKeyDown(KeyCode.Tab) || Input.GetKeyDown(KeyCode.Escape))
        {
            CloseModding();
        }
    }

    /// <summary>
    /// Draws a GUI.Button and returns true on the frame it is clicked, adding hover and click
    /// sounds keyed by a caller-chosen id.
    /// </summary>
    private bool DrawBtn(Rect r, string text, GUIStyle style, string id)
    {
        bool isHover = r.Contains(Event.current.mousePosition);
        // Hover state is only tracked on Repaint events; other event types in the same frame would
        // otherwise re-run the check and could play the sound more than once.
        if (Event.current.type == EventType.Repaint)
        {
            if (isHover)
            {
                // The sound plays only when the hovered id changes, so resting on one button is
                // silent after the first frame.
                if (_hoveredBtnId != id)
                {
                    _hoveredBtnId = id;
                    if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Hover);
                }
            }
            else if (_hoveredBtnId == id)
            {
                // Clears the id when the mouse leaves this button, so hovering back onto it plays
                // the sound again.
                _hoveredBtnId = "";
            }
        }

        bool clicked = GUI.Button(r, text, style);
        if (clicked)
        {
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Click);
            // Keeping the id after a click stops the next repaint from treating the still-hovered
            // button as newly entered.
            _hoveredBtnId = id;
        }
        return clicked;
    }

    /// <summary>
    /// Clears the static state, which stops OnGUI here, and reopens the inventory UI so the player
    /// lands back in the backpack view.
    /// </summary>
    private void CloseModding()
    {
        IsLocalOpen = false;
        TargetWeapon = null;
        TacticalInventoryUI.IsLocalOpen = true;
    }

    /// <summary>
    /// Builds every GUIStyle lazily. It reads GUI.skin, which Unity only allows inside OnGUI, so
    /// OnGUI calls it each pass and the _stylesInit guard returns at once after the first run.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInit) return;

        // Premium Forest Green & Gold Palette
        Color colorGold = new Color(1.0f, 0.78f, 0.20f);
        // The panel, stat card, button and slot styles below reuse these palette colours.
        Color colorKhaki = new Color(0.92f, 0.82f, 0.55f);
        Color bgBlackGreen = new Color(0.04f, 0.06f, 0.04f, 0.96f);
        Color borderGreenBright = new Color(0.24f, 0.38f, 0.24f, 0.95f);
        Color textWhite = new Color(0.96f, 0.98f, 0.96f);
        Color textGreenDim = new Color(0.70f, 0.80f, 0.70f);

        // A nearly opaque dark tint stretched over the whole screen behind the panel.
        _darkenStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.02f, 0.03f, 0.02f, 0.88f)) } };
        _panelBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(16, 16, borderGreenBright, bgBlackGreen) } };
        
        // Clean stat cards
        _statCardStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(8, 8, new Color(0.18f, 0.28f, 0.18f, 0.65f), new Color(0.05f, 0.07f, 0.05f, 0.85f)) } };

        _titleGoldStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, normal = { textColor = colorGold }, clipping = TextClipping.Overflow };
        _headerKhakiStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, normal = { textColor = colorKhaki }, clipping = TextClipping.Overflow };
        _slotHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, normal = { textColor = colorGold }, clipping = TextClipping.Overflow };
        _textLightStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, normal = { textColor = textWhite }, clipping = TextClipping.Overflow };
        _textDimStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = textGreenDim }, clipping = TextClipping.Overflow };

        // Modern Button Styles
        _btnStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeBorderTex(8, 8, borderGreenBright, new Color(0.12f, 0.18f, 0.12f, 0.95f)), textColor = colorKhaki },
            hover = { background = MakeBorderTex(8, 8, colorGold, new Color(0.22f, 0.32f, 0.22f, 1.0f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, colorGold), textColor = Color.black },
            fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
        };

        // Gold fill used for MOUNT, when no attachment of that slot type is installed yet.
        _btnInstallStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeTex(2, 2, colorGold), textColor = Color.black },
            hover = { background = MakeTex(2, 2, Color.white), textColor = Color.black },
            active = { background = MakeTex(2, 2, new Color(0.7f, 0.5f, 0.12f, 1.0f)), textColor = Color.black },
            fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
        };

        // Darker, gold-bordered style used for SWAP, when an attachment of that slot type is
        // already mounted.
        _btnSwapStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeBorderTex(6, 6, colorGold, new Color(0.25f, 0.20f, 0.08f, 0.95f)), textColor = colorGold },
            hover = { background = MakeTex(2, 2, colorGold), textColor = Color.black },
            fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
        };

        // Grid Slots
        _gridSlotStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeBorderTex(8, 8, new Color(1f, 0.78f, 0.20f, 0.95f), new Color(0.1f, 0.16f, 0.1f, 0.95f)), textColor = colorKhaki },
            alignment = TextAnchor.MiddleCenter, fontSize = 12, fontStyle = FontStyle.Bold
        };

        // Dimmer border and fill mark a slot that has no attachment.
        _gridSlotEmptyStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = MakeBorderTex(8, 8, new Color(0.24f, 0.38f, 0.24f, 0.75f), new Color(0.04f, 0.06f, 0.04f, 0.75f)), textColor = textGreenDim },
            alignment = TextAnchor.MiddleCenter, fontSize = 11, fontStyle = FontStyle.Bold
        };

        // Stat styles copy the text styles so they keep the same colours, differing only in size
        // and right alignment.
        _statLabelStyle = new GUIStyle(_textDimStyle) { fontSize = 13 };
        _statValueStyle = new GUIStyle(_textLightStyle) { fontSize = 13, alignment = TextAnchor.MiddleRight };

        _slotListStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(8, 8, new Color(0.2f, 0.3f, 0.2f, 0.7f), new Color(0.06f, 0.08f, 0.06f, 0.9f)) } };
        _slotListHoverStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(8, 8, colorGold, new Color(0.14f, 0.2f, 0.14f, 0.95f)) } };
        // Translucent red laid over a mounted slot while the mouse is on it, to show that a click
        // will detach it.
        _detachOverlayStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.85f, 0.2f, 0.2f, 0.85f)) } };
        _hbTagStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 11, fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.25f, 0.95f, 0.35f, 1.0f) },
            alignment = TextAnchor.MiddleCenter
        };

        _stylesInit = true;
    }

    /// <summary>
    /// Returns a w-by-h texture filled with one colour, from the cache when it can. The null test
    /// also catches a cached texture Unity has destroyed, because destroyed objects compare equal
    /// to null.
    /// </summary>
    private Texture2D MakeTex(int w, int h, Color c)
    {
        if (_texCache.TryGetValue(c, out var tex) && tex != null) return tex;
        Color[] pix = new Color[w * h];
        for (int i = 0; i < pix.Length; i++) pix[i] = c;
        // Point filtering stops bilinear blending, so the flat colour stays uniform when the style
        // stretches it.
        tex = new Texture2D(w, h); tex.filterMode = FilterMode.Point; tex.SetPixels(pix); tex.Apply();
        _texCache[c] = tex;
        return tex;
    }

    /// <summary>
    /// Builds a square texture with a one-pixel border of one colour around a fill of another. The
    /// side is cellSize, with a minimum of 4.
    /// </summary>
    private Texture2D MakeBorderTex(int cellSize, int borderWidth, Color border, Color fill)
    {
        // Both sides come from cellSize, so the texture is always square; a request of 8 gives 8×8
        // with 28 border pixels around a 6×6 fill of 36.
        int size = Mathf.Max(4, cellSize);
        int size2 = Mathf.Max(4, cellSize);
        Color[] pix = new Color[size * size2];
        for (int y = 0; y < size2; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Only the outermost row and column on each side take the border colour.
                if (x == 0 || x == size - 1 || y == 0 || y == size2 - 1)
                    pix[y * size + x] = border;
                else
                    pix[y * size + x] = fill;
            }
        }
        // Unlike MakeTex, no cache is used, so each call makes a new texture; InitStyles running
        // once keeps this to one set per component.
        Texture2D tex = new Texture2D(size, size2); tex.filterMode = FilterMode.Point; tex.SetPixels(pix); tex.Apply();
        return tex;
    }

    /// <summary>
    /// Draws a filled rectangle with an outline by tinting Unity's white texture through GUI.color,
    /// then restores the previous colour so later drawing is not tinted.
    /// </summary>
    private void DrawBorderedBox(Rect rect, Color borderCol, Color fillCol, float borderWidth = 1f)
    {
        Color prev = GUI.color;
        GUI.color = fillCol;
        // The fill goes first so that the edge strips drawn after it sit on top; a Color.clear
        // fill draws an invisible body and leaves only the outline.
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        // A clear border colour or a zero width skips the four edge strips entirely.
        if (borderCol != Color.clear && borderWidth > 0f) {
            GUI.color = borderCol;
            // Top, bottom, left and right strips, each borderWidth thick and drawn inside the
            // rectangle.
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y + rect.height - borderWidth, rect.width, borderWidth), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x + rect.width - borderWidth, rect.y, borderWidth, rect.height), Texture2D.whiteTexture);
        }
        GUI.color = prev;
    }

    /// <summary>
    /// Draws a bar split into equal segments, lighting the first ones in proportion to fillPercent.
    /// </summary>
    private void DrawSegmentedBar(Rect position, float fillPercent, Color fillColor, Color emptyColor, int totalSegments = 16, float gap = 2f)
    {
        // Zero or negative segment counts draw nothing and also avoid dividing by zero below.
        if (totalSegments <= 0) return;
        float totalGapWidth = (totalSegments - 1) * gap;
        // Gaps come out first: a 340-wide rect with 20 segments and a gap of 2 has 38 units of
        // gaps, leaving 15.1 per segment.
        float segWidth = (position.width - totalGapWidth) / totalSegments;
        // The fill is clamped to 0..1 and rounded to whole segments; 0.5 of 20 lights 10 and 0.47
        // of 20 lights 9.
        int activeSegments = Mathf.RoundToInt(Mathf.Clamp01(fillPercent) * totalSegments);

        Color prev = GUI.color;
        for (int i = 0; i < totalSegments; i++)
        {
            Rect segRect = new Rect(position.x + i * (segWidth + gap), position.y, segWidth, position.height);
            GUI.color = (i < activeSegments) ? fillColor : emptyColor;
            GUI.DrawTexture(segRect, Texture2D.whiteTexture);
        }
        GUI.color = prev;
    }

    /// <summary>
    /// Draws the workbench each GUI event, in a fixed order: backdrop, frame, header, then the
    /// telemetry, center bay and catalog columns.
    /// </summary>
    private void OnGUI()
    {
        if (!IsOwner || !IsLocalOpen || TargetWeapon == null) return;
        InitStyles();

        // Scales by height only. A 2560×1440 screen gives s = 1.333, so the canvas is 1920 units
        // wide (sw) and 1080 high.
        float s = Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
        float sw = Screen.width / s;
        float sh = REFERENCE_HEIGHT;

        // Full screen dim backdrop
        GUI.Box(new Rect(0, 0, sw, sh), "", _darkenStyle);

        // Cleaner Dimensions: Wider single canvas window (3 Columns)
        float panelW = 1520f;
        // The panel is fixed at 1520×820 canvas units and centred; in the 1920-wide example pX is
        // 200 and pY is 130, and a canvas narrower than 1520 makes pX negative.
        float panelH = 820f;
        float pX = (sw - panelW) * 0.5f;
        float pY = (sh - panelH) * 0.5f;

        // Draw double-bordered window panel
        DrawBorderedBox(new Rect(pX, pY, panelW, panelH), new Color(0.24f, 0.38f, 0.24f, 0.95f), new Color(0.04f, 0.06f, 0.04f, 0.96f), 2.0f);

        WeaponData wd = TargetWeapon.data as WeaponData;
        // A non-weapon item leaves only the backdrop and empty frame drawn for this pass.
        if (wd == null) return;

        Texture2D wpnSkinTex = wd.icon;
        string skinName = "STANDARD ISSUE";
        // A matching skin variant replaces the stock icon, when it has one, and the STANDARD ISSUE
        // label.
        WeaponSkinVariant skin = wd.GetVariantById(TargetWeapon.skinId);
        if (skin != null)
        {
            if (skin.icon != null) wpnSkinTex = skin.icon;
            skinName = skin.GetFormattedName();
        }

        // Clean Single-Row Header Bar
        GUILayout.BeginArea(new Rect(pX + 24, pY + 16, panelW - 48, 38));
        // The title is a rich-text label with bold and colour tags for the weapon name and skin.
        GUILayout.BeginHorizontal();
        GUILayout.Label("<b>TACTICAL ARMORY WORKBENCH</b> // <color=#FFD700>" + TargetWeapon.data.itemName.ToUpper() + "</color> [" + skinName + "]", _titleGoldStyle, GUILayout.Width(880));
        GUILayout.FlexibleSpace();
        // On a click the horizontal group and the area are ended before the early return, so the
        // GUILayout begin and end calls stay balanced for this event.
        if (DrawBtn(GUILayoutUtility.GetRect(180, 34), "RETURN TO RUCK", _btnStyle, "btn_mod_exit")) {
            CloseModding();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            return;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndArea();

        // Premium Divider
        DrawBorderedBox(new Rect(pX + 24, pY + 58, panelW - 48, 2), new Color(0.24f, 0.38f, 0.24f, 0.6f), Color.clear, 1);

        // Layout scaling calculations: 3-Column cards
        float y0 = pY + 68f;
        // Columns start just under the header divider and leave 86 units of the panel height for
        // header and margins.
        float columnH = panelH - 86f;

        // COL 1: Left Stat Telemetry Panel
        float telemetryW = 400f;
        // The telemetry column reads _previewAttachment as set by the previous pass's catalog
        // draw, because the catalog is drawn after it.
        DrawWeaponTelemetryPanel(pX + 24f, y0, telemetryW, columnH, wd, TargetWeapon);

        // COL 2: Center Firearm Bay
        float centerBayW = 660f;
        // The columns are separated by 18-unit gaps, so the center bay starts 442 units into the
        // panel.
        float centerBayX = pX + 24f + telemetryW + 18f;
        DrawWeaponCenterBay(centerBayX, y0, centerBayW, columnH, wd, TargetWeapon, wpnSkinTex);

        // COL 3: Right Attachment Catalog
        float attachmentCatW = panelW - 48f - telemetryW - centerBayW - 36f;
        // The catalog gets what remains, 1520 − 48 − 400 − 660 − 36 = 376 units, and ends 24 units
        // inside the right edge of the panel.
        float attachmentCatX = centerBayX + centerBayW + 18f;
        DrawAttachmentCatalog(attachmentCatX, y0, attachmentCatW, columnH, wd);
    }

    // =========================================================
    // COLUMN 1: BALLISTIC TELEMETRY
    // =========================================================
    private void DrawWeaponTelemetryPanel(float x, float y, float w, float h, WeaponData wd, InventoryItem item)
    {
        // Computes three stat sets: stock weapon data, stock plus every installed attachment, and
        // a preview set. Each card then compares stock against the preview set, which equals the
        // installed set when nothing is hovered.
        DrawBorderedBox(new Rect(x, y, w, h), new Color(0.24f, 0.38f, 0.24f, 0.85f), new Color(0.03f, 0.05f, 0.03f, 0.85f), 1.2f);

        GUILayout.BeginArea(new Rect(x + 16, y + 14, w - 32, h - 28));
        GUILayout.BeginVertical();
        GUILayout.Label("// BALLISTIC TELEMETRY (STOCK VS MODS)", _headerKhakiStyle);
        GUILayout.Space(10);

        float baseDamage = wd.damage;
        float baseFireRate = wd.fireRate;
        float baseVrec = wd.adsVerticalRecoil;
        float baseHrec = wd.adsHorizontalRecoil;
        float baseSpread = wd.adsSpread;
        // ADS speed and zoom have no stock value on the weapon data, so both start at a neutral
        // 1.0 that attachments scale.
        float baseSpeed = 1.0f;
        float baseZoom = 1.0f;

        float actDmg = baseDamage;
        float actVrec = baseVrec;
        float actHrec = baseHrec;
        float actSpr = baseSpread;
        float actSpd = baseSpeed;
        float actFr = baseFireRate;
        float actZoom = baseZoom;

        // Folds every installed attachment into the act* values through ApplyStatMod.
        if (item.attachments != null) {
            foreach (var att in item.attachments.Values) ApplyStatMod(att, ref actDmg, ref actVrec, ref actHrec, ref actSpr, ref actSpd, ref actFr, ref actZoom);
        }

        float prevDmg = baseDamage;
        float prevVrec = baseVrec;
        float prevHrec = baseHrec;
        float prevSpr = baseSpread;
        float prevSpd = baseSpeed;
        float prevFr = baseFireRate;
        float prevZoom = baseZoom;

        // The preview set drops any installed attachment whose slot has the hovered item's
        // archetype and then adds the hovered item, which mirrors what a mount or swap would leave
        // on the weapon.
        if (_previewAttachment != null && _previewAttachment.data != null) {
            if (item.attachments != null) {
                foreach (var kvp in item.attachments) {
                    // The range check guards against dictionary keys past the end of
                    // availableSlots; such attachments are always kept in the preview.
                    if (wd.availableSlots != null && kvp.Key < wd.availableSlots.Count && wd.availableSlots[kvp.Key] == _previewAttachment.data.attachmentArchetype) continue;
                    ApplyStatMod(kvp.Value, ref prevDmg, ref prevVrec, ref prevHrec, ref prevSpr, ref prevSpd, ref prevFr, ref prevZoom);
                }
            }
            ApplyStatMod(_previewAttachment, ref prevDmg, ref prevVrec, ref prevHrec, ref prevSpr, ref prevSpd, ref prevFr, ref prevZoom);
        } else {
            // With nothing hovered, the preview is the installed set, so the cards show stock
            // against what is actually mounted.
            prevDmg = actDmg; prevVrec = actVrec; prevHrec = actHrec; prevSpr = actSpr; prevSpd = actSpd; prevFr = actFr; prevZoom = actZoom;
        }

        // Damage uses the stock value as its bar minimum, so the bar shows only the gain toward
        // 100; stock 30 and preview 40 give (40−30)/(100−30) ≈ 0.14 and 3 of the 20 segments.
        DrawStatCard("DAMAGE", $"{prevDmg:F0} HP", baseDamage, prevDmg, baseDamage, 100f, true, true);
        // fireRate is read as seconds per shot, so 60 divided by it is rounds per minute; 0.1
        // shows 600 RPM, and the displayed text guards the divisor with 0.001.
        DrawStatCard("FIRE RATE", $"{60f / Mathf.Max(0.001f, prevFr):F0} RPM", 60f / baseFireRate, 60f / prevFr, 200f, 1200f, true, true);
        DrawStatCard("V. RECOIL", $"{prevVrec:F2}", baseVrec, prevVrec, 0.05f, 1.5f, false, false);
        DrawStatCard("H. RECOIL", $"{prevHrec:F2}", baseHrec, prevHrec, 0.02f, 1.0f, false, false);
        // Accuracy is 100 minus spread×100, so a spread of 0.05 shows 95.0%; only the displayed
        // text is clamped to 0..100.
        DrawStatCard("ACCURACY", $"{Mathf.Clamp(100f - prevSpr * 100f, 0f, 100f):F1}%", 100f - baseSpread * 100f, 100f - prevSpr * 100f, 0f, 100f, true, true);
        DrawStatCard("ADS SPEED", $"{prevSpd:F2}x", baseSpeed, prevSpd, 0.5f, 2.0f, true, false);
        DrawStatCard("OPTIC ZOOM", $"{prevZoom:F1}x", baseZoom, prevZoom, 1.0f, 8.0f, true, false);

        GUILayout.Space(8);
        // Turns the caliber enum name into a label by stripping the Caliber_ and Shell_ prefixes
        // and replacing the remaining underscores with dots.
        string cal = wd.caliber.ToString().Replace("Caliber_", "").Replace("Shell_", "").Replace("_", ".");
        GUILayout.Label($"CALIBER MATRIX : <color=#FFD700>{cal}</color>", _textLightStyle);
        GUILayout.Label($"ARMOR PIERCE   : <color=#5CD65C>{wd.armorPenetration} AP</color>", _textLightStyle);
        GUILayout.Label($"EFFECTIVE RANGE: <color=#FFD700>{wd.range:F0} METERS</color>", _textLightStyle);

        GUILayout.FlexibleSpace();
        // A one-unit divider that takes the column's inner width; the flexible space above it
        // pushes it and the description to the bottom of the column.
        DrawBorderedBox(GUILayoutUtility.GetRect(w - 32, 1), new Color(0.24f, 0.38f, 0.24f, 0.6f), Color.clear, 1);
        GUILayout.Space(6);

        // Falls back to a generic line when the weapon has no description.
        GUILayout.Label(wd.description ?? "Standard military issue tactical chassis.", _textDimStyle);
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Draws one stat row and bar, colouring the value green or red by whether activeVal beats
    /// baseVal, where the direction is set by higherIsBetter.
    /// </summary>
    private void DrawStatCard(string label, string displayVal, float baseVal, float activeVal, float minBound, float maxBound, bool higherIsBetter, bool showDelta)
    {
        float diff = activeVal - baseVal;
        // Differences of 0.001 or less count as no change and keep the neutral khaki colour with
        // no tag.
        bool hasDelta = Mathf.Abs(diff) > 0.001f;
        bool isBetter = higherIsBetter ? (activeVal > baseVal) : (activeVal < baseVal);
        bool isWorse = higherIsBetter ? (activeVal < baseVal) : (activeVal > baseVal);

        Color valCol = new Color(0.92f, 0.82f, 0.55f, 1.0f);
        string deltaTag = "";
        if (hasDelta) {
            if (isBetter) {
                valCol = new Color(0.25f, 0.95f, 0.35f, 1.0f); // GREEN
                // Improvements always show a plus sign and the size of the change; recoil falling
                // from 0.50 to 0.40 shows [+0.1 ▲] in green.
                deltaTag = $" <color=#5CD65C>[+{(diff > 0 ? diff : -diff):0.##} ▲]</color>";
            } else if (isWorse) {
                valCol = new Color(0.95f, 0.25f, 0.25f, 1.0f); // RED
                // Regressions keep their real sign, so a rise in recoil shows +0.1 and a drop in
                // damage shows a negative number.
                deltaTag = $" <color=#FF4444>[{(diff > 0 ? $"+{diff:0.##}" : $"{diff:0.##}")} ▼]</color>";
            }
        }

        GUILayout.BeginVertical(_statCardStyle, GUILayout.Height(40));
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, _statLabelStyle, GUILayout.Width(110));
        // Copies the value style for each card so that this card's colour does not change the
        // shared style.
        GUIStyle valSt = new GUIStyle(_statValueStyle) { normal = { textColor = valCol } };
        GUILayout.Label(displayVal + deltaTag, valSt);
        GUILayout.EndHorizontal();

        // Normalises into the min to max bounds; the 0.001 floor on the span avoids a zero or
        // negative divisor when the bounds meet or cross, as with damage when stock is 100 or
        // more.
        float norm = Mathf.Clamp01((activeVal - minBound) / Mathf.Max(0.001f, maxBound - minBound));
        Rect barRect = GUILayoutUtility.GetRect(340, 4);
        // Moves the bar up two units so it sits closer to the text row above inside the 40-unit
        // card.
        barRect.y -= 2;
        DrawSegmentedBar(barRect, norm, valCol, new Color(0.12f, 0.18f, 0.12f, 0.45f), 20, 2f);
        GUILayout.EndVertical();
        GUILayout.Space(3);
    }

    // =========================================================
    // COLUMN 2: FIREARM DISPLAY + ATTACHMENT CATALOG
    // =========================================================
    private void DrawWeaponCenterBay(float x, float y, float w, float h, WeaponData wd, InventoryItem item, Texture2D wpnSkinTex)
    {
        // Draws the weapon image over a blueprint grid and, under it, one box per attachment slot
        // in a single centred row.
        DrawBorderedBox(new Rect(x, y, w, h), new Color(0.24f, 0.38f, 0.24f, 0.85f), new Color(0.03f, 0.05f, 0.03f, 0.85f), 1.2f);

        // Weapon blueprint preview (Taller)
        float wpnH = 430f;
        // The image area is 430 units tall; the slot row is placed 28 units below it.
        Rect wpnR = new Rect(x + 16, y + 16, w - 32, wpnH);
        DrawBorderedBox(wpnR, new Color(0.18f, 0.28f, 0.18f, 0.75f), new Color(0.02f, 0.03f, 0.02f, 0.85f), 1.0f);
        DrawBlueprintGrid(wpnR, 40f, new Color(0.16f, 0.25f, 0.16f, 0.35f));

        if (wpnSkinTex != null)
            GUI.DrawTexture(new Rect(wpnR.x + 24, wpnR.y + 24, wpnR.width - 48, wpnR.height - 48), wpnSkinTex, ScaleMode.ScaleToFit);

        // Attachment Slots (Modules Grid)
        float slotY = y + wpnH + 28;
        GUI.Label(new Rect(x + 16, slotY - 20, w - 32, 18), "// MODULAR COMPONENT HARDPOINTS", _slotHeaderStyle);
        
        // Display order of slot indices: grouped by archetype in the order Stock, Sight, Laser,
        // Grip, Muzzle, then any others in their original order; slots [Muzzle, Sight, Grip]
        // display as indices 1, 2, 0.
        List<int> vSlots = new List<int>();
        var orderSlots = new AttachmentArchetype[] { AttachmentArchetype.Stock, AttachmentArchetype.Sight, AttachmentArchetype.Laser, AttachmentArchetype.Grip, AttachmentArchetype.Muzzle };
        foreach (var s in orderSlots) {
            for (int i = 0; i < wd.availableSlots.Count; i++) {
                if (wd.availableSlots[i] == s && !vSlots.Contains(i)) vSlots.Add(i);
            }
        }
        // Adds every index not yet listed, so slots of other archetypes still appear.
        for (int i = 0; i < wd.availableSlots.Count; i++) {
            if (!vSlots.Contains(i)) vSlots.Add(i);
        }

        float slotW = 95f;
        float slotH = 105f;
        float gap = 14f;
        // Row width is n boxes of 95 plus n−1 gaps of 14; three slots take 313 units and start
        // (660−313)/2 = 173.5 units into the bay.
        float totalSlotsW = vSlots.Count * slotW + (vSlots.Count - 1) * gap;
        float startX = x + (w - totalSlotsW) * 0.5f;

        for (int i = 0; i < vSlots.Count; i++)
        {
            // Display position and slot key differ: idx is the index into availableSlots and the
            // attachments dictionary key, while i only sets where the box is drawn.
            int idx = vSlots[i];
            var slotType = wd.availableSlots[idx];
            Rect sR = new Rect(startX + i * (slotW + gap), slotY, slotW, slotH);

            InventoryItem installed = null;
            if (item.attachments != null) item.attachments.TryGetValue(idx, out installed);
            bool hasAtt = installed != null && installed.data != null;

            GUI.Box(sR, "", hasAtt ? _gridSlotStyle : _gridSlotEmptyStyle);
            GUI.Label(new Rect(sR.x + 4, sR.y + 4, sR.width - 8, 14), slotType.ToString().ToUpper(), _textDimStyle);

            if (hasAtt)
            {
                if (installed.data.icon != null)
                    GUI.DrawTexture(new Rect(sR.x + 8, sR.y + 20, slotW - 16, slotH - 42), installed.data.icon, ScaleMode.ScaleToFit);

                GUI.Label(new Rect(sR.x + 4, sR.y + slotH - 18, sR.width - 8, 14), "MOUNTED", _hbTagStyle);

                // The red overlay and DETACH prompt appear on any event while the mouse is over a
                // mounted slot, and detaching happens only on a left mouse-down.
                if (sR.Contains(Event.current.mousePosition))
                {
                    GUI.Box(sR, "", _detachOverlayStyle);
                    GUIStyle detachLabelStyle = new GUIStyle(_titleGoldStyle) { alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white }, fontSize = 14 };
                    GUI.Label(sR, "DETACH\n[ CLICK ]", detachLabelStyle);
                    if (Event.current.type == EventType.MouseDown && Event.current.button == 0)
                    {
                        DetachModule(idx);
                        // Using the event stops later GUI code in this pass from also handling the
                        // same click.
                        Event.current.Use();
                    }
                }
            }
            else
            {
                GUIStyle openLabelStyle = new GUIStyle(_textDimStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
                GUI.Label(new Rect(sR.x, sR.y + 30, sR.width, 30), "[ OPEN ]", openLabelStyle);
            }
        }
    }

    /// <summary>
    /// Lists backpack attachments whose archetype matches at least one of the weapon's slots, with
    /// a MOUNT or SWAP button for each; with none it draws a help panel instead.
    /// </summary>
    private void DrawAttachmentCatalog(float x, float y, float w, float h, WeaponData wd)
    {
        DrawBorderedBox(new Rect(x, y, w, h), new Color(0.24f, 0.38f, 0.24f, 0.85f), new Color(0.03f, 0.05f, 0.03f, 0.85f), 1.2f);

        // A separate list is built so that TryInstallModule can change backpackItems during the
        // draw loop without breaking the enumeration of the entries being drawn.
        var list = new List<InventoryItem>();
        if (_inv != null && _inv.backpackItems != null) {
            foreach (var v in _inv.backpackItems) {
                if (v != null && v.data != null && v.data.type == ItemType.Attachment && wd.availableSlots != null && wd.availableSlots.Contains(v.data.attachmentArchetype))
                    list.Add(v);
            }
        }

        GUI.Label(new Rect(x + 16, y + 14, w - 32, 22), $"// COMPATIBLE MODULES [{list.Count}]", _headerKhakiStyle);
        Rect innerR = new Rect(x + 12, y + 42, w - 24, h - 56);
        float itemH = 82f;
        // Each entry takes 82 units plus an 8-unit gap, and this total sets the scroll content
        // height.
        float totalH = list.Count * (itemH + 8);

        if (list.Count > 0)
        {
            // The content is 20 units narrower than the view area, which leaves room for the
            // vertical scrollbar.
            _attScrollPos = GUI.BeginScrollView(innerR, _attScrollPos, new Rect(0, 0, w - 44, totalH));
            bool hoveredAtt = false;
            for (int j = 0; j < list.Count; j++)
            {
                var att = list[j];
                Rect itR = new Rect(0, j * (itemH + 8), w - 44, itemH);
                // Inside the scroll view the mouse position is in content coordinates, so it can
                // be tested directly against the unscrolled entry rect.
                bool isHover = itR.Contains(Event.current.mousePosition);
                // The last hovered entry becomes the preview for the telemetry column in the next
                // pass.
                if (isHover) { _previewAttachment = att; hoveredAtt = true; }

                GUI.Box(itR, "", isHover ? _slotListHoverStyle : _slotListStyle);
                if (att.data.icon != null)
                    GUI.DrawTexture(new Rect(itR.x + 8, itR.y + 8, 66, 66), att.data.icon, ScaleMode.ScaleToFit);

                GUI.Label(new Rect(itR.x + 82, itR.y + 8, itR.width - 175, 20), att.data.itemName.ToUpper(), _textLightStyle);
                GUI.Label(new Rect(itR.x + 82, itR.y + 28, itR.width - 175, 18), "SLOT: <color=#FFD700>" + att.data.attachmentArchetype.ToString().ToUpper() + "</color>", _textDimStyle);
                
                string tags = "";
                // Short bonus tags; modifiers between 0.99 and 1.0 are treated as no change and
                // get no tag.
                if (att.data.damageBonus > 0f) tags += $"+{att.data.damageBonus:F0} DMG ";
                if (att.data.verticalRecoilModifier < 0.99f) tags += "-REC ";
                if (att.data.spreadModifier < 0.99f) tags += "+ACC ";
                if (att.data.adsZoomMultiplier > 1.0f) tags += $"{att.data.adsZoomMultiplier:F1}x ";
                GUI.Label(new Rect(itR.x + 82, itR.y + 48, itR.width - 175, 18), $"<color=#5CD65C>{tags}</color>", _textDimStyle);

                bool archetypeMounted = false;
                if (TargetWeapon.attachments != null) {
                    foreach (var kvp in TargetWeapon.attachments) {
                        // SWAP is shown when any installed attachment sits in a slot of this
                        // archetype, since mounting would replace it.
                        if (wd.availableSlots != null && kvp.Key < wd.availableSlots.Count && wd.availableSlots[kvp.Key] == att.data.attachmentArchetype) {
                            archetypeMounted = true; break;
                        }
                    }
                }

                string mountBtnText = archetypeMounted ? "SWAP" : "MOUNT";
                GUIStyle mountBtnStyle = archetypeMounted ? _btnSwapStyle : _btnInstallStyle;
                // The button id includes the list position, so each entry has its own hover-sound
                // state.
                if (DrawBtn(new Rect(itR.width - 86, itR.y + 24, 78, 34), mountBtnText, mountBtnStyle, $"btn_inst_{j}")) {
                    TryInstallModule(att);
                }
            }
            GUI.EndScrollView();
            // Clears the preview when the mouse is over no entry, so the telemetry cards go back
            // to the installed stats.
            if (!hoveredAtt) _previewAttachment = null;
        }
        else
        {
            Rect noR = new Rect(x + 16, y + 52, w - 32, h - 76);
            DrawBorderedBox(noR, new Color(0.18f, 0.28f, 0.18f, 0.6f), new Color(0.02f, 0.03f, 0.02f, 0.8f), 1.0f);
            GUILayout.BeginArea(new Rect(noR.x + 14, noR.y + 16, noR.width - 28, noR.height - 32));
            GUILayout.BeginVertical();
            GUILayout.Label("// SCANNING RUCK STORAGE", _titleGoldStyle);
            GUILayout.Space(6);
            GUILayout.Label("NO COMPATIBLE ATTACHMENTS DETECTED", _headerKhakiStyle);
            GUILayout.Space(14);
            GUILayout.Label("ACQUIRE MODULAR WEAPON UPGRADES VIA:", _textLightStyle);
            GUILayout.Label("• Tactical Supply Drops\n• Military Weapon Containers\n• In-Field Supply Shop [ $ ]", _textDimStyle);
            GUILayout.Space(18);
            GUILayout.Label($"RECEIVER HARDPOINT MATRIX:", _textLightStyle);
            if (wd.availableSlots != null) {
                // Lists every slot the weapon offers, including duplicates, so the player can see
                // what attachments would fit.
                foreach (var s in wd.availableSlots) GUILayout.Label("✓ " + s.ToString().ToUpper() + " RAIL / THREAD", _statLabelStyle);
            }
            GUILayout.EndVertical();
            GUILayout.EndArea();
        }
    }

    /// <summary>
    /// Draws one-unit grid lines every step units across the area, tinted through GUI.color, which
    /// is restored afterwards.
    /// </summary>
    private void DrawBlueprintGrid(Rect area, float step, Color gridCol)
    {
        Color prev = GUI.color;
        GUI.color = gridCol;
        for (float vx = area.x; vx < area.x + area.width; vx += step) GUI.DrawTexture(new Rect(vx, area.y, 1, area.height), Texture2D.whiteTexture);
        for (float vy = area.y; vy < area.y + area.height; vy += step) GUI.DrawTexture(new Rect(area.x, vy, area.width, 1), Texture2D.whiteTexture);
        GUI.color = prev;
    }

    /// <summary>
    /// Adds an attachment's effect to the running stats: damage is added and the other stats are
    /// multiplied, so the order of attachments does not change the result; vertical recoil 1.0 with
    /// modifiers 0.8 and 0.9 gives 0.72.
    /// </summary>
    internal static void ApplyStatMod(InventoryItem att, ref float d, ref float vr, ref float hr, ref float s, ref float ads, ref float fr, ref float z)
    {
        // An empty entry or one without data leaves every stat unchanged.
        if (att == null || att.data == null) return;
        d += att.data.damageBonus;
        vr *= att.data.verticalRecoilModifier;
        hr *= att.data.horizontalRecoilModifier;
        s *= att.data.spreadModifier;
        ads *= att.data.adsSpeedModifier;
        fr *= att.data.fireRateModifier;
        // Zoom only scales for multipliers above 1, so a value of 0 or 1 on a non-optic leaves
        // zoom untouched.
        if (att.data.adsZoomMultiplier > 1f) z *= att.data.adsZoomMultiplier;
    }

    /// <summary>
    /// Mounts the module into the first slot whose archetype matches it; if several slots share
    /// that archetype, the first of them always receives the module.
    /// </summary>
    private void TryInstallModule(InventoryItem module)
    {
        WeaponData wd = TargetWeapon.data as WeaponData;
        if (wd == null || wd.availableSlots == null) return;

        for (int i = 0; i < wd.availableSlots.Count; i++)
        {
            if (wd.availableSlots[i] == module.data.attachmentArchetype)
            {
                // For a swap, the old attachment takes the new module's backpack grid position and
                // goes back into the backpack list before the slot is overwritten.
                if (TargetWeapon.attachments.ContainsKey(i))
                {
                    InventoryItem old = TargetWeapon.attachments[i];
                    old.gridX = module.gridX; old.gridY = module.gridY;
                    _inv.backpackItems.Add(old);
                    TargetWeapon.attachments.Remove(i);
                }
                TargetWeapon.attachments[i] = module;
                // Takes the module out of the backpack so it is not held in both places at once.
                _inv.backpackItems.Remove(module);
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Attach);
                return;
            }
        }
    }

    /// <summary>
    /// Returns the attachment in slot idx to the inventory, and clears the slot only if the
    /// inventory accepts it.
    /// </summary>
    private void DetachModule(int idx)
    {
        if (TargetWeapon.attachments.TryGetValue(idx, out InventoryItem mod))
        {
            if (_inv.TryAddExistingItem(mod)) {
                TargetWeapon.attachments.Remove(idx);
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Detach);
            } else {
                _inv.Notify("NO SPACE IN INVENTORY!");
            }
        }
    }
}
