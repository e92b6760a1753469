/*
 * Gives a camera a low-resolution retro look drawn through IMGUI. RebuildRenderPipeline points the
 * camera at a point-filtered RenderTexture sized from targetHorizontalResolution and regenerates
 * four overlay textures from the Inspector values. OnGUI then stretches that buffer over the
 * screen and layers black crush, ordered dither, a pixel checker grid, a vignette and a thin
 * border on top. A static flag, persisted in PlayerPrefs by SetEffectEnabled, switches every
 * instance on or off. When the effect is off, the camera's target texture is cleared so it renders
 * to the screen again.
 */
using UnityEngine;

[ExecuteAlways]
[RequireComponent(typeof(Camera))]
public class RetroTerminalVisuals : MonoBehaviour
{
    /// <summary>
    /// Shared by all instances and reread from PlayerPrefs in Awake and OnEnable.
    /// </summary>
    public static bool IsEffectEnabled = true;

    [Header("--- 1. РАЗРЕШЕНИЕ РЕНДЕРА (PIXEL CRUNCH) ---")]
    [Range(240, 1920)] public int targetHorizontalResolution = 640;
    public bool lock16x9Aspect = true;

    [Header("--- 2. АППАРАТНЫЙ ДИЗЕРИНГ 90-х (BAYER MATRIX) ---")]
    [Range(0f, 1f)] public float ditherIntensity = 0.1f;
    [Range(1, 4)] public int ditherPixelScale = 1;

    [Header("--- 3. ГЛУБОКИЙ КОНТРАСТ И ЧЕРНЕНИЕ ТЕНЕЙ (BLACK CRUSH) ---")]
    [Range(0f, 0.5f)] public float blackCrush = 0f;
    [Range(0f, 0.5f)] public float contrastBoost = 0f;

    [Header("--- 4. СЕТКА КИНЕСКОПА И ОБЪЁМ (SHADOW MASK & VIGNETTE) ---")]
    [Range(0f, 0.6f)] public float phosphorGrid = 0.1f;
    [Range(0f, 0.8f)] public float vignetteDepth = 0.1f;

    private Camera _camera;
    /// <summary>
    /// The camera's render target while the effect is active; CleanupBuffer detaches, releases and
    /// destroys it.
    /// </summary>
    private RenderTexture _lowResBuffer;

    private Texture2D _bayerMatrixTex;
    private Texture2D _phosphorGridTex;
    private Texture2D _lensVignetteTex;
    private Texture2D _blackCrushTex; 
    
    /// <summary>
    /// Starting at -1 makes the first rebuild create the buffer.
    /// </summary>
    private int _cachedWidth = -1;
    private int _cachedHeight = -1;

    /// <summary>
    /// Saves the choice as 1 or 0 and applies it to the instances found in loaded scenes. On
    /// enable, RebuildRenderPipeline is called after enabled is set, because it returns early while
    /// the component is disabled.
    /// </summary>
    public static void SetEffectEnabled(bool isEnabled)
    {
        IsEffectEnabled = isEnabled;
        PlayerPrefs.SetInt("RetroVisualsEnabled", isEnabled ? 1 : 0);
        PlayerPrefs.Save();

        RetroTerminalVisuals[] allInstances = Object.FindObjectsByType<RetroTerminalVisuals>(FindObjectsSortMode.None);
        foreach (RetroTerminalVisuals instance in allInstances)
        {
            if (instance != null)
            {
                instance.enabled = isEnabled;
                if (!isEnabled)
                {
                    instance.CleanupBuffer();
                }
                else
                {
                    instance.RebuildRenderPipeline();
                }
            }
        }
    }

    private void Awake()
    {
        _camera = GetComponent<Camera>();
        
        // The effect is on by default when no preference has been saved.
        IsEffectEnabled = PlayerPrefs.GetInt("RetroVisualsEnabled", 1) == 1;

        if (!IsEffectEnabled)
        {
            CleanupBuffer();
            enabled = false;
            return;
        }

        RebuildRenderPipeline();
    }

    private void OnEnable()
    {
        IsEffectEnabled = PlayerPrefs.GetInt("RetroVisualsEnabled", 1) == 1;
        if (!IsEffectEnabled)
        {
            CleanupBuffer();
            enabled = false;
            return;
        }
        RebuildRenderPipeline();
    }

    private void OnDisable()
    {
        CleanupBuffer();
    }

    /// <summary>
    /// OnDisable frees only the buffer; destruction also frees the generated textures.
    /// </summary>
    private void OnDestroy()
    {
        CleanupBuffer();
        CleanupTextures();
    }

    /// <summary>
    /// Changing values in the Inspector rebuilds the buffer size and regenerates the overlay
    /// textures.
    /// </summary>
    private void OnValidate()
    {
        if (enabled && IsEffectEnabled)
        {
            RebuildRenderPipeline();
        }
    }

