using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DashboardAlarms
{
    // The alarm windows live in IMGUI, which uGUI knows nothing about. So each
    // alarm window gets a transparent uGUI Image blocker parked over exactly
    // its region: the EventSystem raycasts hit the Image, so clicks on the
    // window don't reach the game UI beneath it.
    public static class InputBlocker
    {
        private static readonly List<RectTransform> blockers = new List<RectTransform>();
        private static Canvas canvas;

        /// <summary>
        /// Rect i is matched to blocker i. Missing blockers are created, and any beyond the rect
        /// count are hidden.
        /// </summary>
        public static void Sync(IList<Rect> guiRects, float scale)
        {
            // Until the game UI exists there is no canvas to attach to, so nothing is blocked.
            if (!EnsureCanvas()) return;

            for (int i = 0; i < guiRects.Count; i++)
            {
                RectTransform rt = i < blockers.Count ? blockers[i] : Create();
                // A destroyed blocker compares equal to null. Clearing the canvas makes the next
                // EnsureCanvas search for a live one.
                if (rt == null)
                {
                    // The owning scene unloaded out from under us (e.g. New Game).
                    blockers.Clear();
                    canvas = null;
                    return;
                }
                Place(rt, guiRects[i], scale);
            }

            // Hidden, not destroyed: the next window reuses them.
            for (int i = guiRects.Count; i < blockers.Count; i++)
                if (blockers[i] != null && blockers[i].gameObject.activeSelf)
                    blockers[i].gameObject.SetActive(false);
        }

        public static void HideAll()
        {
            foreach (RectTransform rt in blockers)
                if (rt != null && rt.gameObject.activeSelf) rt.gameObject.SetActive(false);
        }

        private static bool EnsureCanvas()
        {
            if (canvas != null) return true;
            // Blockers made on an earlier canvas are dropped so none are reused on the new one.
            blockers.Clear();

            UIGame uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            if (uiGame == null) return false;
            // Blockers go on the root canvas of the game UI.
            Canvas parentCanvas = uiGame.GetComponentInParent<Canvas>();
            canvas = parentCanvas != null ? parentCanvas.rootCanvas : null;
            return canvas != null;
        }

        private static RectTransform Create()
        {
            // Centre-anchored, so Place can position it in the canvas's local space.
            var go = new GameObject("dashboard-alarm-input-blocker",
                typeof(RectTransform), typeof(Image));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(canvas.transform, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);

            Image image = go.GetComponent<Image>();
            // Alpha 0 makes the image invisible, while raycastTarget still lets the EventSystem
            // hit it.
            image.color = new Color(0f, 0f, 0f, 0f);
            image.raycastTarget = true;

            blockers.Add(rt);
            return rt;
        }

        // `gui` is in GUI points from the top-left; `scale` is the IMGUI ->
        // physical-pixel factor the rect was captured under.
        private static void Place(RectTransform rt, Rect gui, float scale)
        {
            if (!rt.gameObject.activeSelf) rt.gameObject.SetActive(true);
            // As the last sibling it sits above the game's panels on this canvas, so it takes the
            // raycast first.
            rt.SetAsLastSibling();

            // Screen pixels (bottom-left origin) for the rect's two corners.
            Vector2 lo = new Vector2(gui.xMin * scale, Screen.height - gui.yMax * scale);
            Vector2 hi = new Vector2(gui.xMax * scale, Screen.height - gui.yMin * scale);

            RectTransform parent = (RectTransform)canvas.transform;
            // Screen-space overlay canvases convert without a camera; other modes need the canvas
            // camera.
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, lo, cam, out Vector2 loLocal);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, hi, cam, out Vector2 hiLocal);

            rt.localPosition = new Vector3((loLocal.x + hiLocal.x) / 2f, (loLocal.y + hiLocal.y) / 2f, 0f);
            // Abs keeps the size positive even if the canvas space flips an axis.
            rt.sizeDelta = new Vector2(Mathf.Abs(hiLocal.x - loLocal.x), Mathf.Abs(hiLocal.y - loLocal.y));
        }
    }
}
