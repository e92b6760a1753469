using UnityEngine;

/// <summary>
/// Full-screen loading overlay. It survives scene loads, so a screen shown before a reload stays up
/// until the new scene hides it; the copy the reloaded scene brings destroys itself.
/// </summary>
public class LoadingScreen : MonoBehaviour
{
    public static LoadingScreen Instance;

    private bool _visible = false;
    private string _text = "";

    private GUIStyle _textStyle;
    private GUIStyle _overlayStyle;

    private const float REFERENCE_HEIGHT = 1080f;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void Show(string text)
    {
        _text = text;
        _visible = true;
    }

    public void UpdateText(string text)
    {
        _text = text;
    }

    public void Hide()
    {
        _visible = false;
    }

    private void OnGUI()
    {
        if (!_visible) return;

        // Lowest depth: drawn over every other OnGUI and takes input first.
        GUI.depth = -1000;
        GUI.matrix = Matrix4x4.Scale(Vector3.one);

        float sw = Screen.width;
        float sh = Screen.height;
        float scale = sh / REFERENCE_HEIGHT;

        // Styles copy GUI.skin, which exists only inside OnGUI. The overlay texture is rebuilt if
        // a scene load took it.
        if (_textStyle == null || _overlayStyle.normal.background == null)
        {
            _textStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true, normal = { textColor = new Color(1f, 0.78f, 0.2f, 1f) } };
            _overlayStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.02f, 0.03f, 0.02f, 0.97f)) } };
        }
        _textStyle.fontSize = Mathf.Max(12, Mathf.RoundToInt(26f * scale));

        Color prev = GUI.color;
        GUI.color = Color.white;
        GUI.Box(new Rect(0, 0, sw, sh), "", _overlayStyle);

        // Olive rules above and below the status line, as in the terminal panels.
        float boxW = Mathf.Min(sw - 40f, 900f * scale);
        float boxH = 90f * scale;
        Rect box = new Rect((sw - boxW) * 0.5f, (sh - boxH) * 0.5f, boxW, boxH);
        GUI.color = new Color(0.24f, 0.38f, 0.24f, 0.95f);
        GUI.DrawTexture(new Rect(box.x, box.y, box.width, 2f), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(box.x, box.y + box.height - 2f, box.width, 2f), Texture2D.whiteTexture);
        GUI.color = Color.white;

        GUI.Label(box, _text, _textStyle);
        GUI.color = prev;
    }

    private Texture2D MakeTex(int width, int height, Color col)
    {
        Color[] pixels = new Color[width * height]; for (int i = 0; i < pixels.Length; i++) pixels[i] = col;
        Texture2D result = new Texture2D(width, height); result.SetPixels(pixels); result.Apply();
        return result;
    }
}