    public void RebuildRenderPipeline()
    {
        if (!enabled || !IsEffectEnabled) return;

        if (_camera == null) _camera = GetComponent<Camera>();

        // For example, width 640 with the lock gives 640×360 (640·0.5625). Without the lock, a
        // 1920×1200 screen gives 640×400.
        int w = Mathf.Max(160, targetHorizontalResolution);
        int h;

        if (lock16x9Aspect)
        {
            h = Mathf.RoundToInt(w * 0.5625f);
        }
        else
        {
            float screenAspect = (float)Screen.height / Mathf.Max(1, Screen.width);
            h = Mathf.RoundToInt(w * screenAspect);
        }

        // The buffer is recreated only when its size changes, but all four overlay textures are
        // regenerated on every call.
        if (_lowResBuffer == null || _cachedWidth != w || _cachedHeight != h)
        {
            CleanupBuffer();

            _lowResBuffer = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
            // Point filtering keeps the low-resolution pixels hard-edged when OnGUI stretches the
            // buffer to the screen.
            _lowResBuffer.filterMode = FilterMode.Point; 
            _lowResBuffer.useMipMap = false;
            _lowResBuffer.wrapMode = TextureWrapMode.Clamp;
            _lowResBuffer.Create();

            _cachedWidth = w;
            _cachedHeight = h;
        }

        if (_camera != null && _camera.targetTexture != _lowResBuffer)
        {
            _camera.targetTexture = _lowResBuffer;
        }

        GenerateBayerDitherMatrix();
        GeneratePhosphorGridTexture();
        GenerateVignetteTexture();
        GenerateBlackCrushTexture();
    }

    public void CleanupBuffer()
    {
        // The camera is detached before the buffer is released, so it no longer targets a
        // destroyed texture.
        if (_camera != null && _camera.targetTexture == _lowResBuffer)
        {
            _camera.targetTexture = null;
        }
        if (_lowResBuffer != null)
        {
            _lowResBuffer.Release();
            // DestroyImmediate also works in edit mode, where ExecuteAlways runs this code.
            DestroyImmediate(_lowResBuffer);
            _lowResBuffer = null;
        }
    }

    private void CleanupTextures()
    {
        if (_bayerMatrixTex != null) DestroyImmediate(_bayerMatrixTex);
        if (_phosphorGridTex != null) DestroyImmediate(_phosphorGridTex);
        if (_lensVignetteTex != null) DestroyImmediate(_lensVignetteTex);
        if (_blackCrushTex != null) DestroyImmediate(_blackCrushTex);
    }

    private void GenerateBayerDitherMatrix()
    {
        if (_bayerMatrixTex != null) DestroyImmediate(_bayerMatrixTex);

        _bayerMatrixTex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        _bayerMatrixTex.filterMode = FilterMode.Point;
        _bayerMatrixTex.wrapMode = TextureWrapMode.Repeat;

        float[] bayer = new float[]
        {
             0.0f,  8.0f,  2.0f, 10.0f,
            12.0f,  4.0f, 14.0f,  6.0f, 
             3.0f, 11.0f,  1.0f,  9.0f,
            15.0f,  7.0f, 13.0f,  5.0f
        };

        Color[] pixels = new Color[16];
        for (int i = 0; i < 16; i++)
        {
            // Lower matrix values give darker cells. With ditherIntensity 0.1, value 0 gives alpha
            // 0.1 and value 15 gives (1−15/16)·0.1 = 0.00625.
            float a = (1.0f - (bayer[i] / 16.0f)) * ditherIntensity;
            pixels[i] = new Color(0f, 0f, 0f, a);
        }
        _bayerMatrixTex.SetPixels(pixels);
        _bayerMatrixTex.Apply();
    }

    private void GeneratePhosphorGridTexture()
    {
        if (_phosphorGridTex != null) DestroyImmediate(_phosphorGridTex);

        _phosphorGridTex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        _phosphorGridTex.filterMode = FilterMode.Point;
        _phosphorGridTex.wrapMode = TextureWrapMode.Repeat;

        // Two diagonal texels are darkened and two left clear, forming a checker pattern.
        Color opaqueLine = new Color(0f, 0f, 0f, phosphorGrid);
        Color transparent = Color.clear;

        Color[] pixels = new Color[]
        {
            transparent, opaqueLine,
            opaqueLine, transparent
        };

        _phosphorGridTex.SetPixels(pixels);
        _phosphorGridTex.Apply();
    }

