using System.Text.RegularExpressions;
using ALMERO.Arayuz;

namespace OcakBasiPro.Testler;

/// <summary>Ekran senaryoları: her biri kayıtlı bir sayfayı açar ve yalnızca o sayfanın okuduğu parametreleri verir.</summary>
public class EkranTestleri
{
    [Fact]
    public void SenaryoKayitliSayfayaOkuduguParametrelerleGider()
    {
        var app = Ortam.Demo();
        var senaryolar = new OcakBasiProSektoru().EkranSenaryolari(app).ToList();
        // The demo has a ticket waiting for its exit weighing and all three reconciliation tabs.
        Assert.Contains(senaryolar, s => s.Ad == "sayfa-kantar-cikis");
        Assert.Contains(senaryolar, s => s.Ad == "sayfa-mutabakat-dara");

        // WPF pages cannot run here: the keys a page reads are taken from its source file.
        var kok = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(kok.FullName, "src", "OcakBasiProSektoru.cs"))) kok = kok.Parent!;
        foreach (var s in senaryolar)
        {
            Assert.StartsWith("s:", s.Hedef);
            Assert.True(app.Davranis.Sayfalar.TryGetValue(s.Hedef[2..], out var sayfa), s.Ad + ": kayıtlı olmayan sayfa " + s.Hedef);
            var kaynak = File.ReadAllText(Path.Combine(kok.FullName, "src", sayfa.Method.DeclaringType!.Name + ".cs"));
            var okunan = Regex.Matches(kaynak, @"\.Al\(""(\w+)""|Parametreler\[""(\w+)""\]")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToHashSet();
            foreach (var p in SayfaBaglami.Nesneden(s.Parametreler).Keys)
                Assert.True(okunan.Contains(p), $"{s.Ad}: {s.Hedef} \"{p}\" parametresini okumaz (okuduğu: {string.Join(", ", okunan)})");
        }
    }
}
