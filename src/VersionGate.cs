using System;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Verze aplikace vs. požadavky na klienta z backendu.
///  - pod `min`  → HARD BLOCK: blok. hláš., tlačítko na aktualizaci (prohlížeč), žádný levý způsob chodu.
///  - pod `latest` → neblokující informační hláška (výhradně informace o nové verzi), jen na Zvolit sken.
/// Minimální verze a URL aktualizace se cachují v PlayerPrefs pro offline verdikt.
/// Feature flag: TeldezoFeatureFlags.MinVersionGate.
/// </summary>
public static class VersionGate
{
    public enum Verdict { Ok, UpdateAvailable, UpdateRequired }

    const string PREF_MIN = "teldezo_min_client_version";
    const string PREF_URL = "teldezo_update_url_cached";
    const string PREF_NAG = "teldezo_update_nag_shown_for";
    const int FETCH_TIMEOUT_MS = 5000; // 5 s — verdikt nesmí brzdit Start

    public static VersionRequirements LastInfo;
    public static string LastImageUrl; // public URL obrázku release noty (bucket release-assets), null = nemám
    /// <summary>True, jen kdyby se verdikt spočítal až po vstupu do aplikace.</summary>
    public static bool PendingHardBlock;

    public static async Task<Verdict> CheckAsync(NetworkingDataSource nds)
    {
        if (!TeldezoFeatureFlags.MinVersionGate || nds == null) return Verdict.Ok;
        try
        {
            var fetch = nds.GetVersionRequirementsAsync();
            var first = await Task.WhenAny(fetch, Task.Delay(FETCH_TIMEOUT_MS));
            if (first != fetch)
            {
                _ = fetch.ContinueWith(t => { var _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); // neřešíme
                Debug.Log("[version-gate] Timeout při čtení požadavků — používám cache.");
                return EvaluateFromCache();
            }
            var info = await fetch;
            LastInfo = info;
            var rn = info.latest_release;
            LastImageUrl = (rn != null && !string.IsNullOrEmpty(rn.version) && !string.IsNullOrEmpty(rn.image_path))
                ? nds.baseUrl + "storage/v1/object/public/release-assets/" + rn.image_path
                : null;
            if (!string.IsNullOrEmpty(info.min)) PlayerPrefs.SetString(PREF_MIN, info.min);
            PlayerPrefs.SetString(PREF_URL, PickUrl(info));
            PlayerPrefs.Save();
            var v = Evaluate(Application.version, info.min, info.latest);
            Debug.Log("[version-gate] app=" + Application.version + " min=" + info.min + " latest=" + info.latest + " → " + v);
            return v;
        }
        catch (Exception e)
        {
            Debug.Log("[version-gate] Čtení požadavků selhalo (" + e.Message + ") — používám cache.");
            return EvaluateFromCache();
        }
    }

    /// <summary>Verdikt čistě z cache (offline) — jen hlídka pod `min`; „je novější" offline netvrdíme.</summary>
    static Verdict EvaluateFromCache()
    {
        string min = PlayerPrefs.GetString(PREF_MIN, "");
        if (string.IsNullOrEmpty(min)) return Verdict.Ok; // nikdy jsme neuviděli politiku → nezařezávat
        return Compare(Application.version, min) < 0 ? Verdict.UpdateRequired : Verdict.Ok;
    }

    /// <summary>Čistá logika verdiktu.</summary>
    static Verdict Evaluate(string current, string min, string latest)
    {
        if (!string.IsNullOrEmpty(min) && Compare(current, min) < 0) return Verdict.UpdateRequired;
        if (!string.IsNullOrEmpty(latest) && Compare(current, latest) < 0) return Verdict.UpdateAvailable;
        return Verdict.Ok;
    }

    /// <summary>Porovnání verzí po číselných částech (1.6 &lt; 1.7 &lt; 1.61; ne-numerická část → 0). Vrací -1/0/1.</summary>
    public static int Compare(string a, string b)
    {
        var pa = (a ?? "").Split('.');
        var pb = (b ?? "").Split('.');
        int n = Mathf.Max(pa.Length, pb.Length);
        for (int i = 0; i < n; i++)
        {
            int va = 0, vb = 0;
            if (i < pa.Length) int.TryParse(pa[i].Trim(), out va);
            if (i < pb.Length) int.TryParse(pb[i].Trim(), out vb);
            if (va != vb) return va < vb ? -1 : 1;
        }
        return 0;
    }

    public static string ChosenUpdateUrl()
    {
        var url = LastInfo != null ? PickUrl(LastInfo) : PlayerPrefs.GetString(PREF_URL, "");
        return !string.IsNullOrEmpty(url) ? url : "https://www.teldezo.example/download/";
    }

    static string PickUrl(VersionRequirements info)
    {
        string candidate;
#if UNITY_IOS
        candidate = info.url_ios;
#elif UNITY_ANDROID
        candidate = info.url_android;
#else
        candidate = info.url_macos;
#endif
        if (!string.IsNullOrEmpty(candidate)) return candidate;
        return info.url ?? ""; // fallback
    }

    /// <summary>Soft hláška „je nová verze" — ukáže se jen pro dosud neviděnou latest verzi. Volat po načtení scény.</summary>
    public static bool ShouldShowSoftNag()
    {
        var latest = LastInfo != null ? LastInfo.latest : null;
        if (string.IsNullOrEmpty(latest)) return false;
        return PlayerPrefs.GetString(PREF_NAG, "") != latest;
    }

    public static void MarkSoftNagShown()
    {
        if (LastInfo == null || string.IsNullOrEmpty(LastInfo.latest)) return;
        PlayerPrefs.SetString(PREF_NAG, LastInfo.latest);
        PlayerPrefs.Save();
    }
}
