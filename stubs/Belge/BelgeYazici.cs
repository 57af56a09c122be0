// Stand-in for the host: the document writer; builds the printed document as plain HTML.
using System.Net;
using System.Text;

namespace CY.Belge;

/// <summary>Belgeyi sırayla HTML olarak yazar. Her metin HTML'e kaçırılır, sonra <c>**kalın**</c> işaretlemesi uygulanır.</summary>
public class BelgeYazici
{
    readonly string belgeBasligi;
    readonly StringBuilder g = new();

    public BelgeYazici(string baslik) => belgeBasligi = baslik;

    static string M(string? metin) => BelgeBicim.Html(metin);

    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
    {
        g.Append("<div class=\"iki\"><div>");
        sol(this);
        g.Append("</div><div>");
        sag(this);
        g.Append("</div></div>\n");
    }

    public void Kutu(string baslik, Action<BelgeYazici> icerik)
    {
        g.Append("<div class=\"kutu\"><h3>").Append(M(baslik)).Append("</h3>\n");
        icerik(this);
        g.Append("</div>\n");
    }

    /// <summary>Satırlı kutu; null satırlar atlanır.</summary>
    public void Kutu(string baslik, IEnumerable<string?> satirlar) =>
        Kutu(baslik, _ => { foreach (var s in satirlar) if (s is not null) g.Append("<div>").Append(M(s)).Append("</div>\n"); });

    /// <summary>Yan yana kutular.</summary>
    public void Kutular(params KutuIcerigi[] kutular)
    {
        g.Append("<div class=\"sira\">\n");
        foreach (var k in kutular) Kutu(k.Baslik, k.Satirlar);
        g.Append("</div>\n");
    }

    /// <summary>Etiket/değer tablosu; <paramref name="sutun"/> kadar çift yan yana.</summary>
    public void TanimTablosu(IEnumerable<(string Etiket, string Deger)> satirlar, int sutun = 1)
    {
        var l = satirlar.ToList();
        sutun = Math.Max(1, sutun);
        g.Append("<table class=\"tanim\">\n");
        for (var i = 0; i < l.Count; i += sutun)
        {
            g.Append("<tr>");
            for (var j = i; j < i + sutun; j++)
                g.Append("<th>").Append(j < l.Count ? M(l[j].Etiket) : "").Append("</th><td>").Append(j < l.Count ? M(l[j].Deger) : "").Append("</td>");
            g.Append("</tr>\n");
        }
        g.Append("</table>\n");
    }

    /// <summary>Başlıklı tablo; <paramref name="sagaYasli"/> sağa yaslanan (sayı) sütunların sırası.</summary>
    public void Tablo(IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int>? sagaYasli = null) =>
        TabloYaz(basliklar, satirlar, sagaYasli, null);

    internal void TabloYaz(IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int>? sagaYasli, IReadOnlyList<string>? toplamSatiri)
    {
        var sag = new HashSet<int>(sagaYasli ?? []);
        void Satir(IEnumerable<string> hucreler, string etiket)
        {
            g.Append("<tr>");
            var i = 0;
            foreach (var h in hucreler)
                g.Append('<').Append(etiket).Append(sag.Contains(i++) ? " class=\"s\">" : ">").Append(M(h)).Append("</").Append(etiket).Append('>');
            g.Append("</tr>\n");
        }
        g.Append("<table class=\"tablo\">\n<thead>");
        Satir(basliklar, "th");
        g.Append("</thead>\n<tbody>\n");
        foreach (var s in satirlar) Satir(s, "td");
        g.Append("</tbody>\n");
        if (toplamSatiri is not null)
        {
            g.Append("<tfoot>");
            Satir(toplamSatiri, "td");
            g.Append("</tfoot>\n");
        }
        g.Append("</table>\n");
    }

    /// <summary>Sağa yaslı toplam bloğu; son satır kalın.</summary>
    public void Toplamlar(IEnumerable<(string Etiket, string Deger)> satirlar)
    {
        var l = satirlar.ToList();
        g.Append("<table class=\"toplam\">\n");
        for (var i = 0; i < l.Count; i++)
            g.Append(i == l.Count - 1 ? "<tr class=\"son\">" : "<tr>").Append("<th>").Append(M(l[i].Etiket)).Append("</th><td>").Append(M(l[i].Deger)).Append("</td></tr>\n");
        g.Append("</table>\n");
    }

    /// <summary>Not bloğu; "\n" satır ayırır.</summary>
    public void Not(string metin) =>
        g.Append("<div class=\"not\">").Append(string.Join("<br>\n", (metin ?? "").Split('\n').Select(M))).Append("</div>\n");

    public void Paragraf(string metin, Hiza hiza = Hiza.Sol)
    {
        var css = hiza == Hiza.IkiYana ? "justify" : null;
        g.Append(css is null ? "<p>" : $"<p style=\"text-align:{css}\">").Append(M(metin)).Append("</p>\n");
    }

    public void Bolum(string baslik) => g.Append("<h2>").Append(M(baslik)).Append("</h2>\n");

    /// <summary>Yan yana imza yerleri: görev, imza çizgisi, ad, alt yazı.</summary>
    public void Imzalar(params Imza[] imzalar)
    {
        g.Append("<div class=\"imzalar\">\n");
        foreach (var i in imzalar)
        {
            g.Append("<div class=\"imza\"><div>").Append(M(i.Baslik)).Append("</div><div class=\"cizgi\"></div><div>").Append(M(i.Ad)).Append("</div>");
            if (!string.IsNullOrEmpty(i.Alt)) g.Append("<div><small>").Append(M(i.Alt)).Append("</small></div>");
            g.Append("</div>\n");
        }
        g.Append("</div>\n");
    }

    const string Stil = """
        body{font:13px/1.4 sans-serif;margin:2em;color:#111}h1{font-size:20px}h2{font-size:15px;margin:1.2em 0 .4em}h3{font-size:13px;margin:0 0 4px}
        table{border-collapse:collapse;width:100%;margin:.5em 0}th,td{padding:3px 6px;text-align:left;vertical-align:top}
        .tablo th,.tablo td{border:1px solid #999}.tablo thead th{background:#eee}.tablo tfoot td{font-weight:bold}.tablo .s{text-align:right}
        .tanim th{font-weight:normal;color:#555;white-space:nowrap}
        .toplam{width:auto;margin-left:auto}.toplam td{text-align:right}.toplam .son{font-weight:bold;border-top:1px solid #111}
        .iki,.sira{display:flex;gap:1em}.iki>div,.sira>div{flex:1}.kutu{border:1px solid #999;padding:6px 8px;margin:.5em 0}
        .not{border-left:3px solid #999;padding:4px 8px;margin:.8em 0}
        .imzalar{display:flex;gap:2em;margin-top:3em}.imza{flex:1;text-align:center}.cizgi{height:3.5em;border-bottom:1px solid #111;margin-bottom:4px}
        """;

    /// <summary>Tam sayfa: doctype, utf-8, başlık, kısa stil, gövde.</summary>
    public string Html() =>
        $"<!doctype html>\n<html lang=\"tr\">\n<head>\n<meta charset=\"utf-8\">\n<title>{WebUtility.HtmlEncode(belgeBasligi)}</title>\n<style>\n{Stil}\n</style>\n</head>\n<body>\n<h1>{M(belgeBasligi)}</h1>\n{g}</body>\n</html>\n";
}
