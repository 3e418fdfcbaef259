/*
 * Fills one horizontal row with patient cards and sizes its scrolling strip. Setup clears the
 * content container, adds one fixed-size cell per patient, configures the layout group and scroll
 * view, then arms a frame countdown. LateUpdate counts down and, on the second frame, FixWidth
 * sets the content width from the card count and rebuilds layout. The countdown field is the only
 * state carried between these steps.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CategoryRowScript : MonoBehaviour
{
    public TextMeshProUGUI categoryTitle;
    public Transform contentParent;
    /// <summary>
    /// -1 means no width pass is pending; Setup sets it to 2.
    /// </summary>
    private int fixFrameCountdown = -1;

    private const float CARD_WIDTH = 210f;
    private const float CARD_HEIGHT = 250f;

    public void Setup(string title, List<Patient> patients, GameObject patientCellPrefab, MainScreenController controller)
    {
        if (categoryTitle != null) categoryTitle.text = title;

        if (contentParent == null) { Debug.LogError("[CategoryRow] contentParent null: " + title); return; }

        // Walks backwards and destroys at once so that childCount counts only the cards added
        // below.
        for (int i = contentParent.childCount - 1; i >= 0; i--)
            DestroyImmediate(contentParent.GetChild(i).gameObject);

        foreach (Patient p in patients)
        {
            GameObject cell = Instantiate(patientCellPrefab, contentParent);
            cell.GetComponent<PatientCellScript>().setupCell(p, false, controller);
            cell.transform.localScale = Vector3.one;
            // Each card gets a LayoutElement so the layout group sizes it to CARD_WIDTH by
            // CARD_HEIGHT.
            LayoutElement le = cell.GetComponent<LayoutElement>();
            if (le == null) le = cell.AddComponent<LayoutElement>();
            le.preferredWidth  = CARD_WIDTH;
            le.preferredHeight = CARD_HEIGHT;
            le.minWidth        = CARD_WIDTH;
        }

        HorizontalLayoutGroup hlg = contentParent.GetComponent<HorizontalLayoutGroup>();
        if (hlg != null)
        {
            // Widths come from each card's LayoutElement without stretching, so the row is exactly
            // as wide as its cards plus spacing.
            hlg.childControlWidth   = true;
            hlg.childControlHeight  = false;
            hlg.childForceExpandWidth  = false;
            hlg.childForceExpandHeight = true;
        }

        // The fitter is turned off because FixWidth sets the content width itself.
        ContentSizeFitter csf = contentParent.GetComponent<ContentSizeFitter>();
        if (csf != null) csf.enabled = false;

        ScrollRect sr = GetComponentInChildren<ScrollRect>();
        if (sr != null && sr.horizontal)
        {
            sr.movementType = ScrollRect.MovementType.Elastic; sr.elasticity = 0.5f; sr.inertia = true; sr.decelerationRate = 0.135f;
            RectTransform contentRT = contentParent.GetComponent<RectTransform>();
            sr.content = contentRT;

            // The content's parent is used as the viewport, unless it is the content itself.
            RectTransform viewportRT = contentParent.parent != null
                ? contentParent.parent.GetComponent<RectTransform>() : null;
            if (viewportRT != null && viewportRT != contentRT)
                sr.viewport = viewportRT;
            if (sr.viewport == sr.content)
                Debug.LogError("[CategoryRow] ScrollRect viewport == content — scroll will not clamp! Check CategoryRowPrefab wiring (content must be HContent, viewport HViewport).");

            if (viewportRT != null)
            {
                // Layout components on the viewport are disabled so they do not also size or place
                // the content.
                HorizontalLayoutGroup viewHLG = viewportRT.GetComponent<HorizontalLayoutGroup>();
                if (viewHLG != null) viewHLG.enabled = false;
                ContentSizeFitter viewCSF = viewportRT.GetComponent<ContentSizeFitter>();
                if (viewCSF != null) viewCSF.enabled = false;
            }

            if (sr.GetComponent<NestedScrollRect>() == null) sr.gameObject.AddComponent<NestedScrollRect>();
        }

        fixFrameCountdown = 2;
    }

    void LateUpdate()
    {
        // Example: Setup sets 2. The first LateUpdate drops it to 1 and returns. The second drops
        // it to 0, resets it to -1 and runs FixWidth once.
        if (fixFrameCountdown < 0) return;
        fixFrameCountdown--;
        if (fixFrameCountdown > 0) return;
        fixFrameCountdown = -1;
        FixWidth();
    }

    void FixWidth()
    {
        if (contentParent == null) return;
        RectTransform contentRT = contentParent.GetComponent<RectTransform>();
        if (contentRT == null) return;

        HorizontalLayoutGroup hlg = contentParent.GetComponent<HorizontalLayoutGroup>();
        float spacing  = hlg != null ? hlg.spacing : 18f;
        int   padLeft  = hlg != null ? hlg.padding.left  : 16;
        int   padRight = hlg != null ? hlg.padding.right : 24;
        int   count    = contentParent.childCount;
        // With the fallback values and 3 cards: 16 + 3 × 210 + 2 × 18 + 24 = 706. With no cards,
        // Max keeps the spacing term at 0, so only the padding remains.
        float totalW   = padLeft + (count * CARD_WIDTH) + (Mathf.Max(0, count - 1) * spacing) + padRight;

        // The content is anchored to the left edge and stretched vertically, so sizeDelta.x is its
        // full width and a y of 0 matches the parent height.
        contentRT.anchorMin        = new Vector2(0f, 0f);
        contentRT.anchorMax        = new Vector2(0f, 1f);
        contentRT.pivot            = new Vector2(0f, 0.5f);
        contentRT.sizeDelta        = new Vector2(totalW, 0f);
        contentRT.anchoredPosition = Vector2.zero;

        // The content is rebuilt before the row so the new width is in place this frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(contentRT);
        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());

        ScrollRect sr = GetComponentInChildren<ScrollRect>();
        // Scrolls back to the left start.
        if (sr != null) sr.normalizedPosition = new Vector2(0f, 0f);

        // -1 in the log marks a missing scroll view or viewport.
        float vpW = sr != null && sr.viewport != null ? sr.viewport.rect.width : -1f;
        Debug.Log("[CategoryRow] WIDTH FIX: " + (categoryTitle != null ? categoryTitle.text : "?") + " | cards=" + count + " | totalW=" + totalW + " | rect.w=" + contentRT.rect.width + " | vpW=" + vpW);
    }
}
