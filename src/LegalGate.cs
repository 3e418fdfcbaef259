using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// T-22 — klientská brána právních dokumentů (aktualizační re-prompt).
///
/// Při přihlášení stáhne stav dokumentů a pokud některý dokument pro uživatele
/// vyžaduje (nové) přijetí, zobrazí modal. Po potvrzení se přijetí uloží a pustí
/// se následný callback.
///
/// Bezpečnost (viz LegalGateOverlay): při JAKÉMKOLI selhání připojení (síť, timeout,
/// chyba serveru) vždy PUSTÍ dál — brána nikdy nezablokuje uživatele kvůli výpadku
/// serveru (fail-open). Blokuje se pouze je-li server OK a uživatel odmítne verzi.
/// </summary>
public static class LegalGate
{
    /// <summary>
    /// Dotaz na server BEZ zobrazení UI: vrátí dokumenty, jejichž přijatá verze je
    /// nižší než požadovaná (accepted_version &lt; required_version). Při selhání vrací null
    /// (= nelze ověřit = brána pustí, viz fail-open).
    /// </summary>
    public static async Task<List<LegalDocStatus>> FetchPendingAsync(SubscriptionRepository repo)
    {
        // A null return means the server could not be checked; callers let the user through.
        if (!TeldezoFeatureFlags.LegalAcceptanceGate || repo == null) return null;
        try
        {
            TeldezoUser user = (repo.database != null) ? repo.database.getUserAuthInfo() : null;
            if (user == null) return null;
            // Any network or server exception below falls to the catch and also returns null.
            List<LegalDocStatus> all = await repo.networkingDataSource.GetLegalStatusAsync(user.token);
            if (all == null) return null;
            return all.FindAll(delegate (LegalDocStatus d)
            {
                // Only documents behind their required version are kept; an empty list means all
                // are accepted.
                return d.accepted_version < d.required_version;
            });
        }
        catch (Exception e)
        {
            Debug.LogWarning("[legal-gate] Stav dokumentů se nepodařilo načíst (fail-open): " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Vše-v-jednom pro kontext po přihlášení: stáhne čerstvý stav a když uživateli
    /// chybí přijetí aktuálních verzí, zobrazí modal; „Accept" uloží a teprve pak
    /// provede onPass. Při odmítnutí se onPass NEVOLÁ.
    /// Při jakékoli chybě / bez chybějících dokumentů / s flagem off se onPass zavolá okamžitě.
    /// </summary>
    public static async Task RunThenAsync(SubscriptionRepository repo, Action onPass,
                                          Action beforeUi = null)
    {
        // Without a continuation there is nothing to gate, so this returns before any fetch.
        if (onPass == null) return;
        if (!TeldezoFeatureFlags.LegalAcceptanceGate)
        {
            if (beforeUi != null) beforeUi();
            onPass();
            return;
        }
        List<LegalDocStatus> docs = await FetchPendingAsync(repo);
        // Pending documents that do not require acceptance let the user through without a modal.
        if (docs == null || !docs.Exists(delegate (LegalDocStatus d) { return d.requires_acceptance; }))
        {
            if (beforeUi != null) beforeUi();
            onPass();
            return;
        }
        // beforeUi runs exactly once on every path that reaches this point, before either a modal
        // or the pass.
        if (beforeUi != null) beforeUi();
        // Více požadavků najednou → čekají ve frontě, na obrazovce je vždy jen jeden modal.
        if (LegalGateOverlay.TryChain(onPass)) return;
        Debug.Log("[legal-gate] Čeká souhlas s " + docs.Count + " dokumenty — zobrazuji popup (po přihlášení).");
        try
        {
            LegalGateOverlay.Show(docs, repo, onPass);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[legal-gate] Popup se nepodařilo zobrazit (fail-open): " + e.Message);
            // If showing the popup fails, the user is let through rather than left waiting.
            onPass();
        }
    }

    /// <summary>Čitelný název dokumentu pro popup (doc_type → název).</summary>
    public static string DisplayName(string docType)
    {
        switch (docType)
        {
            case "terms":         return "Terms of Service";
            case "privacy":       return "Privacy Policy";
            case "refunds":       return "Refund Policy";
            case "mdr_disclaimer":return "Regulatory Notice";
            // Unknown types are shown by their raw key.
            default:              return docType;
        }
    }
}
