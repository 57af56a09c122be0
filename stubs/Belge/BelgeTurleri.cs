// Stand-in for the host: document records, alignment, the bold markup and the table-with-totals helper.
using System.Net;
using System.Text.RegularExpressions;

namespace CY.Belge;

/// <summary>İmza yeri: görev, ad, alt yazı.</summary>
public record Imza(string Baslik, string Ad, string? Alt = null);

public record KutuIcerigi(string Baslik, IReadOnlyList<string> Satirlar);

public enum Hiza { Sol, IkiYana }

public static partial class BelgeBicim
{
    // Kacis yıldızı bu özel kullanım karakterine çevirir: işaretleme onu görmez, HtmlEncode ona dokunmaz,
    // Html en sonda yıldıza geri çevirir. Kacis iki kez uygulanırsa da sonuç aynıdır.
    const char KacikYildiz = '\uE000';

    [GeneratedRegex(@"\*\*(.+?)\*\*", RegexOptions.Singleline)]
    private static partial Regex Kalin();

    /// <summary>Kullanıcı metnini işaretlemeden korur: içindeki <c>**</c> kalın yapmaz, olduğu gibi basılır.</summary>
    public static string Kacis(string metin) => (metin ?? string.Empty).Replace('*', KacikYildiz);

    /// <summary>Metni HTML'e çevirir: önce kaçırır, sonra <c>**x**</c> → <c>&lt;b&gt;x&lt;/b&gt;</c>.</summary>
    internal static string Html(string? metin) =>
        Kalin().Replace(WebUtility.HtmlEncode(metin ?? string.Empty), "<b>$1</b>").Replace(KacikYildiz, '*');
}

public static class BelgeServisi
{
    /// <summary>Alt toplam satırlı tablo.</summary>
    public static void TabloYaz(BelgeYazici b, IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int> sagaYasli, IReadOnlyList<string> toplamSatiri) =>
        b.TabloYaz(basliklar, satirlar, sagaYasli, toplamSatiri);
}
