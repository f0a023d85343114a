/*
 * Builds FarmHand's UI as one chain: a screen overlay canvas is the root, bare rects hang under
 * it, and images and labels are rects placed by one top-left rule with a component added on top.
 * Images and labels start out ignoring the pointer. Only a graphic handed to Clickable turns into
 * a button that reacts to hover and clicks.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FarmHand
{
    // Builders for FarmHand's own UI: rects placed from the parent's top left, raw images, text in the
    // game's font, and clickable graphics.
    internal static class UiKit
    {
        /// A screen overlay drawn in sorting order, scaled with the screen's height from 1920 x 1080.
        public static Canvas Canvas(string name, Transform parent, int sortingOrder)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.pixelPerfect = true;
            canvas.sortingOrder = sortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Weight 1 means only the height counts: on a 2560 x 1440 screen the scale factor is
            // 1440 / 1080 ≈ 1.33, whatever the width.
            scaler.matchWidthOrHeight = 1f;
            // Without a raycaster on the canvas, buttons and drag handles under it never get
            // pointer events.
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        public static RectTransform Rect(string name, Transform parent)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // worldPositionStays false keeps the rect's local values, so the parent's world
            // transform doesn't shift it.
            rect.SetParent(parent, false);
            return rect;
        }

        /// x and y are measured from the parent's top left corner, y downwards.
        public static void Place(RectTransform rect, float x, float y, float w, float h)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            // Up is positive for a top-left pivot, so y is negated: x 16, y 42 puts the corner 16
            // right of and 42 below the parent's top left.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
        }

        public static RawImage Raw(string name, Transform parent, float x, float y, float w, float h, bool raycast = false)
        {
            var rect = Rect(name, parent);
            Place(rect, x, y, w, h);
            var image = rect.gameObject.AddComponent<RawImage>();
            image.raycastTarget = raycast;
            return image;
        }

        public static TextMeshProUGUI Text(string name, Transform parent, float x, float y, float w, float h,
            float size, TextAlignmentOptions align, Color color)
        {
            var rect = Rect(name, parent);
            Place(rect, x, y, w, h);
            var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            GameFont.Apply(text);
            text.fontSize = size;
            text.alignment = align;
            text.color = color;
            text.richText = true;
            // A label catching raycasts would take the clicks meant for a button under it.
            text.raycastTarget = false;
            return text;
        }

        /// The graphic becomes a button tinted 'normal', and 'highlighted' under the pointer.
        public static Button Clickable(Graphic graphic, Action onClick, Color normal, Color highlighted)
        {
            graphic.raycastTarget = true;
            var button = graphic.gameObject.AddComponent<Button>();
            button.targetGraphic = graphic;
            ColorBlock colors = button.colors;
            colors.normalColor = normal;
            // Pressing uses the highlight tint as well, so a click doesn't flash the button's
            // default pressed colour.
            colors.highlightedColor = colors.pressedColor = highlighted;
            button.colors = colors;
            // onClick takes a UnityAction, so the Action is wrapped in a lambda.
            button.onClick.AddListener(() => onClick());
            return button;
        }
    }
}
