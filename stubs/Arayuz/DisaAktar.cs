// Stand-in for the host: the Excel export (.xlsx with ClosedXML), written into the app's folder.
using ClosedXML.Excel;
using CY.Veri;

namespace CY.Arayuz;

public static class DisaAktar
{
    /// <summary>
    /// Tek sayfalık .xlsx yazar (dosyaAdi uzantısız): başlık satırı, ardından ham değerler (sayılar sayı,
    /// null boş). Dosya uygulamanın klasörüne yazılır ve yolu bildirilir.
    /// </summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        using var kitap = new XLWorkbook();
        var sayfaAdi = new string(baslik.Where(c => !"[]:*?/\\".Contains(c)).ToArray()).Trim();
        var sayfa = kitap.Worksheets.Add(sayfaAdi.Length == 0 ? "Sayfa1" : sayfaAdi[..Math.Min(31, sayfaAdi.Length)]);
        int s = 1, k = 1;
        foreach (var b in basliklar) sayfa.Cell(s, k++).Value = b;
        foreach (var satir in satirlar)
        {
            s++;
            for (k = 0; k < satir.Count; k++)
                sayfa.Cell(s, k + 1).Value = satir[k] switch
                {
                    null => Blank.Value,
                    decimal d => d,
                    long l => l,
                    int i => i,
                    double d => d,
                    string m => m,
                    var x => Cevir.Metin(x),
                };
        }
        var gecersiz = System.IO.Path.GetInvalidFileNameChars();
        var yol = System.IO.Path.Combine(app.Klasor, new string(dosyaAdi.Select(c => gecersiz.Contains(c) ? '-' : c).ToArray()) + ".xlsx");
        kitap.SaveAs(yol);
        app.Bildir("basari", "Excel dosyası kaydedildi: " + yol);
    }
}
