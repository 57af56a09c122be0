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

    /// <summary>Rolün demo kullanıcısıyla oturum açar (demoda yönetici yok: ilk istendiğinde yaratılır); kullanıcı kimliğini döner.</summary>
    public static long Rol(Uygulama app, string rol)
    {
        var eposta = rol + "@demo.local";
        if (rol == "yonetici" && app.Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE `eposta` = ?", eposta) == 0)
            app.KullaniciOlustur("Yönetici", eposta, "Demo1234", "yonetici");
        Assert.True(app.Giris(eposta, "Demo1234"));
        return app.Kimlik.KullaniciId ?? 0;
    }

    /// <summary>İşin Hata ile reddedildiğini doğrular; iletiyi döner.</summary>
    public static string Red(Action islem) => Assert.Throws<Hata>(islem).Message;

    /// <summary>Boş veritabanında uygulama (demo yok).</summary>
    public static Uygulama Bos() => Uygulama.Ac(YeniYol(), new OcakBasiProSektoru());
}
