/*
 * Provides a compact embedded form of the viewer page. CompactUrl appends ?embed=1, and the
 * injected script hides side panels only when the query is exactly that. MatchesDocument decides
 * whether a loaded document is the expected page in either its plain or its compact form.
 */
using IxneTor.Core;

namespace IxneTor.App.Services;

public static class ViewerPresentation
{
    /// <summary>
    /// The style element's id stops a second injection. If the document element does not exist yet,
    /// the script waits for DOMContentLoaded.
    /// </summary>
    public const string CompactStyleScript =
        "(() => {\n" +
        "  if (location.search !== '?embed=1') return;\n" +
        "  const apply = () => {\n" +
        "    if (document.getElementById('obdavio-desktop-compact')) return;\n" +
        "    const style = document.createElement('style');\n" +
        "    style.id = 'obdavio-desktop-compact';\n" +
        "    style.textContent = `\n" +
        "      .info-sidebar, .guide-controls, .updates-panel, .box-rule-banner { display:none !important; }\n" +
        "      .order-layout.has-updates { display:block !important; overflow:hidden !important; }\n" +
        "      .updates-stage.has-updates { width:100% !important; height:100% !important; min-height:0 !important; }\n" +
        "    `;\n" +
        "    (document.head || document.documentElement).appendChild(style);\n" +
        "  };\n" +
        "  if (document.documentElement) apply();\n" +
        "  else document.addEventListener('DOMContentLoaded', apply, {once:true});\n" +
        "})();";

    public static string CompactUrl(string canonicalUrl) => canonicalUrl + "?embed=1";

    /// <summary>
    /// The expected URL is canonicalised first, and an invalid one never matches. Comparisons are
    /// ordinal, so any other query or a difference in letter case fails.
    /// </summary>
    public static bool MatchesDocument(ViewerUrlPolicy policy, string documentUrl, string canonicalUrl) =>
        policy.TryValidate(canonicalUrl, out var canonical)
        && (string.Equals(documentUrl, canonical, StringComparison.Ordinal) || string.Equals(documentUrl, CompactUrl(canonical), StringComparison.Ordinal));
}
