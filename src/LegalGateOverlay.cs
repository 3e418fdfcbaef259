/*
 * Shows a single code-built modal listing pending legal documents and holds back the caller's
 * continuation until the user answers. Show creates a persistent object with this component,
 * builds its canvas and registers it in the static shown field; while it is up, later Show or
 * TryChain calls only add their continuations to its onPass list. Accept disables both buttons,
 * sends the acceptance when a user and a networking data source exist, logs the outcome, closes
 * the modal and then runs every queued continuation. Decline closes without running them, awaits
 * logout and routes to the sign-in screen.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Modal that asks the user to accept updated legal documents. Built in code like the version-gate
/// card. "Accept" records the acceptance through the networking data source and then lets the
/// user through, also when the server cannot be reached (fail-open, see LegalGate); "Decline"
/// never runs the continuation: the user is signed out and sent back to sign-in.
/// </summary>
public class LegalGateOverlay : MonoBehaviour
{
    /// <summary>
    /// The one modal on screen, set by Show after the UI is built and cleared by Close or
    /// OnDestroy.
    /// </summary>
    static LegalGateOverlay shown;

    /// <summary>True while the modal is on screen; sign-in checks it so it does not route over it.</summary>
    public static bool IsShown => shown != null;

    List<LegalDocStatus> docs;
    SubscriptionRepository repo;
    // The continuation of the first request plus any chained while the modal was up.
    readonly List<Action> onPass = new List<Action>();
    GameObject canvasGO;
    Button acceptButton;
    Button declineButton;

    /// <summary>
    /// Queues the continuation behind the modal already on screen, so only one modal is ever shown.
    /// Returns false when no modal is up.
    /// </summary>
    public static bool TryChain(Action pass)
    {
        if (shown == null) return false;
        // A null continuation is not queued, but the call still returns true, so Show opens no
        // second modal.
        if (pass != null) shown.onPass.Add(pass);
        return true;
    }

    public static void Show(List<LegalDocStatus> pendingDocs, SubscriptionRepository repository, Action pass)
    {
        // When a modal is already up, the new pendingDocs and repository are ignored; only pass is
        // kept.
        if (TryChain(pass)) return;
        var go = new GameObject("LegalGateOverlay");
        DontDestroyOnLoad(go);
        var o = go.AddComponent<LegalGateOverlay>();
        // A null list becomes empty, so the loops in BuildUI and the request still work; the body
        // then shows only the intro sentence.
        o.docs = pendingDocs ?? new List<LegalDocStatus>();
        o.repo = repository;
        if (pass != null) o.onPass.Add(pass);
        o.BuildUI();
        shown = o;
    }

    void OnDestroy()
    {
        // Clears the registration only if it still points at this instance, so IsShown turns false
        // even when the object is destroyed without Close.
        if (shown == this) shown = null;
    }

    void Close()
    {
        if (shown == this) shown = null;
        // The canvas is its own root object, not a child of this one, so destroying gameObject
        // alone would leave it on screen.
        Destroy(canvasGO);
        Destroy(gameObject);
    }

    async void AcceptTapped()
    {
        // The buttons stay disabled while the request is awaited, so a second tap cannot send the
        // acceptance twice or decline mid-request; they are never re-enabled because the modal
        // closes.
        acceptButton.interactable = false;
        declineButton.interactable = false;
        try
        {
            // Without a repository, database, user or data source no request is sent, and the user
            // is still let through below.
            TeldezoUser user = repo != null && repo.database != null ? repo.database.getUserAuthInfo() : null;
            if (user != null && repo.networkingDataSource != null)
            {
                AcceptLegalResponse response = await repo.networkingDataSource.AcceptLegalDocumentsAsync(user.token, docs);
                if (response == null || !response.success)
                    Debug.LogWarning("[legal-gate] Server did not confirm the acceptance (fail-open).");
                else
                    Debug.Log("[legal-gate] Acceptance recorded for " + response.recorded + " documents.");
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[legal-gate] Acceptance could not be sent (fail-open): " + e.Message);
        }
        // Close clears shown before the loop, so a continuation that calls Show opens a fresh
        // modal instead of appending to the list being iterated; the copy is taken before that.
        var continuations = new List<Action>(onPass);
        Close();
        foreach (var pass in continuations) pass();
    }

    async void DeclineTapped()
    {
        Debug.Log("[legal-gate] Legal documents declined — signing out.");
        // Queued continuations are discarded along with the modal.
        Close();
        var dependencies = GameObject.FindGameObjectWithTag("Dependencies");
        var auth = dependencies != null ? dependencies.GetComponent<AuthorizationRepository>() : null;
        // Logout finishes before the sign-in screen is shown; without an AuthorizationRepository
        // the routing still happens.
        if (auth != null) await auth.logout();
        var router = FindAnyObjectByType<MainRouter>();
        if (router != null)
        {
            router.hideLoading();
            router.showSignInScreen();
        }
    }

    void BuildUI()
    {
        canvasGO = new GameObject("LegalGateCanvas");
        DontDestroyOnLoad(canvasGO);
        var canvas = canvasGO.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Above the app's screens but below the version gate (1200), which blocks everything.
        canvas.sortingOrder = 1100;
        var scaler = canvasGO.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Sizes below are in units of this 1334x750 reference; the card is 620x420 of them.
        scaler.referenceResolution = new Vector2(1334, 750);
        canvasGO.AddComponent<GraphicRaycaster>();

        var overlay = MakeImage(canvasGO.transform, "Overlay", new Color(0f, 0f, 0f, 0.8f));
        // The dim full-screen layer also catches taps meant for the screens underneath.
        UpdateGateOverlay.Anchor(overlay, 0f, 0f, 1f, 1f, Vector2.zero, Vector2.zero);
        var card = MakeImage(overlay.transform, "Card", TeldezoUiStyle.PanelColor);
        var cardImg = card.GetComponent<Image>();
        cardImg.sprite = FontLoader.GetRoundedSprite();
        cardImg.type = Image.Type.Sliced;
        var cardRt = card.GetComponent<RectTransform>();
        cardRt.pivot = cardRt.anchorMin = cardRt.anchorMax = new Vector2(0.5f, 0.5f);
        cardRt.sizeDelta = new Vector2(620, 420);

        var title = UpdateGateOverlay.MakeText(card.transform, "Title", "Updated legal documents", 24, FontStyles.Normal, TextAlignmentOptions.Center, Color.white);
        FontLoader.ApplyBold(title.GetComponent<TextMeshProUGUI>());
        UpdateGateOverlay.Anchor(title, 0f, 1f, 1f, 1f, new Vector2(24, -64), new Vector2(-24, -20));

        var body = new System.Text.StringBuilder();
        body.Append("To continue using TeldeZo, please review and accept:");
        foreach (var d in docs)
        {
            // Uses TextMeshPro rich-text bold; documents that do not require acceptance are marked
            // as a notice.
            body.Append("\n\n<b>").Append(LegalGate.DisplayName(d.doc_type)).Append("</b> (version ").Append(d.required_version).Append(")");
            if (!d.requires_acceptance) body.Append(" — notice");
            if (!string.IsNullOrEmpty(d.summary_of_changes)) body.Append("\n").Append(d.summary_of_changes);
        }
        var bodyGO = UpdateGateOverlay.MakeText(card.transform, "Body", body.ToString(), 14, FontStyles.Normal, TextAlignmentOptions.TopLeft, new Color(0.85f, 0.85f, 0.85f));
        UpdateGateOverlay.Anchor(bodyGO, 0f, 0f, 1f, 1f, new Vector2(24, 130), new Vector2(-24, -76));

        // One link per document that has a URL, in a row above the buttons.
        float x = 24;
        foreach (var d in docs)
        {
            if (string.IsNullOrEmpty(d.url)) continue;
            // Each listener captures its own url string.
            string url = d.url;
            var link = MakeButton(card.transform, "Open " + d.doc_type, LegalGate.DisplayName(d.doc_type), new Color(1f, 1f, 1f, 0.08f));
            UpdateGateOverlay.Anchor(link.gameObject, 0f, 0f, 0f, 0f, new Vector2(x, 76), new Vector2(x + 180, 110));
            link.onClick.AddListener(() => Application.OpenURL(url));
            // Links are 180 wide with a 10 gap, so the first three start at x = 24, 214 and 404.
            x += 190;
        }

        acceptButton = MakeButton(card.transform, "AcceptBtn", "Accept", TeldezoUiStyle.AccentBlue);
        UpdateGateOverlay.Anchor(acceptButton.gameObject, 1f, 0f, 1f, 0f, new Vector2(-224, 16), new Vector2(-24, 58));
        // Any exception from sending the acceptance is caught inside AcceptTapped, so the
        // continuations still run.
        acceptButton.onClick.AddListener(AcceptTapped);
        declineButton = MakeButton(card.transform, "DeclineBtn", "Decline", new Color(0.28f, 0.32f, 0.38f));
        UpdateGateOverlay.Anchor(declineButton.gameObject, 0f, 0f, 0f, 0f, new Vector2(24, 16), new Vector2(184, 58));
        declineButton.onClick.AddListener(DeclineTapped);
    }

    static GameObject MakeImage(Transform parent, string name, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<Image>().color = color;
        return go;
    }

    /// <summary>
    /// Builds a rounded, sliced background with a bold centred label stretched over it.
    /// </summary>
    static Button MakeButton(Transform parent, string name, string label, Color bg)
    {
        var go = MakeImage(parent, name, bg);
        var img = go.GetComponent<Image>();
        img.sprite = FontLoader.GetRoundedSprite();
        img.type = Image.Type.Sliced;
        var btn = go.AddComponent<Button>();
        var labelGO = UpdateGateOverlay.MakeText(go.transform, "Label", label, 14, FontStyles.Normal, TextAlignmentOptions.Center, Color.white);
        FontLoader.ApplyBold(labelGO.GetComponent<TextMeshProUGUI>());
        UpdateGateOverlay.Anchor(labelGO, 0f, 0f, 1f, 1f, Vector2.zero, Vector2.zero);
        return btn;
    }
}
