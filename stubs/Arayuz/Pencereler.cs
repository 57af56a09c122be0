// Stand-in for the host: the plain WPF windows that Gezgin and Ileti open (Windows shell only).
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

internal static class Pencereler
{
    /// <summary>Kayıt işlemi n: düğme etiketi ve kaydın kimliğiyle ("id") açılan sayfa.</summary>
    static readonly Dictionary<(string Tablo, int Islem), (string Etiket, string Sayfa)> Islemler = new()
    {
        // tartim #0: ikinci tartımını bekleyen fişin çıkış tartımı (KantarSayfasi "id" ile çıkış formunu açar).
        [("tartim", 0)] = ("Çıkış tartımı", "s:kantar"),
    };

    /// <summary>Belge kodu → kaydın tablosu ve düğme etiketi.</summary>
    static readonly Dictionary<string, (string Tablo, string Ad)> Belgeler = new()
    {
        ["kantar-fisi"] = ("tartim", "Kantar fişi"), ["sevk-irsaliyesi"] = ("tartim", "Sevk irsaliyesi"),
        ["cari-ekstre"] = ("cari", "Cari ekstre"), ["mutabakat-mektubu"] = ("cari", "Mutabakat mektubu"),
        ["tahsilat-makbuzu"] = ("tahsilat", "Tahsilat makbuzu"),
    };

    static Window Pencere(string baslik, UIElement icerik) => new()
    {
        Title = baslik, Width = 1200, Height = 800, Resources = { ["WarnBrush"] = Ui.Firca("turuncu") },
        Content = new ScrollViewer { Content = icerik, Padding = new Thickness(16), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto },
    };

    /// <summary>Ana pencere (STA iş parçacığında): pano, sayfalar, raporlar, listeler ve son bildirim; kapanınca döner.</summary>
    internal static void Kabuk(Uygulama app)
    {
        var ui = new Thread(() => new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(Ana(app)));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();
    }

    static Window Ana(Uygulama app)
    {
        var bildirim = Ui.Yazi("Hazır.");
        app.Bildirildi += (tur, mesaj) => bildirim.Text = tur + ": " + mesaj;
        UIElement Bolum(string baslik, IEnumerable<(string Ad, Action Ac)> ogeler)
        {
            var p = new WrapPanel();
            foreach (var (ad, ac) in ogeler) p.Children.Add(new Border { Margin = new Thickness(0, 0, 8, 8), Child = Ui.Buton(ad, "ikincil", null, ac) });
            return Ui.Kart(p, baslik);
        }
        var d = app.Davranis;
        return Pencere(app.Sektor.Marka.Ad, Ui.Dikey(12, bildirim, Ui.Buton("Pano", "ana", null, Gezgin.Pano),
            Bolum("Sayfalar", d.Sayfalar.Keys.Select(kod => (kod, (Action)(() => Gezgin.Git("s:" + kod))))),
            Bolum("Raporlar", d.Raporlar.Keys.Select(kod => (kod, (Action)(() => Gezgin.Rapor(kod))))),
            Bolum("Listeler", app.Tablolar.Select(t => (t, (Action)(() => Gezgin.Liste(t)))))));
    }

    internal static void Kayit(Uygulama app, string tablo, long id)
    {
        var k = app.Bul(tablo, id);
        if (k is null) { app.Bildir("uyari", "Kayıt bulunamadı."); return; }
        Window pencere = null!;
        var dugmeler = Ui.Yatay(8,
            Ui.Buton("Düzenle", "ikincil", null, () => { if (YeniKayit(app, tablo, new(), id) != null) { pencere.Close(); Kayit(app, tablo, id); } }),
            Ui.Buton("Sil", "tehlike", null, () => { if (KayitIslemleri.Dene(app, () => app.Sil(tablo, id))) { KayitIslemleri.Duyur(tablo); pencere.Close(); } }));
        foreach (var ((t, n), kosul) in app.Davranis.IslemKosullari)
            if (t == tablo && Islemler.TryGetValue((t, n), out var islem) && kosul(k, app))
                dugmeler.Children.Add(Ui.Buton(islem.Etiket, "ana", null, () => Gezgin.Git(islem.Sayfa, new { id })));
        foreach (var belge in app.Davranis.Belgeler.Keys)
            if (Belgeler.TryGetValue(belge, out var b) && b.Tablo == tablo
                && (!app.Davranis.BelgeKosullari.TryGetValue(belge, out var izin) || izin(k, app)))
                dugmeler.Children.Add(Ui.Buton(b.Ad + " yazdır", "ikincil", "yazdir", () => Gezgin.Yazdir(tablo, id, belge)));
        var alanlar = Ui.TanimListesi(app.Varlik(tablo).Alanlar.Values.Where(a => a.Tur != "pk")
            .Select(a => (a.Etiket, (object?)app.Goster(tablo, a.Ad, k[a.Ad]))).ToArray());
        var detay = app.Davranis.Detaylar.TryGetValue(tablo, out var f) ? f(k, app) as UIElement : null;
        pencere = Pencere(app.GorunumAdi(tablo, id), Ui.Dikey(16, dugmeler, alanlar, detay));
        pencere.Show();
    }

