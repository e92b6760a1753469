/*
 * Runs the owner's shop window in OnGUI while the static IsLocalOpen flag is set. It draws on a
 * 1080-high virtual canvas using the styles, textures and button helper of the TacticalInventoryUI
 * on the same object. The left column lists the active tab's ShopEntry offers, and ADD puts one
 * into the cart; the right column shows the cart lines, their costs and the CHECKOUT button.
 * Checkout checks the profile's money and builds one InventoryItem per piece, then places either
 * all of them in the backpack or none. Only after that does it take the money, record the purchase
 * for the debrief and the lifetime stats, and empty the cart. BACK hands the open flag back to the
 * inventory window.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// One catalogue page of the shop, filled in the inspector.
/// </summary>
[System.Serializable]
public class ShopTab
{
    /// <summary>
    /// Shown upper-cased on the tab button; a null tab or an empty name shows as TAB followed by
    /// its one-based position.
    /// </summary>
    public string name = "SUPPLIES";
    public List<ShopEntry> entries = new List<ShopEntry>();
}

/// <summary>
/// TACTICAL SUPPLY DEPOT. Opened from the inventory's SHOP button; offers are put in a cart and
/// paid for at once with the profile's money, the goods going straight into the backpack.
/// </summary>
public class TacticalShopUI : NetworkBehaviour
{
    /// <summary>
    /// Static like the inventory flag: one local shop window per process.
    /// </summary>
    public static bool IsLocalOpen;

    [Header("Каталог магазина")]
    public List<ShopTab> tabs = new List<ShopTab>();

    /// <summary>
    /// One CartItem per distinct offer; adding the same ShopEntry again raises that line's quantity
    /// instead of adding a line.
    /// </summary>
    private List<CartItem> _cart = new List<CartItem>();
    /// <summary>
    /// Clamped to the tab count on every draw, so shrinking the tab list cannot leave it out of
    /// range.
    /// </summary>
    private int _activeTab;
    private Vector2 _offersScroll = Vector2.zero;
    private Vector2 _cartScroll = Vector2.zero;

    private string _notice = "";
    /// <summary>
    /// Time.time until which the notice is shown; ShowNotice sets it 3 seconds ahead, and the text
    /// disappears once that time passes.
    /// </summary>
    private float _noticeTimer;
    private bool _noticeIsError;

    private TacticalInventoryUI _inv;
    private PlayerSoundManager _soundManager;

    private GUIStyle _priceStyle;
    private GUIStyle _buyBtnStyle;
    private GUIStyle _tabStyle;
    private GUIStyle _tabActiveStyle;
    private bool _stylesInit;

    /// <summary>
    /// The layout is authored for this height and scaled to the screen, while the virtual width
    /// follows the screen's aspect ratio.
    /// </summary>
    private const float REFERENCE_HEIGHT = 1080f;

    private void Start()
    {
        // Both lookups are repeated in OnGUI, and the inventory one in Checkout too, whenever they
        // are still null.
        _inv = GetComponent<TacticalInventoryUI>();
        _soundManager = GetComponent<PlayerSoundManager>();
    }

    #region Prices & Cart

    private static int GetQuantity(ShopEntry e)
    {
        // A quantity of zero or less in the inspector still counts as one piece.
        return Mathf.Max(1, e.quantity);
    }

    /// <summary>
    /// Price of one offer: the manual price, or the item's base price per piece.
    /// </summary>
    private static int GetEntryPrice(ShopEntry e)
    {
        if (e == null) return 0;
        // With overrideAutoPrice the manual price covers the whole offer, whatever its quantity.
        // Otherwise it is the base price times the pieces, so 150 each with quantity 3 gives 450.
        if (e.overrideAutoPrice) return e.price;
        return e.itemData != null ? e.itemData.price * GetQuantity(e) : 0;
    }

    // A cart line counts how many times its offer was added.
    private static int GetLineCost(CartItem line) { return GetEntryPrice(line.entry) * line.quantity; }
    /// <summary>
    /// Pieces in a line are the offer's quantity times the number of times it was added, so a
    /// 3-piece offer added twice gives 6 items.
    /// </summary>
    private static int GetLineItemCount(CartItem line) { return GetQuantity(line.entry) * line.quantity; }

    /// <summary>
    /// Sums each line's offer price times its count; a 450 offer added twice plus a 200 offer added
    /// once totals 1100.
    /// </summary>
    private int GetCartTotal()
    {
        int total = 0;
        foreach (CartItem line in _cart) total += GetLineCost(line);
        return total;
    }

    private void AddToCart(int tabIndex, int itemIndex, ShopEntry entry)
    {
        // Lines are matched by the ShopEntry reference, not by tab or index; tabIndex and
        // itemIndex are stored only when the line is first created.
        CartItem existing = _cart.Find(c => c.entry == entry);
        if (existing != null)
        {
            existing.quantity++;
        }
        else
        {
            _cart.Add(new CartItem { tabIndex = tabIndex, itemIndex = itemIndex, quantity = 1, entry = entry });
        }
        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
    }

    // Takes one offer off the line; the line goes when none is left.
    private void RemoveFromCart(CartItem line)
    {
        line.quantity--;
        if (line.quantity <= 0) _cart.Remove(line);
        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Grab);
    }

    /// <summary>
    /// A new notice replaces the previous one and restarts its three-second window.
    /// </summary>
    private void ShowNotice(string text, bool isError)
    {
        _notice = text;
        _noticeIsError = isError;
        _noticeTimer = Time.time + 3f;
    }

    private void Checkout()
    {
        // Looked up again here because Checkout cannot place anything without the inventory.
        if (_inv == null) _inv = GetComponent<TacticalInventoryUI>();
        if (_cart.Count == 0) { ShowNotice("CART IS EMPTY.", true); return; }
        if (_inv == null) { ShowNotice("NO BACKPACK LINKED.", true); return; }

        int total = GetCartTotal();
        int funds = EconomyManager.Profile != null ? EconomyManager.Profile.totalMoney : 0;
        // With no profile the funds read 0, but the explicit null check is still needed, because
        // the fallback branch below writes to the profile directly.
        if (EconomyManager.Profile == null || funds < total)
        {
            ShowNotice($"INSUFFICIENT FUNDS: NEED ${total:N0}, HAVE ${funds:N0}", true);
            return;
        }

        // Every piece is made full (as the starter kit is) and placed largest first, which packs
        // the grid best. One piece that does not fit takes the whole order back out.
        List<InventoryItem> toPlace = new List<InventoryItem>();
        foreach (CartItem line in _cart)
        {
            ItemData d = line.entry != null ? line.entry.itemData : null;
            if (d == null) continue;
            int count = GetLineItemCount(line);
            for (int n = 0; n < count; n++)
            {
                // Items with a positive maxCapacity start at that capacity; items with zero or
                // less get 1.
                InventoryItem item = new InventoryItem(d, 0, 0, d.maxCapacity > 0 ? d.maxCapacity : 1);
                item.isInspected = true;
                // If the constructor gives the item a magazine, that magazine is flagged too.
                if (item.attachedMagazine != null) item.attachedMagazine.isInspected = true;
                toPlace.Add(item);
            }
        }
        // Sorts by cell area, largest first, so a 2x4 item (8 cells) goes before a 1x2 one (2
        // cells). Equal areas keep no guaranteed order, because List.Sort is not stable.
        toPlace.Sort((a, b) => (b.data.gridWidth * b.data.gridHeight).CompareTo(a.data.gridWidth * a.data.gridHeight));

        List<InventoryItem> placed = new List<InventoryItem>();
        foreach (InventoryItem item in toPlace)
        {
            if (!_inv.TryAddExistingItem(item))
            {
                // On the first failure, every piece placed so far in this order is removed from
                // backpackItems, and the method returns before any money is taken.
                foreach (InventoryItem p in placed) _inv.backpackItems.Remove(p);
                ShowNotice("NO SPACE IN BACKPACK FOR THE FULL ORDER!", true);
                return;
            }
            placed.Add(item);
        }

        // With an EconomyManager present the charge goes through AddMoneyLocal; without one, the
        // profile is edited and saved directly, which relies on the profile null check above.
        if (EconomyManager.Instance != null)
        {
            EconomyManager.Instance.AddMoneyLocal(-total);
        }
        else
        {
            EconomyManager.Profile.totalMoney -= total;
            EconomyManager.SaveProfile();
        }

        // The debrief gets the order total once; the lifetime stats get one record per line, with
        // that line's piece count and cost.
        MatchDebriefManager.RegisterPurchase(total);
        foreach (CartItem line in _cart)
        {
            if (line.entry == null || line.entry.itemData == null) continue;
            PlayerStatsManager.RecordPurchase(line.entry.itemData.itemName, GetLineItemCount(line), GetLineCost(line));
        }

        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Buy);

        // Read before Clear; it counts the pieces actually placed, not the cart lines.
        int bought = placed.Count;
        _cart.Clear();
        ShowNotice($"ORDER DELIVERED: {bought} ITEM(S) FOR ${total:N0}", false);
    }

    private void GoBack()
    {
        // Hands control back to the inventory window, as the workbench does.
        IsLocalOpen = false;
        TacticalInventoryUI.IsLocalOpen = true;
    }

    #endregion

    #region Styles & Helpers

    /// <summary>
    /// Built once, on the first OnGUI pass; _inv must already be found, since every texture comes
    /// from its MakeTex and MakeBorderTex.
    /// </summary>
    private void InitStyles()
    {
        if (_stylesInit) return;

        Color gold = new Color(1f, 0.78f, 0.2f, 1f);
        Color khaki = new Color(0.92f, 0.82f, 0.55f, 1f);

        _priceStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, normal = { textColor = gold }, alignment = TextAnchor.MiddleRight, clipping = TextClipping.Overflow };

        _buyBtnStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = _inv.MakeTex(2, 2, gold), textColor = Color.black },
            hover = { background = _inv.MakeTex(2, 2, Color.white), textColor = Color.black },
            active = { background = _inv.MakeTex(2, 2, new Color(0.7f, 0.5f, 0.12f, 1f)), textColor = Color.black },
            fontSize = 18,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        _tabStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = _inv.MakeBorderTex(8, 8, new Color(0.24f, 0.38f, 0.24f, 0.75f), new Color(0.04f, 0.07f, 0.04f, 0.9f)), textColor = new Color(0.7f, 0.8f, 0.7f, 0.95f) },
            hover = { background = _inv.MakeBorderTex(8, 8, gold, new Color(0.14f, 0.22f, 0.14f, 0.95f)), textColor = khaki },
            active = { background = _inv.MakeTex(2, 2, gold), textColor = Color.black },
            border = new RectOffset(2, 2, 2, 2),
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };

        // Copies _tabStyle and swaps only the normal and hover looks; active, border, font size
        // and alignment are inherited.
        _tabActiveStyle = new GUIStyle(_tabStyle)
        {
            normal = { background = _inv.MakeBorderTex(8, 8, new Color(0.2f, 0.88f, 0.35f, 0.85f), new Color(0.06f, 0.18f, 0.08f, 0.95f)), textColor = new Color(0.35f, 0.92f, 0.45f, 1f) },
            hover = { background = _inv.MakeBorderTex(8, 8, Color.white, new Color(0.1f, 0.25f, 0.12f, 1f)), textColor = Color.white }
        };

        _stylesInit = true;
    }

    #endregion

    private void OnGUI()
    {
        // Only the spawned owner's copy draws, and only while the window is open, so other
        // players' copies of this component draw nothing.
        if (!IsSpawned || !IsOwner || !IsLocalOpen) return;
        if (_inv == null) _inv = GetComponent<TacticalInventoryUI>();
        if (_soundManager == null) _soundManager = GetComponent<PlayerSoundManager>();

        InitStyles();
        GUI.color = Color.white;
        GUI.contentColor = Color.white;

        // A 1280x720 screen gives scale 0.667 and a virtual width of 1920, while 2560x1080 gives
        // scale 1 and a width of 2560; wider screens get more room, not larger text.
        float scaleFactor = Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scaleFactor, scaleFactor, 1f));
        float vW = Screen.width / scaleFactor;
        float vH = REFERENCE_HEIGHT;

        // Dimmed backdrop and the centred depot window.
        _inv.DrawBorderedBox(new Rect(0, 0, vW, vH), Color.clear, new Color(0.02f, 0.03f, 0.02f, 0.88f));
        // The panel width is capped at 1500, keeping 35 free on each side of narrow canvases; the
        // height is fixed at 880, which leaves 100 above and below.
        float panelW = Mathf.Min(1500f, vW - 70f);
        float panelH = 880f;
        float pX = (vW - panelW) * 0.5f;
        float pY = (vH - panelH) * 0.5f;
        _inv.DrawBorderedBox(new Rect(pX, pY, panelW, panelH), new Color(0.24f, 0.38f, 0.24f, 0.95f), new Color(0.04f, 0.06f, 0.04f, 0.94f), 2f);

        // Header row: title, funds, BACK.
        int funds = EconomyManager.Profile != null ? EconomyManager.Profile.totalMoney : 0;
        // BACK is only noted here and acted on after both columns are drawn, so the rest of this
        // frame's GUI still runs with the shop open.
        bool goBack = false;
        GUILayout.BeginArea(new Rect(pX + 24f, pY + 16f, panelW - 48f, 36f));
        GUILayout.BeginHorizontal();
        GUILayout.Label("TACTICAL SUPPLY DEPOT // REQUISITION", _inv._titleGoldStyle, GUILayout.Width(620f));
        GUILayout.FlexibleSpace();
        GUILayout.Label($"FUNDS: <color=#5CD65C>${funds:N0}</color>", _inv._headerKhakiStyle, GUILayout.Width(220f), GUILayout.Height(34f));
        GUILayout.Space(8f);
        if (_inv.DrawBtn(GUILayoutUtility.GetRect(100f, 34f), "BACK", _inv._btnStyle, "btn_shop_back")) goBack = true;
        GUILayout.EndHorizontal();
        GUILayout.EndArea();

        _inv.DrawBorderedBox(new Rect(pX + 24f, pY + 58f, panelW - 48f, 2f), new Color(0.24f, 0.38f, 0.24f, 0.6f), Color.clear, 1f);

        // The cart keeps a fixed 520 width and the offers column takes the rest after the 24
        // margins; panelW 1500 gives offers 1500 - 48 - 520 - 24 = 908.
        float cartW = 520f;
        float offersW = panelW - 48f - cartW - 24f;
        float offersX = pX + 24f;
        float cartX = offersX + offersW + 24f;
        float bodyY = pY + 72f;
        float bodyBottom = pY + panelH - 24f;

        DrawOffersColumn(offersX, bodyY, offersW, bodyBottom - bodyY);
        DrawCartColumn(cartX, bodyY, cartW, bodyBottom - bodyY);

        if (goBack) GoBack();
    }

    private void DrawOffersColumn(float x, float y, float w, float h)
    {
        // With no tabs only a message is drawn, which also keeps the Clamp below from getting an
        // upper bound of -1.
        if (tabs == null || tabs.Count == 0)
        {
            GUI.Label(new Rect(x, y + 10f, w, 24f), "NO SUPPLY CATALOGUE AVAILABLE.", _inv._textDimStyle);
            return;
        }
        _activeTab = Mathf.Clamp(_activeTab, 0, tabs.Count - 1);

        // Tab buttons
        float tabGap = 8f;
        // Tabs share the width left after the gaps, each at most 200. With w 908, 3 tabs get
        // min(200, 297.3) = 200, while 6 tabs get (908 - 40) / 6 = 144.7.
        float tabW = Mathf.Min(200f, (w - tabGap * (tabs.Count - 1)) / tabs.Count);
        for (int t = 0; t < tabs.Count; t++)
        {
            string tabName = tabs[t] != null && !string.IsNullOrEmpty(tabs[t].name) ? tabs[t].name.ToUpper() : "TAB " + (t + 1);
            Rect tabRect = new Rect(x + t * (tabW + tabGap), y, tabW, 32f);
            if (_inv.DrawBtn(tabRect, tabName, t == _activeTab ? _tabActiveStyle : _tabStyle, "btn_shop_tab_" + t))
            {
                // Switching to another tab resets the list scroll; clicking the tab that is
                // already active keeps it.
                if (_activeTab != t) _offersScroll = Vector2.zero;
                _activeTab = t;
            }
        }

        GUI.Label(new Rect(x, y + 44f, w, 18f), "// AVAILABLE SUPPLIES", _inv._slotHeaderStyle);

        ShopTab tab = tabs[_activeTab];
        // A null tab or a null entry list draws as an empty list instead of throwing.
        List<ShopEntry> entries = tab != null && tab.entries != null ? tab.entries : new List<ShopEntry>();

        float listY = y + 66f;
        float listH = h - 66f;
        Rect listRect = new Rect(x, listY, w, listH);
        _inv.DrawBorderedBox(listRect, new Color(0.24f, 0.38f, 0.24f, 0.8f), new Color(0.03f, 0.05f, 0.03f, 0.75f), 1f);

        float rowH = 84f;
        float rowGap = 8f;
        // The content is at least as tall as the view, otherwise 92 per entry plus 8; 10 entries
        // need 928.
        float contentH = Mathf.Max(listH - 4f, entries.Count * (rowH + rowGap) + 8f);
        float innerW = w - 24f;
        _offersScroll = GUI.BeginScrollView(new Rect(x + 2f, listY + 2f, w - 4f, listH - 4f), _offersScroll, new Rect(0, 0, innerW, contentH));

        float rowY = 8f;
        for (int i = 0; i < entries.Count; i++)
        {
            ShopEntry e = entries[i];
            // Skipped entries leave no visible gap, because rowY advances only for drawn rows, but
            // contentH above still counts them.
            if (e == null || e.itemData == null) continue;
            Rect row = new Rect(8f, rowY, innerW - 16f, rowH);
            _inv.DrawBorderedBox(row, new Color(0.18f, 0.28f, 0.18f, 0.8f), new Color(0.06f, 0.09f, 0.06f, 0.9f), 1f);

            Rect iconRect = new Rect(row.x + 8f, row.y + 8f, rowH - 16f, rowH - 16f);
            _inv.DrawBorderedBox(iconRect, new Color(1f, 0.78f, 0.2f, 0.6f), new Color(0.1f, 0.15f, 0.1f, 0.92f), 1f);
            if (e.itemData.icon != null) GUI.DrawTexture(new Rect(iconRect.x + 4f, iconRect.y + 4f, iconRect.width - 8f, iconRect.height - 8f), e.itemData.icon, ScaleMode.ScaleToFit);

            float textX = iconRect.x + iconRect.width + 14f;
            // 260 is kept free on the right for the price label and the ADD button.
            float textW = row.width - (textX - row.x) - 260f;
            GUI.Label(new Rect(textX, row.y + 10f, textW, 22f), e.itemData.itemName.ToUpper(), _inv._headerKhakiStyle);
            string info = $"{e.itemData.type.ToString().ToUpper()}  •  {e.itemData.gridWidth}x{e.itemData.gridHeight} CELLS  •  x{GetQuantity(e)}";
            GUI.Label(new Rect(textX, row.y + 40f, textW, 20f), info, _inv._textDimStyle);

            GUI.Label(new Rect(row.x + row.width - 250f, row.y + 26f, 130f, 30f), $"${GetEntryPrice(e):N0}", _priceStyle);
            if (_inv.DrawBtn(new Rect(row.x + row.width - 108f, row.y + 24f, 96f, 36f), "ADD", _inv._btnStyle, "btn_shop_add_" + _activeTab + "_" + i))
            {
                // Passes the row's own index i, which also counts skipped null entries, so it
                // lines up with the entries list.
                AddToCart(_activeTab, i, e);
            }
            rowY += rowH + rowGap;
        }
        GUI.EndScrollView();
    }

    private void DrawCartColumn(float x, float y, float w, float h)
    {
        _inv.DrawBorderedBox(new Rect(x, y, w, h), new Color(0.24f, 0.38f, 0.24f, 0.95f), new Color(0.04f, 0.06f, 0.04f, 0.92f), 2f);
        GUI.Label(new Rect(x + 16f, y + 10f, w - 32f, 18f), "// REQUISITION CART", _inv._slotHeaderStyle);

        // Footer: totals, notice line and CHECKOUT, bottom up.
        float footerH = 200f;
        float listY = y + 34f;
        // The list takes what the 34-high header and the 200-high footer leave; a body height of
        // 784 gives 550.
        float listH = h - 34f - footerH;
        Rect listRect = new Rect(x + 12f, listY, w - 24f, listH);
        _inv.DrawBorderedBox(listRect, new Color(0.18f, 0.28f, 0.18f, 0.55f), new Color(0.03f, 0.05f, 0.03f, 0.75f), 1f);

        if (_cart.Count == 0)
        {
            GUI.Label(new Rect(listRect.x + 14f, listRect.y + 12f, listRect.width - 28f, 22f), "CART EMPTY // PICK SUPPLIES ON THE LEFT", _inv._textDimStyle);
        }
        else
        {
            float rowH = 58f;
            float rowGap = 6f;
            float innerW = listRect.width - 20f;
            // Same sizing rule as the offers list at 64 per line, so 5 cart lines need 326.
            float contentH = Mathf.Max(listH - 4f, _cart.Count * (rowH + rowGap) + 6f);
            _cartScroll = GUI.BeginScrollView(new Rect(listRect.x + 2f, listRect.y + 2f, listRect.width - 4f, listH - 4f), _cartScroll, new Rect(0, 0, innerW, contentH));
            CartItem toRemove = null;
            float rowY = 6f;
            for (int i = 0; i < _cart.Count; i++)
            {
                CartItem line = _cart[i];
                Rect row = new Rect(6f, rowY, innerW - 12f, rowH);
                _inv.DrawBorderedBox(row, new Color(0.18f, 0.28f, 0.18f, 0.8f), new Color(0.06f, 0.09f, 0.06f, 0.9f), 1f);
                string itemName = line.entry != null && line.entry.itemData != null ? line.entry.itemData.itemName.ToUpper() : "UNKNOWN";
                GUI.Label(new Rect(row.x + 10f, row.y + 6f, row.width - 130f, 22f), $"{itemName}  <color=#FFD700>x{line.quantity}</color>", _inv._textLightStyle);
                GUI.Label(new Rect(row.x + 10f, row.y + 30f, row.width - 130f, 20f), $"{GetLineItemCount(line)} PCS  •  ${GetLineCost(line):N0}", _inv._textDimStyle);
                // REMOVE takes one off this line's count rather than dropping the whole line.
                if (_inv.DrawBtn(new Rect(row.x + row.width - 108f, row.y + 12f, 98f, 34f), "REMOVE", _inv._btnStyle, "btn_shop_remove_" + i))
                {
                    toRemove = line;
                }
                rowY += rowH + rowGap;
            }
            GUI.EndScrollView();
            // The list is changed after drawing it, so every row of this pass stays in place.
            if (toRemove != null) RemoveFromCart(toRemove);
        }

        // Recomputed after any removal made this frame, so the total already reflects the click.
        int total = GetCartTotal();
        // fy starts 12 below the list; the total, the notice box and the 50-high button sit at 26,
        // 84 and 128 below it, ending 190 into the 200-high footer.
        float fy = listY + listH + 12f;
        GUI.Label(new Rect(x + 16f, fy + 26f, w - 32f, 24f), $"TOTAL: <color=#FFD700>${total:N0}</color>", _inv._headerKhakiStyle);

        Rect noticeBox = new Rect(x + 12f, fy + 84f, w - 24f, 32f);
        _inv.DrawBorderedBox(noticeBox, new Color(0.24f, 0.38f, 0.24f, 0.8f), new Color(0.05f, 0.07f, 0.05f, 0.85f), 1f);
        // The box is always drawn, and the notice text inside it shows only until its timer runs
        // out.
        if (Time.time < _noticeTimer)
        {
            string hex = _noticeIsError ? "#FF4444" : "#5CD65C";
            GUI.Label(new Rect(noticeBox.x + 12f, noticeBox.y + 6f, noticeBox.width - 24f, 22f), $"<color={hex}>>> {_notice}</color>", _inv._textLightStyle);
        }

        // Every outcome of Checkout, success or failure, is reported through ShowNotice in the box
        // above.
        if (_inv.DrawBtn(new Rect(x + 12f, fy + 128f, w - 24f, 50f), "CHECKOUT", _buyBtnStyle, "btn_shop_checkout"))
        {
            Checkout();
        }
    }
}
