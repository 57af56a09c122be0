/*
 * Builds the weighbridge page: a live display bound to the shared serial indicator, an entry or
 * exit weighing form, the list of vehicles waiting on the scale, and a panel that stores a
 * vehicle's empty weight as its fixed tare. Ciz pushes the indicator settings into
 * SeriIndikator.Ortak, then creates two shared lists, weight inputs and weigh buttons, that every
 * form appends to in pairs. Guncelle walks both lists by index, so button i is gated by input i.
 * The indicator's change event re-runs that gating on the UI thread and fills inputs not typed by
 * hand. Every save runs inside KayitIslemleri.Dene, then reloads the page through the "son", "id"
 * or "arac" parameters.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace OcakBasiPro;

/// <summary>Kantar sayfası: canlı gösterge + giriş/çıkış tartım fişi.</summary>
public static class KantarSayfasi
{
    /// <summary>
    /// Invariant culture for record ids written into page parameters, so they parse back the same
    /// way on reload.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// One weight entry. Elle is set once the user types a value. Programatik is raised while
    /// Guncelle writes a reading into the box, so the box's change handler does not mistake that
    /// write for a hand entry.
    /// </summary>
    sealed class AgirlikGirdisi { public required SayiAlani Kutu; public required MetinAlani Gerekce; public bool Elle, Programatik;
        /// <summary>
        /// Yields "indikator" only when the value was not typed, the indicator is connected and
        /// stable, and the box holds a number; every other case is recorded as "manuel".
        /// </summary>
        public string Kaynak => Elle || !SeriIndikator.Ortak.Bagli || !SeriIndikator.Ortak.Kararli || Kutu.Deger == null ? "manuel" : "indikator";
        /// <summary>
        /// True for an indicator reading taken before the indicator has seen zero; the save paths
        /// store this as sifira_donmedi.
        /// </summary>
        public bool SifirYok => Kaynak == "indikator" && !SeriIndikator.Ortak.SifirGoruldu; }
    /// <summary>
    /// Depth-first search through panels and decorators that sets the first TextBlock found and
    /// reports success; a plain string or other content returns false.
    /// </summary>
    internal static bool YaziyiDegistir(object o, string m) { if (o is TextBlock t) { t.Text = m; return true; }
        if (o is Panel p) { foreach (var c in p.Children) if (YaziyiDegistir(c, m)) return true; return false; }
        if (o is Decorator d) return YaziyiDegistir(d.Child, m); return false; }
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // These settings are re-applied to the shared indicator on every page draw. The default
        // pattern captures a signed number with an optional dot or comma decimal, followed by
        // "kg".
        SeriIndikator.Ortak.Desen = Ocb.AyarMetin(app, "indikator_desen", "([-+]?\\d+(?:[.,]\\d+)?)\\s*kg");
        SeriIndikator.Ortak.KararliDesen = Ocb.AyarMetin(app, "indikator_kararli_desen", string.Empty);
        SeriIndikator.Ortak.OkumaSayisi = (int)Ocb.AyarTam(app, "kararlilik_okuma", 5);
        SeriIndikator.Ortak.Bolunu = Ocb.AyarOndalik(app, "bolunu_kg", 20m);
        SeriIndikator.Ortak.SifirEsik = Ocb.AyarOndalik(app, "sifir_esik_kg", 100m);
        // The first licence, if any, supplies the inspection expiry date and the default ruhsat_id
        // of the entry form.
        long? ruhsat = Ocb.IlkRuhsat(app);
        var ruhsatKayit = ruhsat is long r ? app.Bul("ruhsat", r) : null;
        var ic = Ui.Dikey(16);
        var muayene = ruhsatKayit?.MetinVeyaNull("kantar_muayene_bitis");
        // Dates are compared ordinally as text, so this relies on the stored date and Tr.Bugun
        // sharing a sortable format. A past date gives an error banner; a date within 60 days
        // gives a warning.
        if (!string.IsNullOrEmpty(muayene) && string.CompareOrdinal(muayene, Tr.Bugun()) < 0)
            ic.Children.Add(Ui.Uyari($"Kantar periyodik muayenesinin süresi {Tr.TarihBicim(muayene)} tarihinde doldu. Muayene yaptırın; tartımlar uyarı notuyla kaydedilir.", "hata"));
        else if (!string.IsNullOrEmpty(muayene) && string.CompareOrdinal(muayene, Tr.TarihEkle(Tr.Bugun(), 60)) <= 0)
            ic.Children.Add(Ui.Uyari($"Kantar periyodik muayenesi {Tr.TarihBicim(muayene)} tarihinde bitiyor.", "uyari"));
        // Ağırlık giriş alanları (göstergeden otomatik dolar)
        var girdiler = new List<AgirlikGirdisi>();
        // Weigh buttons registered in the same order as their inputs in girdiler; Guncelle pairs
        // them by index.
        var tartDugmeleri = new List<Button>();
        ic.Children.Add(Gosterge(app, girdiler, tartDugmeleri));
        // "son" holds the id of the ticket saved last; when it resolves, a summary card with print
        // buttons is shown.
        long son = Cevir.SayisalMi(Ocb.Metin(b.Al("son"))) ? Cevir.Tam(Ocb.Metin(b.Al("son"))) : 0;
        var sonKayit = son != 0 ? app.Bul("tartim", son) : null;
        if (sonKayit is not null) ic.Children.Add(SonFis(app, sonKayit));
        // "id" selects an open ticket. Only one still in "ilk_tartim" gets the exit form. A
        // missing, unknown or finished id falls back to the entry form.
        string idMetin = Ocb.Metin(b.Al("id"));
        long id = Cevir.SayisalMi(idMetin) ? Cevir.Tam(idMetin) : 0;
        var acikKayit = id != 0 ? app.Bul("tartim", id) : null;
        bool yazabilir = app.Kimlik.Izin("tartim", "yaz");
        if (acikKayit is not null && acikKayit.Metin("durum") == "ilk_tartim")
            ic.Children.Add(CikisFormu(app, b, acikKayit, girdiler, tartDugmeleri, yazabilir));
        else
            ic.Children.Add(GirisFormu(app, b, ruhsat, girdiler, tartDugmeleri, yazabilir));
        ic.Children.Add(Bekleyenler(app, b));
        // The tare panel adds its own input and button to the shared lists, so it appears only for
        // users allowed to write tickets.
        if (yazabilir) ic.Children.Add(DaraYenile(app, b, girdiler, tartDugmeleri));
        // Runs once after every form has registered, so the inputs and buttons start out matching
        // the indicator's current state.
        Guncelle(girdiler, tartDugmeleri);
        var icerik = new SayfaIcerigi(ic);
        icerik.Aksiyonlar.Add(Ui.Buton("Kantar fişleri", "hayalet", "liste", () => Gezgin.Liste("tartim")));
        return icerik;
    }
    static UIElement Gosterge(Uygulama app, List<AgirlikGirdisi> girdiler, List<Button> tartDugmeleri)
    {
        var ind = SeriIndikator.Ortak;
        int baud = (int)Ocb.AyarTam(app, "indikator_baud", 9600);
        var deger = new TextBlock { FontFamily = new FontFamily("Consolas, Courier New"), FontSize = 48, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)), HorizontalAlignment = HorizontalAlignment.Right, Text = "-----" };
        var kg = new TextBlock { Text = " kg", FontSize = 18, Foreground = new SolidColorBrush(Color.FromRgb(253, 230, 138)), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(6, 0, 0, 10) };
        var kart = new Border { Background = new SolidColorBrush(Color.FromRgb(17, 24, 39)), BorderBrush = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(10), Padding = new Thickness(20, 6, 20, 6), MinWidth = 280, HorizontalAlignment = HorizontalAlignment.Left,
            Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { deger, kg } } };
        var rozetler = new ContentControl();
        var portlar = SeriIndikator.Portlar();
        string secili = Ocb.AyarMetin(app, "indikator_port", string.Empty);
        // An already open port wins. Otherwise the saved port is used if it is present
        // (case-insensitive), else the first port found; with no ports the value is null and the
        // connect click shows a warning.
        string varsayilan = ind.Port ?? (portlar.Contains(secili, StringComparer.OrdinalIgnoreCase) ? secili : portlar.FirstOrDefault());
        var portSecim = Ui.Secim(null, portlar.Select(p => new SecimOgesi(p, p)), varsayilan,
            portlar.Count == 0 ? "Seri port bulunamadı" : null);
        portSecim.Width = 170;
        var baglan = Ui.Buton(ind.Bagli ? "Bağlantıyı kes" : "İndikatöre bağlan", "ikincil", "simsek");

        // Redraws the reading, the three status badges and the connect caption, then re-gates the
        // weigh buttons.
        void guncelle()
        {
            // Whole kilograms with Turkish grouping, e.g. 12345.6 shows as "12.346"; with no
            // reading the dashes stay.
            deger.Text = ind.SonAgirlik is decimal d ? d.ToString("#,0", CultureInfo.GetCultureInfo("tr-TR")) : "-----";
            var rozet = ind.Bagli ? Ui.Rozet("İndikatör bağlı · " + ind.Port, "yesil")
                : ind.SonHata != null ? Ui.Rozet(ind.SonHata, "kirmizi") : Ui.Rozet("İndikatör bağlı değil", "gri");
            var kararlilik = ind.Bagli ? Ui.Rozet(ind.Kararli ? "Kararlı" : "Hareketli", ind.Kararli ? "yesil" : "sari") : Ui.Rozet("Kararlılık —", "gri");
            var sifir = ind.Bagli ? Ui.Rozet(ind.SifirGoruldu ? "Sıfıra döndü" : "Sıfır görülmedi", ind.SifirGoruldu ? "yesil" : "turuncu") : Ui.Rozet("Sıfır —", "gri");
            rozetler.Content = Ui.Yatay(6, rozet, kararlilik, sifir);
            DugmeMetni(baglan, ind.Bagli ? "Bağlantıyı kes" : "İndikatöre bağlan");
            Guncelle(girdiler, tartDugmeleri);
        }
        // Unsubscribing before subscribing keeps a re-loaded element from handling each change
        // twice. Unloaded detaches, so a page that has been left stops reacting to the shared
        // indicator.
        deger.Loaded += (_, _) => { ind.Degisti -= Olay; ind.Degisti += Olay; guncelle(); };
        deger.Unloaded += (_, _) => { ind.Degisti -= Olay; };
        // Change notifications are marshalled onto the display's dispatcher, so the event can be
        // raised from any thread.
        void ArayuzdeGuncelle() { deger.Dispatcher.BeginInvoke(new Action(guncelle)); }
        void Olay(object? s, EventArgs e) => ArayuzdeGuncelle();
        // The button toggles the connection. A failed open that throws InvalidOperationException
        // becomes an error notice instead of escaping the click.
        baglan.Click += (_, _) =>
        {
            if (ind.Bagli) ind.Kes();
            else if (string.IsNullOrEmpty(portSecim.SeciliDeger)) app.Bildir("uyari", "Bilgisayarda seri port bulunamadı. İndikatör kablosunu takın ya da USB-seri sürücüsünü kurun; ağırlığı elle de yazabilirsiniz (gerekçe zorunlu).");
            else try { ind.Baglan(portSecim.SeciliDeger!, baud); }
                catch (InvalidOperationException ex) { app.Bildir("hata", ex.Message); }
        };
        // Paints the initial state before Loaded fires, so the card never shows stale captions.
        guncelle();
        var sag = Ui.Yatay(8, portSecim, baglan);
        sag.VerticalAlignment = VerticalAlignment.Center;
        var orta = Ui.Dikey(8, rozetler, Ui.Ipucu($"RS232 / USB-seri indikatör seçilen COM portundan doğrudan okunur (baud {baud}, ağırlık deseni ve kararlılık Ayarlar › Program ayarlarında). Kararlı okuma yokken \"Tart\" düğmesi pasiftir. Bağlantı yoksa ağırlığı elle yazın: gerekçe zorunludur, fiş şüpheli işaretlenir."));
        orta.VerticalAlignment = VerticalAlignment.Center;
        // Three columns: the reading card sized to content, badges and hint taking the rest, port
        // picker and button at the right.
        var satir = new Grid();
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        orta.Margin = new Thickness(20, 0, 20, 0); Grid.SetColumn(orta, 1); Grid.SetColumn(sag, 2);
        satir.Children.Add(kart); satir.Children.Add(orta); satir.Children.Add(sag);
        return Ui.Kart(satir, "Kantar göstergesi");
    }
    /// <summary>İndikatörden kararlı ağırlık gelince elle yazılmamış alanları otomatik doldurur; tart düğmelerini kararlılığa göre etkinleştirir.</summary>
    static void Guncelle(List<AgirlikGirdisi> girdiler, List<Button> tartDugmeleri)
    {
        var ind = SeriIndikator.Ortak;
        foreach (var g in girdiler)
        {
            // While connected, every box not typed by hand follows the indicator: a stable reading
            // is written, a moving one clears the box, so an unsettled weight cannot be saved from
            // it. When disconnected the boxes keep their contents.
            if (ind.Bagli && !g.Elle) { g.Programatik = true; g.Kutu.Deger = ind.Kararli ? ind.SonAgirlik : null; g.Programatik = false; }
        }
        // A button is enabled when there is no connection (hand entry), when the reading is
        // stable, or when its input was typed. Example: connected and moving, with nothing typed,
        // leaves it disabled.
        for (int i = 0; i < tartDugmeleri.Count && i < girdiler.Count; i++)
            tartDugmeleri[i].IsEnabled = !ind.Bagli || ind.Kararli || girdiler[i].Elle;
    }
    static void DugmeMetni(Button dugme, string metin)
    {
        // İçerik ikon+metin ise yalnız yazı değişir; aksi hâlde düz metin.
        if (!YaziyiDegistir(dugme.Content, metin)) dugme.Content = metin;
    }
    /// <summary>
    /// Creates a weight box with a hand-entry reason and registers it. Typing a value marks it
    /// manual. Clearing the box hands it back to the indicator.
    /// </summary>
    static (UIElement Alan, AgirlikGirdisi Girdi) AgirlikAlani(string etiket, List<AgirlikGirdisi> girdiler, List<Button> dugmeler)
    {
        var kutu = Ui.Sayi(etiket, suffix: "kg", sade: true);
        var gerekce = Ui.Metin("Elle giriş gerekçesi", placeholder: "ör. indikatör kablosu arızalı", maxLength: 250);
        var g = new AgirlikGirdisi { Kutu = kutu, Gerekce = gerekce };
        kutu.Degisti += (_, _) =>
        {
            if (g.Programatik) return;
            g.Elle = kutu.Deger is not null;
            Guncelle(girdiler, dugmeler);
        };
        girdiler.Add(g);
        return (Ui.Form((kutu, AlanGenisligi.Yarim), (gerekce, AlanGenisligi.Yarim)), g);
    }
    /// <summary>
    /// Rounds half away from zero to whole kilograms, e.g. 12345.5 becomes 12346. An empty box
    /// yields 0, which every save path rejects.
    /// </summary>
    static long AgirlikAl(AgirlikGirdisi g) => g.Kutu.Deger is decimal d ? (long)Math.Round(d, 0, MidpointRounding.AwayFromZero) : 0;
    static UIElement RiskRozeti(Kayit? t)
    {
        // Risk applies only to sales. Other movements, a missing record, or an unknown risk state
        // show a dash.
        if (t is null || t.Metin("hareket_tipi") != "satis") return Ui.Yazi("—", true, 13, false, true);
        var metin = t.Metin("risk_durumu") switch { "yesil" => "Risk yeşil — yükleme serbest", "sari" => "Risk sarı — limite yakın, ofise haber verin", "kirmizi" => "Risk kırmızı — fiş ve irsaliye yönetici onayı ister", _ => "" };
        return metin.Length > 0 ? Ui.Rozet(metin, t.Metin("risk_durumu")) : Ui.Yazi("—", true, 13, false, true);
    }
    static UIElement SonFis(Uygulama app, Kayit son)
    {
        UIElement? satir = null;
        // A locked ticket shows only the lock reason. Print buttons appear only for completed
        // statuses, and the waybill only for outgoing movement types.
        if (son.Tam("kilitli") != 0)
            satir = Ui.Uyari("Fiş ve irsaliye basımı kilitli: " + son.Metin("kilit_nedeni") + ". Aracı bekletin; yönetici onayı gerekiyor.", "hata");
        else if (Ocb.Tamam.Contains(son.Metin("durum")))
        {
            var dugmeler = new List<UIElement> { Ui.Buton("Kantar fişi yazdır", "ana", "yazdir", () => Gezgin.Yazdir("tartim", son.Id, "kantar-fisi")) };
            if (Ocb.Cikis.Contains(son.Metin("hareket_tipi")))
                dugmeler.Add(Ui.Buton("Sevk irsaliyesi yazdır", "ikincil", "belge", () => Gezgin.Yazdir("tartim", son.Id, "sevk-irsaliyesi")));
            satir = Ui.Yatay(8, dugmeler.ToArray());
        }
        // Gross, tare and net in whole kilograms, then net tons to three decimals and volume to
        // two; a null volume prints as 0.
        var tarti = Ui.ZenginYazi(Tr.SayiBicim(son["brut_kg"], 0) + " / " + Tr.SayiBicim(son["dara_kg"], 0) + " / " + Tr.SayiBicim(son["net_kg"], 0) + " kg — ",
            (Tr.SayiBicim(son["net_ton"], 3) + " ton · " + Tr.SayiBicim(son["m3"] ?? 0, 2) + " m³", true));
        var tablo = Ui.TanimListesi(
            ("Fiş", Ui.Baglanti(son.Metin("fis_no"), () => Gezgin.Ac("tartim", son.Id))),
            ("Plaka", son.Metin("plaka")),
            ("Ürün", son.Bos("urun_id") ? string.Empty : app.GorunumAdi("urun", son.Tam("urun_id"))),
            ("Brüt / dara / net", tarti),
            ("İrsaliye", son.Metin("irsaliye_no")),
            ("Risk", RiskRozeti(son)),
            ("Dara güvenliği", son.Tam("supheli") != 0 ? OcbArayuz.NedenRozetleri(son["supheli_nedenleri"]) : Ui.Rozet("Temiz", "yesil")));
        return Ui.Kart(Ui.Dikey(12, tablo, satir), "Son fiş");
    }
    static UIElement CikisFormu(Uygulama app, SayfaBaglami b, Kayit t, List<AgirlikGirdisi> girdiler, List<Button> dugmeler, bool yazabilir)
    {
        // Minutes since the entry weighing, rounded half away from zero; an unreadable entry time
        // gives 0.
        int dk = Cevir.Tarih(t["ilk_tartim_zamani"]) is DateTime d ? (int)Math.Round((Saat.Simdi - d).TotalMinutes, MidpointRounding.AwayFromZero) : 0;
        string musteri = (t.Bos("cari_id") ? "—" : app.GorunumAdi("cari", t.Tam("cari_id"))) + (t.Bos("santiye_id") ? string.Empty : " · " + app.GorunumAdi("santiye", t.Tam("santiye_id")));
        var tablo = Ui.TanimListesi(
            ("Fiş", t.Metin("fis_no")),
            ("Plaka", Ui.ZenginYazi((t.Metin("plaka"), true), t.Bos("sofor_adi") ? string.Empty : " · " + t.Metin("sofor_adi"))),
            ("Hareket", Ocb.Hareket.GetValueOrDefault(t.Metin("hareket_tipi"), t.Metin("hareket_tipi"))),
            ("Müşteri", musteri),
            ("Ürün", t.Bos("urun_id") ? string.Empty : app.GorunumAdi("urun", t.Tam("urun_id"))),
            ("Giriş tartımı", Tr.SayiBicim(t["ilk_agirlik_kg"], 0) + " kg · " + Tr.TarihSaatBicim(t["ilk_tartim_zamani"]) + $" ({dk} dk önce)"),
            ("Risk", RiskRozeti(t)));
        var ic = Ui.Dikey(14, tablo);
        if (yazabilir)
        {
            // Incoming movements arrived loaded and leave empty; any other type leaves loaded.
            // Only the label depends on this.
            var (alan, g) = AgirlikAlani(Ocb.Giris.Contains(t.Metin("hareket_tipi")) ? "Çıkış ağırlığı (boş araç)" : "Çıkış ağırlığı (yüklü araç)", girdiler, dugmeler);
            var tart = Ui.Buton("Tart ve fişi kapat", "ana", "terazi", () =>
            {
                long agirlik = AgirlikAl(g);
                if (!KayitIslemleri.Dene(app, () =>
                {
                    // The ticket is read again inside the save, so one that another session closed
                    // after the page was drawn is rejected instead of being weighed twice.
                    var kayit = app.Bul("tartim", t.Id);
                    if (kayit is null || kayit.Metin("durum") != "ilk_tartim") throw new Hata("Çıkış tartımı yapılacak fiş bulunamadı ya da tamamlanmış.");
                    if (agirlik <= 0) throw new Hata("Ağırlık okunmadı; indikatörü bağlayın ya da ağırlığı elle yazıp gerekçe girin.");
                    // Only the second-weighing fields are written to the existing ticket.
                    var ikinci = new Kayit { ["ikinci_agirlik_kg"] = agirlik, ["ikinci_kaynak"] = g.Kaynak, ["ikinci_tartim_zamani"] = Tr.Simdi() };
                    if (g.SifirYok) ikinci["sifira_donmedi"] = 1;
                    string gerekce = Ocb.Metin(g.Gerekce.Deger);
                    // A new reason is appended to any earlier one with " / ", e.g. "kablo" then
                    // "ekran" gives "kablo / ekran".
                    if (gerekce.Length > 0) ikinci["manuel_gerekce"] = ((kayit.Bos("manuel_gerekce") ? string.Empty : kayit.Metin("manuel_gerekce") + " / ") + gerekce).Trim();
                    app.Kaydet("tartim", ikinci, t.Id);
                })) return;
                // Reached only when Dene reports success; a failed save returns above without
                // touching the indicator or the page.
                SeriIndikator.Ortak.TartimYapildi();
                KayitIslemleri.Duyur("tartim");
                app.Bildir("basari", "Çıkış tartımı tamamlandı: " + t.Metin("fis_no") + ".");
                // Clearing the parameters and setting "son" reloads to a fresh entry form with
                // this ticket's summary card.
                b.Parametreler.Clear(); b.Parametreler["son"] = t.Id.ToString(Inv); b.Yenile();
            });
            dugmeler.Add(tart);
            // Enter in the weight box clicks the button only while it is enabled, so the keyboard
            // obeys the same stability gating as the mouse.
            g.Kutu.Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter && tart.IsEnabled) { e.Handled = true; tart.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); } };
            ic.Children.Add(alan);
            ic.Children.Add(Ui.Yatay(8, tart, Ui.Buton("Vazgeç", "hayalet", null, () => { b.Parametreler.Clear(); b.Yenile(); })));
        }
        return Ui.Kart(ic, "Çıkış tartımı");
    }
    static UIElement GirisFormu(Uygulama app, SayfaBaglami b, long? ruhsatId, List<AgirlikGirdisi> girdiler, List<Button> dugmeler, bool yazabilir)
    {
        // "arac" is set when a vehicle is picked below; the reload then fills the form from that
        // vehicle and its last trip.
        long aracSec = Cevir.SayisalMi(Ocb.Metin(b.Al("arac"))) ? Cevir.Tam(Ocb.Metin(b.Al("arac"))) : 0;
        var varsayilan = new Dictionary<string, object?> { ["dara_turu"] = "anlik", ["hareket_tipi"] = "satis", ["ruhsat_id"] = ruhsatId, ["kantar_no"] = "k1", ["teslim_sekli"] = "ocak_teslim" };
        var arac = aracSec != 0 ? app.Bul("arac", aracSec) : null;
        var ipucu = Ui.Dikey(8);
        if (arac is not null)
        {
            varsayilan["arac_id"] = aracSec; varsayilan["plaka"] = arac["plaka"]; varsayilan["sofor_adi"] = arac["varsayilan_sofor"]; varsayilan["sofor_telefon"] = arac["sofor_telefon"];
            // The last five completed trips, newest first. The newest fills any listed field it
            // has a value for, overriding the defaults above.
            var seferler = app.Listele("tartim", new Kosul { ["arac_id"] = aracSec, ["durum"] = Ocb.Tamam }, "ikinci_tartim_zamani DESC", 5);
            if (seferler.Count > 0)
            {
                var son = seferler[0];
                foreach (string alan in new[] { "hareket_tipi", "cari_id", "santiye_id", "urun_id", "teslim_sekli", "nakliyeci_id", "ruhsat_id" }) if (!Cevir.NullVeyaBos(son[alan])) varsayilan[alan] = son[alan];
                ipucu.Children.Add(Ui.Ipucu("Son seferler: " + string.Join(" · ", seferler.Select(s => Tr.TarihBicim(s["ikinci_tartim_zamani"]) + " " + (s.Bos("cari_id") ? string.Empty : Tr.Kisalt(app.GorunumAdi("cari", s.Tam("cari_id")), 22)) + " / " + (s.Bos("urun_id") ? string.Empty : app.GorunumAdi("urun", s.Tam("urun_id")))))));
            }
            int? gun = arac.Bos("sabit_dara_tarihi") ? null : Ocb.GunFark(arac["sabit_dara_tarihi"], Tr.Bugun());
            // The fixed-tare hint needs a positive tare, an age within dara_gecerlilik_gun days
            // (default 30), and sabit_dara_izni non-zero (default 1). Example: a tare stored 12
            // days ago passes, one 31 days old does not.
            if (arac.Tam("sabit_dara_kg") > 0 && gun is int gecen && gecen <= Ocb.AyarTam(app, "dara_gecerlilik_gun", 30) && Ocb.AyarTam(app, "sabit_dara_izni", 1) != 0)
                ipucu.Children.Add(Ui.Uyari($"Kayıtlı dara geçerli: {Tr.SayiBicim(arac["sabit_dara_kg"], 0)} kg ({gecen} gün önce). Yüklü araçta \"Kayıtlı sabit dara\" seçip tek tartım yapabilirsiniz.", "bilgi"));
            if (arac.Tam("kara_liste") != 0) ipucu.Children.Add(Ui.Uyari("Bu araç kara listede.", "hata"));
            if (arac.Tam("son_dara_ort_kg") > 0)
                ipucu.Children.Add(Ui.Ipucu("Son 10 dara ortalaması: " + Tr.SayiBicim(arac["son_dara_ort_kg"], 0) + " kg · azami yüklü: " + Tr.SayiBicim(Ocb.AzamiAgirlik(app, arac), 0) + " kg"));
            // Müşteri risk hatırlatması: bakiye ve kalan avans (yaklaşık ton, liste+KDV fiyatıyla).
            if (varsayilan.TryGetValue("cari_id", out object? cariDeger) && !Cevir.Bos(cariDeger))
            {
                var cari = app.Bul("cari", Cevir.Tam(cariDeger));
                var risk = Ocb.CariRisk(app, cari);
                var riskSatiri = Ui.Yatay(6, Ui.Yazi("Müşteri risk durumu:"), OcbArayuz.RiskRozeti(risk.Durum));
                if (cari is not null && !cari.Bos("kantar_notu")) riskSatiri.Children.Add(Ui.Yazi(cari.Metin("kantar_notu"), false, 13, true, true));
                ipucu.Children.Add(riskSatiri);
                if (cari is not null && cari.Metin("odeme_sekli") == "avansli" && varsayilan.TryGetValue("urun_id", out object? urunDeger) && !Cevir.Bos(urunDeger))
                {
                    var urun = app.Bul("urun", Cevir.Tam(urunDeger));
                    // Unit price per ton including VAT, with 20 percent assumed when the product
                    // has no rate. Example: list price 500 gives 500 × 1.2 = 600.
                    decimal birim = (urun?.Ondalik("liste_fiyat_ton") ?? 0) * (1 + (urun is not null && urun["kdv_orani"] is not null ? urun.Ondalik("kdv_orani") : 20) / 100);
                    // A negative risk total is read as remaining advance, e.g. a total of -3000 at
                    // 600 per ton gives "5.0 ton". A zero or positive total shows 0.
                    if (birim > 0) ipucu.Children.Add(Ui.ZenginYazi("Kalan avans ≈ ", (Tr.SayiBicim(Math.Max(0, -risk.Toplam) / birim, 1) + " ton", true), " (liste fiyatıyla)"));
                }
            }
        }
        // Only active vehicles whose plate is not null can be picked.
        var araclar = app.Listele("arac", new Kosul { ["aktif"] = 1, ["plaka !="] = null! }, "plaka ASC");
        var aracSecim = Ui.Secim(null, araclar.Select(a => new SecimOgesi(a.Id.ToString(Inv), a.Metin("plaka") + " · " + (a.Bos("varsayilan_sofor") ? a.Metin("kod") : a.Metin("varsayilan_sofor")))), aracSec != 0 ? aracSec.ToString(Inv) : null, "Kayıtlı araç seç (son seferden doldur)");
        aracSecim.Width = 340;
        aracSecim.Kutu.SelectionChanged += (_, _) =>
        {
            // The guard returns when the selection equals the current "arac" parameter, so the
            // initial selection does not trigger an endless reload.
            if (aracSecim.SeciliDeger == (aracSec != 0 ? aracSec.ToString(Inv) : null)) return;
            b.Parametreler.Clear(); if (!string.IsNullOrEmpty(aracSecim.SeciliDeger)) b.Parametreler["arac"] = aracSecim.SeciliDeger!; b.Yenile();
        };
        var ic = Ui.Dikey(14, Ui.Yatay(8, aracSecim));
        if (ipucu.Children.Count > 0) ic.Children.Add(ipucu);
        // Users without write permission see the vehicle picker and hints but no form or weigh
        // button.
        if (!yazabilir) { ic.Children.Add(Ui.Uyari("Kantar fişi girme yetkiniz yok.", "bilgi")); return Ui.Kart(ic, "Yeni tartım (giriş)"); }
        var varlik = app.Varlik("tartim");
        var kontroller = new List<AlanKontrolu>();
        // Only fields the tartim entity actually defines get an input, each prefilled from the
        // defaults.
        foreach (string id in new[] { "hareket_tipi", "arac_id", "plaka", "sofor_adi", "sofor_telefon", "cari_id", "santiye_id", "urun_id", "teslim_sekli", "nakliyeci_id", "dara_turu", "ruhsat_id", "kantar_no" }) { var a = varlik.Alan(id); if (a is not null) kontroller.Add(Ui.AlanGirdisi(app, a, varsayilan.GetValueOrDefault(id))); }
        ic.Children.Add(Ui.Form(kontroller.Select(k => (k.Girdi, AlanGirdisi.Genislik(k.Alan))).ToArray()));
        var (agirlikAlani, g) = AgirlikAlani("Giriş ağırlığı", girdiler, dugmeler);
        ic.Children.Add(agirlikAlani);
        var tart = Ui.Buton("Tart ve kaydet", "ana", "terazi", () =>
        {
            long agirlik = AgirlikAl(g);
            long yeni = 0;
            if (!KayitIslemleri.Dene(app, () =>
            {
                var k = new Kayit();
                // Empty inputs are left out of the record rather than stored as blanks.
                foreach (var a in kontroller) { object? v = a.HesapDegeri(); if (!Cevir.NullVeyaBos(v)) k[a.Anahtar] = v; }
                if (agirlik <= 0) throw new Hata("Ağırlık okunmadı; indikatörü bağlayın ya da ağırlığı elle yazıp gerekçe girin.");
                string gerekce = Ocb.Metin(g.Gerekce.Deger);
                // An empty reason is stored as null. The zero flag is always written, as 1 or 0.
                k["ilk_agirlik_kg"] = agirlik; k["ilk_kaynak"] = g.Kaynak; k["ilk_tartim_zamani"] = Tr.Simdi(); k["manuel_gerekce"] = gerekce.Length > 0 ? gerekce : null; k["sifira_donmedi"] = g.SifirYok ? 1 : 0;
                yeni = app.Kaydet("tartim", k, null);
            })) return;
            SeriIndikator.Ortak.TartimYapildi();
            KayitIslemleri.Duyur("tartim");
            var yeniKayit = app.Bul("tartim", yeni);
            b.Parametreler.Clear();
            // The stored record is read back after the save. A status of "tamamlandi" means the
            // one weighing finished the ticket, so it is shown as "son". Otherwise the vehicle
            // waits in the list below for its exit weighing.
            if (yeniKayit!.Metin("durum") == "tamamlandi")
            {
                app.Bildir("basari", "Kayıtlı darayla tek tartım tamamlandı: " + yeniKayit.Metin("fis_no") + " · net " + Tr.SayiBicim(yeniKayit["net_kg"], 0) + " kg.");
                b.Parametreler["son"] = yeni.ToString(Inv);
            }
            else app.Bildir("basari", "Giriş tartımı kaydedildi: " + yeniKayit.Metin("fis_no") + " (" + yeniKayit.Metin("plaka") + " · " + Tr.SayiBicim(agirlik, 0) + " kg). Araç kantarda bekleyenler listesinde.");
            b.Yenile();
        });
        dugmeler.Add(tart);
        g.Kutu.Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter && tart.IsEnabled) { e.Handled = true; tart.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); } };
        ic.Children.Add(Ui.Yatay(8, tart));
        return Ui.Kart(ic, "Yeni tartım (giriş)");
    }
    static UIElement Bekleyenler(Uygulama app, SayfaBaglami b)
    {
        // Up to 50 open tickets, oldest first, so the longest-waiting vehicle is at the top.
        var liste = app.Listele("tartim", new Kosul { ["durum"] = "ilk_tartim" }, "ilk_tartim_zamani ASC", 50);
        bool cikisYetki = app.Kimlik.Izin("tartim", "yaz");
        var satirlar = liste.Select(t =>
        {
            int dk = Cevir.Tarih(t["ilk_tartim_zamani"]) is DateTime d ? (int)Math.Round((Saat.Simdi - d).TotalMinutes, MidpointRounding.AwayFromZero) : 0;
            return new object[] { Ui.Kalin(t.Metin("plaka")), Ocb.Hareket.GetValueOrDefault(t.Metin("hareket_tipi"), t.Metin("hareket_tipi")),
                t.Bos("cari_id") ? "—" : Tr.Kisalt(app.GorunumAdi("cari", t.Tam("cari_id")), 28),
                t.Bos("urun_id") ? string.Empty : app.GorunumAdi("urun", t.Tam("urun_id")),
                Tr.SayiBicim(t["ilk_agirlik_kg"], 0), Ui.Rozet(dk + " dk", dk > 90 ? "kirmizi" : dk > 45 ? "sari" : "gri"),
                t.Metin("hareket_tipi") == "satis" ? OcbArayuz.RiskRozeti(t.Metin("risk_durumu")) : null,
                cikisYetki ? Ui.Buton("Çıkış tartımı", "ikincil", "terazi", () => { b.Parametreler.Clear(); b.Parametreler["id"] = t.Id.ToString(Inv); b.Yenile(); }) : null };
        }).ToList();
        // The row click indexes liste directly, so the rows must stay in the same order as the
        // query result.
        return Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Plaka"), new TabloSutunu("Hareket"), new TabloSutunu("Müşteri", false, "2*"), new TabloSutunu("Ürün", false, "1.4*"),
                new TabloSutunu("Giriş (kg)", true), new TabloSutunu("Bekleme"), new TabloSutunu("Risk"), new TabloSutunu(string.Empty) }, satirlar,
            null, i => Gezgin.Ac("tartim", liste[i].Id), "Kantarda bekleyen araç yok.", true, null, true), "Kantarda bekleyen araçlar (" + liste.Count + ")");
    }
    /// <summary>Boş araç ağırlığını sabit dara olarak kaydeder.</summary>
    static UIElement DaraYenile(Uygulama app, SayfaBaglami b, List<AgirlikGirdisi> girdiler, List<Button> dugmeler)
    {
        // Only truck and tractor-trailer types can have their tare renewed here.
        var araclar = app.Listele("arac", new Kosul { ["aktif"] = 1, ["tur"] = new[] { "kamyon_ozmal", "kamyon_nakliyeci", "kamyon_musteri", "cekici_dorse" } }, "plaka ASC");
        var secim = Ui.Secim("Araç", araclar.Select(a => new SecimOgesi(a.Id.ToString(Inv), a.Metin("plaka") + (a.Tam("sabit_dara_kg") > 0 ? " · " + Tr.SayiBicim(a["sabit_dara_kg"], 0) + " kg (" + Tr.TarihBicim(a["sabit_dara_tarihi"]) + ")" : " · kayıtlı dara yok"))), null, "Seçiniz…");
        var kutu = Ui.Sayi("Boş araç ağırlığı", suffix: "kg", sade: false);
        // The input joins the shared lists, so the indicator fills it and its button follows the
        // same stability gating.
        var g = new AgirlikGirdisi { Kutu = kutu, Gerekce = Ui.Metin(null) };
        kutu.Degisti += (_, _) =>
        {
            if (g.Programatik) return;
            g.Elle = kutu.Deger is not null;
            Guncelle(girdiler, dugmeler);
        };
        girdiler.Add(g);
        var buton = Ui.Buton("Göstergedeki ağırlığı sabit dara yap", "ikincil", "kaydet", () =>
        {
            long agirlik = AgirlikAl(g);
            Kayit? arac = null;
            if (!KayitIslemleri.Dene(app, () =>
            {
                // An empty or non-numeric selection converts to 0 and is rejected as "no vehicle
                // chosen".
                long id = Cevir.Tam(secim.SeciliDeger);
                arac = id != 0 ? app.Bul("arac", id) : null;
                if (arac is null) throw new Hata("Darası yenilenecek aracı seçin.");
                if (agirlik <= 0) throw new Hata("Ağırlık okunmadı.");
                // A hand-typed or unstable-source tare is accepted only from a user that
                // Ocb.Yonetici approves.
                if (g.Kaynak != "indikator" && !Ocb.Yonetici(app)) throw new Hata("Sabit dara yalnızca boş araçla indikatörden okunarak yenilenir (elle giriş yalnızca yönetici).");
                // Stores the tare with today's date; that date starts the validity window checked
                // by the entry form's hint.
                app.Kaydet("arac", new Kayit { ["sabit_dara_kg"] = agirlik, ["sabit_dara_tarihi"] = Tr.Bugun() }, id);
            })) return;
            KayitIslemleri.Duyur("arac");
            app.Bildir("basari", arac!.Metin("plaka") + " için kayıtlı dara " + Tr.SayiBicim(agirlik, 0) + " kg olarak yenilendi.");
            b.Yenile();
        });
        dugmeler.Add(buton);
        // The hint reads the validity period from the same dara_gecerlilik_gun setting, with the
        // same default of 30 days.
        return Ui.Kart(Ui.Dikey(12, Ui.Ipucu("Boş aracı kantara alın, göstergeden kararlı okuma geldiğinde aracı seçip kaydedin. Sabit dara " + Ocb.AyarTam(app, "dara_gecerlilik_gun", 30) + " gün geçerlidir."),
            Ui.Form((secim, AlanGenisligi.Yarim), (kutu, AlanGenisligi.Yarim)), Ui.Yatay(8, buton)), "Kayıtlı darayı yenile (boş araç)");
    }
}