    private void GenerateVignetteTexture()
    {
        if (_lensVignetteTex != null) DestroyImmediate(_lensVignetteTex);

        int size = 256;
        _lensVignetteTex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        _lensVignetteTex.filterMode = FilterMode.Bilinear;
        _lensVignetteTex.wrapMode = TextureWrapMode.Clamp;

        Color[] pixels = new Color[size * size];
        Vector2 center = new Vector2(size * 0.5f, size * 0.5f);
        // The distance from a corner to the centre, so d reaches 1 at the texture corners.
        float maxDistance = center.magnitude;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float d = Vector2.Distance(new Vector2(x, y), center) / maxDistance;
                // With vignetteDepth 0.1, a corner gets alpha 0.1 and an edge midpoint (d ≈ 0.71)
                // gets about 0.41·0.1 ≈ 0.04, while the centre stays clear.
                float alpha = Mathf.Pow(d, 2.6f) * vignetteDepth;
                pixels[y * size + x] = new Color(0f, 0f, 0f, Mathf.Clamp01(alpha));
            }
        }
        _lensVignetteTex.SetPixels(pixels);
        _lensVignetteTex.Apply();
    }

    private void GenerateBlackCrushTexture()
    {
        if (_blackCrushTex != null) DestroyImmediate(_blackCrushTex);

        _blackCrushTex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        _blackCrushTex.filterMode = FilterMode.Point;

        // A uniform black layer that darkens the whole screen equally by the blackCrush alpha.
        Color crush = new Color(0f, 0f, 0f, blackCrush);
        Color[] pixels = new Color[] { crush, crush, crush, crush };
        _blackCrushTex.SetPixels(pixels);
        _blackCrushTex.Apply();
    }

    private void Update()
    {
        if (!enabled || !IsEffectEnabled) return;

        // Without the lock the height follows the screen aspect, so a resolution change rebuilds
        // the buffer.
        if (!lock16x9Aspect && _cachedHeight != Mathf.RoundToInt(_cachedWidth * ((float)Screen.height / Mathf.Max(1, Screen.width))))
        {
            RebuildRenderPipeline();
        }

        // Reapplies the target texture every frame if it has been changed elsewhere.
        if (_camera != null && _camera.targetTexture != _lowResBuffer)
        {
            _camera.targetTexture = _lowResBuffer;
        }
    }

    private void OnGUI()
    {
        if (!enabled || !IsEffectEnabled || _lowResBuffer == null) return;

        // In IMGUI, lower depth draws on top, so this high value places the effect beneath OnGUI
        // elements with smaller depth.
        GUI.depth = 1500;
        float w = Screen.width;
        float h = Screen.height;
        Rect fullScreenRect = new Rect(0, 0, w, h);

        Color originalGUIColor = GUI.color;
        GUI.color = Color.white;
        // The buffer is drawn without alpha blending so it fully covers the screen; the overlays
        // after it blend on top in order.
        GUI.DrawTexture(fullScreenRect, _lowResBuffer, ScaleMode.StretchToFill, false);

        if (_blackCrushTex != null && blackCrush > 0.001f)
        {
            GUI.color = Color.white;
            GUI.DrawTexture(fullScreenRect, _blackCrushTex, ScaleMode.StretchToFill, true);
        }

        if (_bayerMatrixTex != null && ditherIntensity > 0.001f)
        {
            GUI.color = Color.white;
            // With texture coordinates of w/(4·scale) repeats of the 4-texel matrix, each dither
            // cell covers scale×scale screen pixels.
            float tileW = (w / 4f) / Mathf.Max(1, ditherPixelScale);
            float tileH = (h / 4f) / Mathf.Max(1, ditherPixelScale);
            GUI.DrawTextureWithTexCoords(fullScreenRect, _bayerMatrixTex, new Rect(0f, 0f, tileW, tileH));
        }

        if (_phosphorGridTex != null && phosphorGrid > 0.01f)
        {
            GUI.color = Color.white;
            // Half the screen size in repeats of the 2-texel texture maps one texel to each screen
            // pixel, giving a per-pixel checker.
            float texCoordW = w * 0.5f; 
            float texCoordH = h * 0.5f;
            GUI.DrawTextureWithTexCoords(fullScreenRect, _phosphorGridTex, new Rect(0f, 0f, texCoordW, texCoordH));
        }

        if (_lensVignetteTex != null && vignetteDepth > 0.01f)
        {
            GUI.color = Color.white;
            GUI.DrawTexture(fullScreenRect, _lensVignetteTex, ScaleMode.StretchToFill, true);
        }

        DrawTerminalBezel(w, h);
        GUI.color = originalGUIColor;
    }

    private void DrawTerminalBezel(float w, float h)
    {
        // A 2-pixel, nearly opaque dark-green frame drawn with the white texture tinted by
        // GUI.color; the colour is restored afterwards.
        Color bezelColor = new Color(0.020f, 0.040f, 0.020f, 0.95f); 
        float borderWidth = 2f;

        Color originalGUIColor = GUI.color;
        GUI.color = bezelColor;

        GUI.DrawTexture(new Rect(0, 0, w, borderWidth), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(0, h - borderWidth, w, borderWidth), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(0, 0, borderWidth, h), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(w - borderWidth, 0, borderWidth, h), Texture2D.whiteTexture);

        GUI.color = originalGUIColor;
    }
}
