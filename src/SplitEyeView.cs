/*
 * Splits the local player's screen into their own first-person view on the left and a second
 * camera's feed on the right, drawn as HUD images over the existing output. Open looks for the
 * largest screen-space RawImage that shows the gameplay camera's texture and builds the view over
 * it; when the camera draws straight to the screen, it halves the camera's viewport instead. The
 * second camera renders into an owned RenderTexture at a throttled rate as Follow moves it.
 * Render-pipeline callbacks show the owner's full body and hide the first-person arms only while
 * that camera renders. Dispose undoes the viewport change, the hooks and the created objects.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace PrzedmiotyKompanii;

/// <summary>Shows the player's own view and a detached eye's feed side by side.</summary>
internal sealed class SplitEyeView
{
    /// <summary>
    /// Renderer state saved before the eye camera draws and put back after it; since this is a
    /// struct, each change must be written back into the array.
    /// </summary>
    private struct BodyVisibility
    {
        internal SkinnedMeshRenderer Renderer;
        internal ShadowCastingMode Shadows;
        internal bool Enabled;
        internal bool Hidden;
    }

    /// <summary>
    /// source is the player's gameplay camera; camera is the created second camera, which renders
    /// only into feed.
    /// </summary>
    private readonly Camera source, camera;
    private readonly RenderTexture feed;
    private readonly GameObject panel;
    private readonly RawImage output, ownPanel;
    /// <summary>
    /// Viewport of the source camera before any halving, restored on Dispose when the fallback path
    /// shrank it.
    /// </summary>
    private readonly Rect oldViewport;
    private readonly BodyVisibility[] body;
    private readonly SkinnedMeshRenderer arms;
    /// <summary>
    /// Screen size when opened; Matches turns false once it changes, because the feed size and
    /// aspect were derived from it.
    /// </summary>
    private readonly int screenWidth, screenHeight;
    /// <summary>
    /// renderingOwner marks that body state is saved and overridden; hiddenArms records whether
    /// this code turned the arms off.
    /// </summary>
    private bool renderingOwner, hiddenArms;
    private float nextRender;

    internal static RawImage FindOutput(Camera camera)
    {
        // Without a target texture the camera draws straight to the screen, so no HUD image can
        // carry its output.
        if (!camera || !camera.targetTexture) return null;
        RawImage output = null;
        float area = 0f;
        foreach (var image in Object.FindObjectsByType<RawImage>(FindObjectsSortMode.None))
        {
            // Skips inactive images, images showing another texture, and world-space canvases,
            // which are not a flat screen overlay.
            if (!image.isActiveAndEnabled || image.texture != camera.targetTexture || !image.canvas ||
                image.canvas.renderMode == RenderMode.WorldSpace)
                continue;
            Rect r = image.rectTransform.rect;
            float value = r.width * r.height;
            // Keeps the largest-area match, so a small preview of the same texture loses to the
            // full-screen one.
            if (value <= area) continue;
            area = value;
            output = image;
        }
        return output;
    }

    internal static SplitEyeView Open(PlayerControllerB player)
    {
        Camera source = player.gameplayCamera;
        RawImage output = FindOutput(source);
        // Returns null only when the camera renders into a texture that no visible HUD image
        // shows; a camera that draws to the screen goes on with a null output and takes the
        // viewport-halving path.
        return !output && source.targetTexture ? null : new SplitEyeView(player, source, output);
    }

    // The HUD scaler owns the output's aspect, position, scale, and render order.
    // Use that container-local geometry instead of the already-scaled world rectangle.
    internal static void OverlayOutput(RectTransform container, RawImage output)
    {
        RectTransform source = output.rectTransform;
        container.SetParent(source.parent, false);
        // The next sibling index draws the container after the output, and so on top of it.
        container.SetSiblingIndex(source.GetSiblingIndex() + 1);
        container.anchorMin = source.anchorMin;
        container.anchorMax = source.anchorMax;
        container.pivot = source.pivot;
        container.sizeDelta = source.sizeDelta;
        container.anchoredPosition3D = source.anchoredPosition3D;
        container.localRotation = source.localRotation;
        container.localScale = source.localScale;
        container.gameObject.layer = output.gameObject.layer;
    }

    private SplitEyeView(
        PlayerControllerB player,
        Camera source,
        RawImage output)
    {
        this.source = source;
        this.output = output;
        oldViewport = source.rect;
        screenWidth = Screen.width;
        screenHeight = Screen.height;

        body = new[]
        {
            new BodyVisibility { Renderer = player.thisPlayerModel },
            new BodyVisibility { Renderer = player.thisPlayerModelLOD1 },
            new BodyVisibility { Renderer = player.thisPlayerModelLOD2 }
        };
        arms = player.thisPlayerModelArms;

        // Aspect of one half of the screen, with the height floored at 1 so it never divides by
        // zero; at 1920x1080 it is 960 / 1080 ≈ 0.889.
        float halfAspect = screenWidth * 0.5f / Mathf.Max(1f, screenHeight);
        // At a 1080 screen height, 1080 × 0.52 gives 562, clamped to 540; the width is then
        // round(540 × 0.889) = 480, which lies inside 120 to 768.
        int feedHeight = Mathf.Clamp(Mathf.RoundToInt(screenHeight * 0.52f), 240, 540);
        int feedWidth = Mathf.Clamp(Mathf.RoundToInt(feedHeight * halfAspect), 120, 768);
        feed = new RenderTexture(feedWidth, feedHeight, 24, RenderTextureFormat.ARGB32)
        {
            name = "Split Eye feed",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        feed.Create();

        var second = new GameObject("Split Eye camera");
        camera = second.AddComponent<Camera>();
        // Starts from the gameplay camera's settings, then stays disabled until Follow enables it,
        // renders full-frame into the feed, and uses the half-screen aspect instead of the copied
        // projection.
        camera.CopyFrom(source);
        camera.enabled = false;
        camera.targetTexture = feed;
        camera.rect = new Rect(0f, 0f, 1f, 1f);
        camera.ResetProjectionMatrix();
        camera.aspect = halfAspect;
        camera.nearClipPlane = 0.035f;
        camera.useOcclusionCulling = false;
        camera.allowDynamicResolution = false;

        // CopyFrom intentionally mirrors the active camera's mask. It can't
        // restore effect-only layers that masked the owner body, so put every
        // part of it back for this first-person feed.
        foreach (var part in body)
            if (part.Renderer) camera.cullingMask |= 1 << part.Renderer.gameObject.layer;

        // Reuses an existing HDRP camera data component or adds one, then copies the gameplay
        // camera's HDRP settings into it before the overrides below.
        HDAdditionalCameraData data = second.GetComponent<HDAdditionalCameraData>() ??
                                      second.AddComponent<HDAdditionalCameraData>();
        if (source.TryGetComponent(out HDAdditionalCameraData sourceData)) sourceData.CopyTo(data);
        // Anchor volumes to the eye we are actually rendering, and keep TAA/DLSS off.
        data.volumeAnchorOverride = camera.transform;
        data.antialiasing = HDAdditionalCameraData.AntialiasingMode.None;
        data.allowDynamicResolution = false;
        data.allowDeepLearningSuperSampling = false;

        // Both events fire for every camera, but the handlers act only for the eye camera, so the
        // owner's body appears in the feed and not in the player's own view.
        RenderPipelineManager.beginCameraRendering += ShowOwnerBody;
        RenderPipelineManager.endCameraRendering += RestoreOwnerBody;

        panel = new GameObject("Split Eye display", typeof(RectTransform));
        var layout = (RectTransform)panel.transform;
        // With a HUD output, the left half is a second image of the same texture; otherwise the
        // camera's viewport is halved and a screen overlay canvas holds the right-hand images.
        if (output)
        {
            OverlayOutput(layout, output);
            ownPanel = Image(layout, "Player view", Vector2.zero, new Vector2(0.5f, 1f),
                output.texture, output.color);
            ownPanel.material = output.material;
            // Samples the centre half of the output's UV width, so the half-width panel is cropped
            // rather than squashed; a full rect (0,0,1,1) gives x 0.25 and width 0.5.
            Rect uv = output.uvRect;
            float width = uv.width * 0.5f;
            ownPanel.uvRect = new Rect(uv.center.x - width * 0.5f, uv.y, width, uv.height);
        }
        else
        {
            // Keeps the viewport's left edge and height and halves its width, which leaves the
            // right half of the screen to the feed image.
            source.rect = new Rect(oldViewport.x, oldViewport.y, oldViewport.width * 0.5f,
                                   oldViewport.height);
            var canvas = panel.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = -100;
        }
        // This deliberately remains HUD imagery. HDRP receives no idea that two
        // eyes exist; the player's mind supplies the Wheatstone depth cue.
        Image(layout, "Detached eye view", new Vector2(0.5f, 0f), Vector2.one, feed, Color.white);
        // A 3-pixel-wide strip on the centre line, anchored over the full height, separates the
        // two halves.
        var divider = Image(layout, "View divider", new Vector2(0.5f, 0f), new Vector2(0.5f, 1f),
                            Texture2D.whiteTexture, new Color(0.11f, 0.14f, 0.16f, 1f));
        divider.rectTransform.sizeDelta = new Vector2(3f, 0f);
        // Crosshair marks sit at the centre of each half, at a quarter and at three quarters of
        // the width.
        AimMark(layout, 0.25f, new Color(0.77f, 0.85f, 0.82f, 0.67f));
        AimMark(layout, 0.75f, new Color(1f, 0.53f, 0.49f, 0.88f));
    }

    /// <summary>
    /// False when the gameplay camera changed, the screen was resized, or the HUD output was
    /// hidden, retargeted, or appeared or vanished compared with how this view was built.
    /// </summary>
    internal bool Matches(Camera current) => source == current
        && screenWidth == Screen.width && screenHeight == Screen.height
        && (output ? output.isActiveAndEnabled && output.texture == source.targetTexture
                   : !source.targetTexture);

    internal void Follow(Vector3 position, Quaternion rotation)
    {
        camera.transform.SetPositionAndRotation(position, rotation);
        camera.fieldOfView = source.fieldOfView;
        float now = Time.unscaledTime;
        // The camera renders only on calls at least 1/33 s apart, so with one call per frame the
        // feed updates at most about 33 times a second.
        camera.enabled = now >= nextRender;
        if (camera.enabled) nextRender = now + 1f / 33f;
    }

    private void ShowOwnerBody(ScriptableRenderContext context, Camera view)
    {
        // The flag keeps a second save from overwriting the first before it is restored.
        if (view != camera || renderingOwner) return;
        renderingOwner = true;
        for (int i = 0; i < body.Length; i++)
        {
            var part = body[i];
            var renderer = part.Renderer;
            if (renderer)
            {
                // Saves the current state for RestoreOwnerBody, then forces the part visible; a
                // part set to cast shadows only is switched so it also draws.
                part.Enabled = renderer.enabled;
                part.Hidden = renderer.forceRenderingOff;
                part.Shadows = renderer.shadowCastingMode;
                renderer.enabled = true;
                renderer.forceRenderingOff = false;
                if (part.Shadows == ShadowCastingMode.ShadowsOnly)
                    renderer.shadowCastingMode = ShadowCastingMode.On;
            }
            body[i] = part;
        }
        // Hides the arms only if they were visible, so the restore never shows arms that were
        // already hidden.
        hiddenArms = arms && !arms.forceRenderingOff;
        if (hiddenArms) arms.forceRenderingOff = true;
    }

    private void RestoreOwnerBody(ScriptableRenderContext context, Camera view)
    {
        if (view == camera) RestoreOwnerBody();
    }

    private void RestoreOwnerBody()
    {
        // Has nothing to undo unless ShowOwnerBody saved state, so Dispose can call it whether or
        // not a render is in progress.
        if (!renderingOwner) return;
        foreach (var part in body)
            if (part.Renderer)
            {
                part.Renderer.enabled = part.Enabled;
                part.Renderer.forceRenderingOff = part.Hidden;
                part.Renderer.shadowCastingMode = part.Shadows;
            }
        if (arms && hiddenArms) arms.forceRenderingOff = false;
        renderingOwner = false;
        hiddenArms = false;
    }

    internal void Dispose()
    {
        // Unhooks first so no new render overrides the body, then restores any state still
        // overridden.
        RenderPipelineManager.beginCameraRendering -= ShowOwnerBody;
        RenderPipelineManager.endCameraRendering -= RestoreOwnerBody;
        RestoreOwnerBody();
        // Only the fallback path, which creates no player panel, changed the viewport.
        if (!ownPanel && source) source.rect = oldViewport;
        if (camera)
        {
            camera.enabled = false;
            camera.targetTexture = null;
            Object.Destroy(camera.gameObject);
        }
        if (panel)
        {
            // Deactivated at once because Destroy takes effect only at the end of the frame.
            panel.SetActive(false);
            Object.Destroy(panel);
        }
        feed.Release();
        Object.Destroy(feed);
    }

    /// <summary>
    /// Creates a raw image that fills the anchor box from min to max, given as fractions of the
    /// parent, with zero offsets, on the parent's layer and without blocking raycasts.
    /// </summary>
    private static RawImage Image(RectTransform parent, string name, Vector2 min, Vector2 max,
                                  Texture texture, Color color)
    {
        var image = new GameObject(name, typeof(RectTransform)).AddComponent<RawImage>();
        image.gameObject.layer = parent.gameObject.layer;
        var transform = image.rectTransform;
        transform.SetParent(parent, false);
        transform.anchorMin = min;
        transform.anchorMax = max;
        transform.offsetMin = transform.offsetMax = Vector2.zero;
        image.texture = texture;
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Draws a 9-pixel cross of two 1-pixel lines, centred at fraction x of the width and at half
    /// the height.
    /// </summary>
    private static void AimMark(RectTransform parent, float x, Color color)
    {
        var anchor = new Vector2(x, 0.5f);
        var horizontal = Image(parent, "Aim mark horizontal", anchor, anchor,
                               Texture2D.whiteTexture, color);
        horizontal.rectTransform.sizeDelta = new Vector2(9f, 1f);
        var vertical = Image(parent, "Aim mark vertical", anchor, anchor,
                             Texture2D.whiteTexture, color);
        vertical.rectTransform.sizeDelta = new Vector2(1f, 9f);
    }
}