    /// <summary>Liste: sanal alanlı, renkli satırlar; tablo değişince (KayitIslemleri.Duyur) yenilenir.</summary>
    internal static void Liste(Uygulama app, string tablo, Kosul kosul)
    {
        var varlik = app.Varlik(tablo);
        var alanlar = varlik.Alanlar.Values.Where(a => a.Tur != "pk").Select(a => a.Ad)
            .Concat(app.Davranis.Sanallar.GetValueOrDefault(tablo)?.Keys.Where(s => varlik.Alan(s) is null) ?? []).ToList();
        var sutunlar = alanlar.Select(a => new TabloSutunu(varlik.Alan(a)?.Etiket ?? a)).ToList();
        var icerik = new ContentControl();
        var pencere = Pencere(tablo, Ui.Dikey(12, Ui.Buton("Yeni kayıt", "ana", null, () => Gezgin.YeniKayit(tablo)), icerik));
        void Ciz()
        {
            var satirlar = app.ListeSatirlari(tablo, kosul, "id DESC", 500);
            icerik.Content = new TabloGorunumu(sutunlar,
                satirlar.Select(s => alanlar.Select(a => (object?)app.Goster(tablo, a, s.Kayit[a])).ToArray()).ToList(),
                null, i => Gezgin.Ac(tablo, satirlar[i].Kayit.Id), "Kayıt yok.", false, null, false, satirlar.Select(s => s.Renk).ToList());
        }
        void Degisti(string t) { if (t == tablo) Ciz(); }
        Ciz();
        KayitIslemleri.Degisti += Degisti;
        pencere.Closed += (_, _) => KayitIslemleri.Degisti -= Degisti;
        pencere.Show();
    }

    /// <summary>Sayfa ya da rapor: sonuç SayfaIcerigi (eylem düğmeleriyle) ya da öğe; Yenile aynı parametrelerle yeniden çizer.</summary>
    internal static void Sayfa(Uygulama app, string baslik, Func<SayfaBaglami, object> ciz, Dictionary<string, string?> parametreler)
    {
        var icerik = new ContentControl();
        void Ciz()
        {
            object? sonuc = null;
            if (!KayitIslemleri.Dene(app, () => sonuc = ciz(new SayfaBaglami(parametreler, null, Ciz)))) return;
            icerik.Content = sonuc is SayfaIcerigi s ? Ui.Dikey(12, Ui.Yatay(8, s.Aksiyonlar.ToArray()), s.Icerik) : sonuc as UIElement;
        }
        Ciz();
        Pencere(baslik, icerik).Show();
    }

    /// <summary>Kayıt formu: id verilirse kayıtla dolar ve yalnızca değişen alanları o kayda yazar.</summary>
    internal static long? YeniKayit(Uygulama app, string tablo, Dictionary<string, string?> varsayilan, long? id = null)
    {
        var varlik = app.Varlik(tablo);
        var eski = id is { } i ? app.Bul(tablo, i) : null;
        var kontroller = varlik.Alanlar.Values.Where(a => a.Tur != "pk" && a.Hesap is null && !varlik.Numara.ContainsKey(a.Ad))
            .Select(a => Ui.AlanGirdisi(app, a, eski is null ? varsayilan.GetValueOrDefault(a.Ad) ?? a.Varsayilan : eski[a.Ad])).ToList();
        long? yeni = null;
        Window pencere = null!;
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            var k = new Kayit();
            foreach (var c in kontroller) if (c.HesapDegeri() is var v && Cevir.Metin(v) != Cevir.Metin(eski?[c.Anahtar])) k[c.Anahtar] = v;
            if (!KayitIslemleri.Dene(app, () => yeni = app.Kaydet(tablo, k, id))) return;
            KayitIslemleri.Duyur(tablo);
            pencere.DialogResult = true;
        });
        pencere = Pencere((id is null ? "Yeni kayıt: " : "Düzenle: ") + tablo, Ui.Dikey(12,
            Ui.Form(kontroller.Select(c => (c.Girdi, AlanGirdisi.Genislik(c.Alan))).ToArray()),
            Ui.Yatay(8, kaydet, Ui.Buton("Vazgeç", "hayalet", null, () => pencere.DialogResult = false))));
        pencere.Width = 800;
        return pencere.ShowDialog() == true ? yeni : null;
    }

    internal static void Pano(Uygulama app) =>
        Pencere("Pano", Ui.Izgara(app.Davranis.Panolar.OrderBy(p => p.Key).Select(p => Ui.Kart((UIElement)p.Value(app))), 2, 16, 400)).Show();

    internal static bool Sor(string soru, string baslik, string evet, string hayir)
    {
        var pencere = new Window { Title = baslik, SizeToContent = SizeToContent.WidthAndHeight, MaxWidth = 520, ResizeMode = ResizeMode.NoResize };
        pencere.Content = Ui.Dikey(16, Ui.Yazi(soru), Ui.Yatay(8,
            Ui.Buton(evet, "ana", null, () => pencere.DialogResult = true), Ui.Buton(hayir, "hayalet", null, () => pencere.DialogResult = false)));
        ((FrameworkElement)pencere.Content).Margin = new Thickness(16);
        return pencere.ShowDialog() == true;
    }
}
