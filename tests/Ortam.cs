using OcakBasiPro;

namespace OcakBasiPro.Testler;

/// <summary>Her test kendi SQLite dosyasında, gerçek sektörle açılmış bir uygulama alır; demo bir kez yüklenip kopyalanır.</summary>
public static class Ortam
{
    static readonly Lazy<string> sablon = new(() =>
    {
        var yol = YeniYol();
        Uygulama.Ac(yol, new OcakBasiProSektoru()).DemoYukle();
        return yol;
    });

    static string YeniYol()
    {
        var klasor = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ocakbasi-test", Guid.NewGuid().ToString("N"))).FullName;
        return Path.Combine(klasor, "ocak.db");
    }

    /// <summary>Demo verisiyle dolu, taze bir uygulama.</summary>
    public static Uygulama Demo()
    {
        var yol = YeniYol();
        File.Copy(sablon.Value, yol);
        return Uygulama.Ac(yol, new OcakBasiProSektoru());
    }

    /// <summary>Boş veritabanında uygulama (demo yok).</summary>
    public static Uygulama Bos() => Uygulama.Ac(YeniYol(), new OcakBasiProSektoru());
}
