/*
 * Registers the sector's self-checks: Kaydet adds the demo-data check under the name "demo" and
 * then lets the partial methods add the weighbridge, sales and production checks. A check passes
 * by returning and fails by throwing, through Dogrula. Giris and HataMesaji are shared helpers for
 * those checks: one opens a role's demo session and the other captures a job's Hata text.
 */
using System;
using System.Linq;
using ALMERO.Veri;

namespace OcakBasiPro;

/// <summary>Sektörün öz denetimleri: host bunları demo veritabanında çalıştırır; başarısızlık bir istisnadır.</summary>
public static partial class OcbTestler
{
    public static void Kaydet(Davranis d)
    {
        d.Test("demo", Demo);
        KantarTestleri(d);
        SatisTestleri(d);
        UretimTestleri(d);
    }

    static partial void KantarTestleri(Davranis d);
    static partial void SatisTestleri(Davranis d);
    static partial void UretimTestleri(Davranis d);

    static void Dogrula(bool kosul, string mesaj)
    {
        // The message is "Öz denetim: " followed by the given text, so each call's text should
        // name the expectation that broke.
        if (!kosul) throw new InvalidOperationException("Öz denetim: " + mesaj);
    }

    /// <summary>Rolün demo kullanıcısıyla oturum açar (demoda yönetici yok: ilk istendiğinde yaratılır); kullanıcı kimliğini döner.</summary>
    static long Giris(Uygulama app, string rol)
    {
        var eposta = rol + "@demo.local";
        // The admin is created only for the "yonetici" role and only while no user has that
        // e-mail, so repeated calls create no duplicate. Any other role's demo user must already
        // exist, or the login check below fails.
        if (rol == "yonetici" && app.Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE `eposta` = ?", eposta) == 0)
            app.KullaniciOlustur("Öz Yönetici", eposta, "Demo1234", "yonetici");
        Dogrula(app.Giris(eposta, "Demo1234"), rol + " oturumu");
        // If the session holds no user id, the result is 0 rather than an error.
        return app.Kimlik.KullaniciId ?? 0;
    }

    /// <summary>İşin verdiği Hata iletisi; hata yoksa boş.</summary>
    static string HataMesaji(Action islem)
    {
        try { islem(); }
        catch (Hata h) { return h.Message; }
        return string.Empty;
    }

    /// <summary>Demo, OcbDemo.Yukle'nin yazdıklarını taşır: iki ruhsat, kantarda bekleyen üç araç, kalemli ve tutarlı onaylı faturalar.</summary>
    static void Demo(Uygulama app)
    {
        var ruhsatlar = app.Listele("ruhsat", new Kosul(), "id ASC");
        // The "id ASC" order makes index 1 the second licence written.
        Dogrula(ruhsatlar.Count == 2 && ruhsatlar[1].Metin("isletme_sekli") == "rodovans", "iki ruhsat, ikincisi rödovans");
        Dogrula(ruhsatlar[0].Metin("irsaliye_seri") == "KKO" && ruhsatlar[0].Ondalik("ek_pay_orani") == 30m, "orman sahası ek payı ve irsaliye serisi");
        var bekleyen = app.Listele("tartim", new Kosul { ["durum"] = "ilk_tartim" });
        Dogrula(bekleyen.Count == 3 && bekleyen.All(t => t.Bos("ikinci_agirlik_kg") && !t.Bos("fis_no")), "kantarda ikinci tartımı bekleyen üç fiş");
        var faturalar = app.Listele("fatura", new Kosul { ["tur"] = "satis", ["durum"] = "onaylandi" });
        Dogrula(faturalar.Count > 0, "onaylı satış faturası var");
        foreach (var f in faturalar)
        {
            var kalemler = app.Kalemler("fatura", f.Id).ToList();
            Dogrula(kalemler.Count > 0, f.Metin("no") + " kalemleri var");
            Dogrula(Math.Abs(kalemler.Sum(k => k.Ondalik("tutar")) - f.Ondalik("ara_toplam")) < 0.01m, f.Metin("no") + " ara toplamı kalemlerin toplamı");
            // VAT is charged on the subtotal less the discount and rounded to two places. For
            // example, ara_toplam 1000, iskonto 100 and kdv_orani 20 give kdv 180, so genel_toplam
            // must be 1080 minus tevkifat_tutari, within 0.01.
            var kdv = Ocb.Yuvarla((f.Ondalik("ara_toplam") - f.Ondalik("iskonto")) * f.Ondalik("kdv_orani") / 100, 2);
            Dogrula(Math.Abs(f.Ondalik("genel_toplam") - (f.Ondalik("ara_toplam") - f.Ondalik("iskonto") + kdv - f.Ondalik("tevkifat_tutari"))) < 0.01m, f.Metin("no") + " genel toplamı");
            // The number of weighings linked through fatura_id must equal the invoice's stored
            // tartim_sayisi.
            Dogrula(app.Say("tartim", new Kosul { ["fatura_id"] = f.Id }) == f.Tam("tartim_sayisi"), f.Metin("no") + " fişleri bağlı");
        }
        // Any status counts here: at least one transport progress invoice must carry a positive
        // withholding amount.
        Dogrula(app.Listele("fatura", new Kosul { ["tur"] = "nakliye_hakedis" }).Any(f => f.Ondalik("tevkifat_tutari") > 0), "nakliye hakedişinde tevkifat");
    }
}
