/*
 * Fills an application with a linked data set for two quarry licences: settings and users first,
 * then accounts, licences, products, sites, contracts, staff, trucks and machines, then about
 * three months of stock slips, production, weighbridge trips, invoices, payments, explosives
 * movements and machine logs, and last a period lock. Every record goes through app.Kaydet, and
 * the returned id is kept under a short string key so later steps can link to it. That fixes the
 * order: accounts before the licence that names its holder, products and sites before contracts,
 * trips before the invoices built from them, and invoices before their payments. Later stages
 * re-read stored weighing tickets and invoices through app.Listele, app.Bul and a SQL sum instead
 * of reusing in-memory values. Dates are written as day offsets passed to Gun and Isgunu, not as
 * fixed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Veri;

namespace OcakBasiPro;

/// <summary>
/// Demo verisi: Kestel'de bir kalker ocağı ile kırma-eleme tesisi, Gürsu'da rödovansla işletilen bir kum-çakıl ocağı.
/// Tarihler bugüne göre kaydırılır.
/// </summary>
public static partial class OcbDemo
{
    /// <summary>
    /// Assigned at the start of Yukle. The null! initialiser only silences the nullable warning, so
    /// a read before Yukle has run sees null.
    /// </summary>
    static Uygulama app = null!;
    /// <summary>
    /// Id of the first licence, set when that licence is saved. It is then used as ruhsat_id for
    /// products, staff, vehicles, machines, stock slips, blasts and purchase invoices. The second
    /// licence id is only a local in Yukle.
    /// </summary>
    static long r1;
    /// <summary>
    /// Maps a product key to its stored id. Yukle reassigns it, so a second call does not keep ids
    /// from an earlier run. Contracts, stock lines, scenarios and the stock count all use these
    /// keys.
    /// </summary>
    static Dictionary<string, long> urun = new();
    /// <summary>
    /// Maps a staff key to its stored id. Yukle rebuilds it, and production slips, blasts and
    /// machine logs use it to fill responsible-person, shot-firer, supervisor and operator ids.
    /// </summary>
    static Dictionary<string, long> personel = new();
    /// <summary>
    /// Maps a vehicle key to an Arac. The Arac holds the stored id together with the plate, driver,
    /// driver phone, tare, net range, fixed tare and axle count listed for that truck. Sefer is
    /// called with these same keys.
    /// </summary>
    static Dictionary<string, Arac> arac = new();
    /// <summary>
    /// Maps a scenario key to its Senaryo. Yukle fills it before the daily trips, and every Sefer
    /// call names one of these keys.
    /// </summary>
    static Dictionary<string, Senaryo> senaryo = new();
    /// <summary>
    /// For each vehicle key, holds the earliest moment the vehicle may start its next trip. A key
    /// that is absent counts as DateTime.MinValue, so a vehicle that has not been used yet is
    /// always free.
    /// </summary>
    static Dictionary<string, DateTime> musait = new();

    public static void Yukle(Uygulama app)
    {
        // Must be stored before anything else, because the static helpers called below are given
        // no app argument of their own.
        OcbDemo.app = app;
        // Today's date as a string. It is compared with invoice and due dates through
        // string.CompareOrdinal and passed to Min, so it needs the same text form as those dates.
        string bugun = Tr.Bugun();
        // The current year. Licence due dates, the tender number, the purchase permit numbers and
        // the state-royalty payment are built from it, and so is the final DonemKilitle call on
        // the year before.
        int yil = Saat.Bugun.Year;

        // ---- Ayarlar ----
        app.AyarYaz("firma_adi", "Kestel Agrega Madencilik San. ve Tic. A.Ş.");
        // Company settings are written one key at a time through AyarYaz. Each call is separate,
        // so their order does not matter.
        app.AyarYaz("firma_adres", "Kozluören Mah. Taşlıtepe Mevkii No: 4, Kestel / Bursa");
        app.AyarYaz("firma_telefon", "0224 372 41 85");
        app.AyarYaz("firma_eposta", "kantar@tasocagi-demo.example");
        app.AyarYaz("firma_vergi_dairesi", "Kestel");
        app.AyarYaz("firma_vergi_no", Demo.Vkn());

        // ---- Kullanıcılar ----
        long kantarci1 = app.KullaniciOlustur("Murat Kaya", "kantarci@demo.local", "Demo1234", "kantarci");
        long kantarci2 = app.KullaniciOlustur("Ramazan Çelik", "kantarci2@demo.local", "Demo1234", "kantarci");
        app.KullaniciOlustur("Elif Şahin", "ofis@demo.local", "Demo1234", "ofis");
        app.KullaniciOlustur("Hakan Yıldız", "uretim@demo.local", "Demo1234", "uretim");
        app.KullaniciOlustur("Serkan Aydın", "nezaretci@demo.local", "Demo1234", "nezaretci");

        // ---- Cariler ----
        var cariKayitlari = new List<(string anahtar, Kayit k)>()
        {
            ("uludag", new Kayit {
                ["unvan"] = "Uludağ Hazır Beton A.Ş.", ["tur"] = "musteri", ["musteri_tipi"] = "hazir_beton",
                ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Uludağ", ["e_fatura_mukellefi"] = 1, ["e_irsaliye_mukellefi"] = 1,
                ["yetkili_kisi"] = "Tamer Bozkurt", ["il"] = "Bursa", ["ilce"] = "Gürsu",
                ["odeme_sekli"] = "vadeli", ["vade_gun"] = 45, ["risk_limiti"] = 900000,
                ["kantar_notu"] = "Kendi araçlarıyla ocak teslim alır.",
            }),
            ("nilufer", new Kayit {
                ["unvan"] = "Nilüfer Yapı İnşaat Taahhüt Ltd. Şti.", ["tur"] = "musteri", ["musteri_tipi"] = "muteahhit",
                ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Nilüfer", ["e_fatura_mukellefi"] = 1, ["e_irsaliye_mukellefi"] = 1,
                ["yetkili_kisi"] = "Orhan Ateş", ["il"] = "Bursa", ["ilce"] = "Nilüfer",
                ["odeme_sekli"] = "cek_senet", ["vade_gun"] = 30, ["risk_limiti"] = 350000,
            }),
            ("belediye", new Kayit {
                ["unvan"] = "Osmangazi Belediyesi Fen İşleri Müdürlüğü", ["tur"] = "musteri", ["musteri_tipi"] = "belediye_kamu",
                ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Osmangazi", ["e_fatura_mukellefi"] = 1,
                ["yetkili_kisi"] = "Yol Bakım Şefliği", ["il"] = "Bursa", ["ilce"] = "Osmangazi",
                ["odeme_sekli"] = "vadeli", ["vade_gun"] = 60, ["risk_kontrolu"] = 0,
                ["kantar_notu"] = "Kamu işi: irsaliyeye ihale kayıt numarası yazılır.",
            }),
            ("asfalt", new Kayit {
                ["unvan"] = "Bursa Asfalt Yol Yapım A.Ş.", ["tur"] = "musteri", ["musteri_tipi"] = "asfalt",
                ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Yıldırım", ["e_fatura_mukellefi"] = 1, ["e_irsaliye_mukellefi"] = 1,
                ["yetkili_kisi"] = "Gökhan Ersoy", ["il"] = "Bursa", ["ilce"] = "Kestel",
                ["odeme_sekli"] = "vadeli", ["vade_gun"] = 30, ["risk_limiti"] = 600000,
            }),
            ("kaya", new Kayit {
                ["unvan"] = "Kaya Yapı Malzemeleri — Hüseyin Kaya", ["tur"] = "musteri", ["musteri_tipi"] = "bayi",
                ["vkn_tckn"] = Demo.Tckn(), ["vergi_dairesi"] = "İnegöl",
                ["yetkili_kisi"] = "Hüseyin Kaya", ["il"] = "Bursa", ["ilce"] = "İnegöl",
                ["odeme_sekli"] = "avansli", ["vade_gun"] = 0,
                ["kantar_notu"] = "Avanslı çalışır; kalan avans tonunu ekranda kontrol edin.",
            }),
            ("gokdere", new Kayit {
                ["unvan"] = "Gökdere Konut Yapı Kooperatifi", ["tur"] = "musteri", ["musteri_tipi"] = "muteahhit",
                ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Yıldırım",
                ["yetkili_kisi"] = "Kadir Uçar", ["il"] = "Bursa", ["ilce"] = "Yıldırım",
                ["odeme_sekli"] = "cek_senet", ["vade_gun"] = 30, ["risk_limiti"] = 120000,
            }),
            ("erdem", new Kayit {
                ["unvan"] = "Erdem Yapı Taahhüt Ltd. Şti.", ["tur"] = "musteri", ["musteri_tipi"] = "muteahhit",
                ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Osmangazi",
                ["yetkili_kisi"] = "Selim Erdem", ["il"] = "Bursa", ["ilce"] = "Osmangazi",
                ["odeme_sekli"] = "cek_senet", ["vade_gun"] = 30, ["risk_limiti"] = 200000,
            }),
            ("yilmaz", new Kayit {
                ["unvan"] = "Yılmaz Nakliyat — Ahmet Yılmaz", ["tur"] = "nakliyeci", ["vkn_tckn"] = Demo.Tckn(),
                ["vergi_dairesi"] = "Kestel", ["yetkili_kisi"] = "Ahmet Yılmaz",
                ["il"] = "Bursa", ["ilce"] = "Kestel", ["nakliye_tevkifat_uygula"] = 1,
                ["iban"] = Demo.Iban(), ["odeme_sekli"] = "vadeli", ["vade_gun"] = 15,
            }),
            ("dogan", new Kayit {
                ["unvan"] = "Doğan Hafriyat Nakliye Ltd. Şti.", ["tur"] = "nakliyeci", ["vkn_tckn"] = Demo.Vkn(),
                ["vergi_dairesi"] = "Yıldırım", ["yetkili_kisi"] = "Cengiz Doğan",
                ["il"] = "Bursa", ["ilce"] = "Yıldırım", ["nakliye_tevkifat_uygula"] = 1,
                ["iban"] = Demo.Iban(), ["odeme_sekli"] = "vadeli", ["vade_gun"] = 15,
            }),
            ("patlayici", new Kayit {
                ["unvan"] = "Marmara Patlayıcı Madde Ticaret A.Ş.", ["tur"] = "tedarikci", ["vkn_tckn"] = Demo.Vkn(),
                ["vergi_dairesi"] = "Gebze", ["il"] = "Kocaeli", ["ilce"] = "Gebze",
                ["odeme_sekli"] = "vadeli", ["vade_gun"] = 30,
            }),
            ("petrol", new Kayit {
                ["unvan"] = "Kestel Petrol Ürünleri Ltd. Şti.", ["tur"] = "tedarikci", ["vkn_tckn"] = Demo.Vkn(),
                ["vergi_dairesi"] = "Kestel", ["il"] = "Bursa", ["ilce"] = "Kestel",
                ["odeme_sekli"] = "vadeli", ["vade_gun"] = 15,
            }),
            ("servis", new Kayit {
                ["unvan"] = "Bursa İş Makinaları Servis San. Tic.", ["tur"] = "tedarikci", ["vkn_tckn"] = Demo.Vkn(),
                ["vergi_dairesi"] = "Nilüfer", ["il"] = "Bursa", ["ilce"] = "Nilüfer",
                ["odeme_sekli"] = "vadeli", ["vade_gun"] = 30,
            }),
            ("mapeg", new Kayit {
                ["unvan"] = "MAPEG — Devlet hakkı ve ruhsat harçları", ["tur"] = "tedarikci",
                ["il"] = "Ankara", ["odeme_sekli"] = "pesin", ["vade_gun"] = 0, ["risk_kontrolu"] = 0,
            }),
            ("sukru", new Kayit {
                ["unvan"] = "Şükrü Arslan (ruhsat sahibi)", ["tur"] = "ruhsat_sahibi", ["vkn_tckn"] = Demo.Tckn(),
                ["vergi_dairesi"] = "Gürsu", ["il"] = "Bursa", ["ilce"] = "Gürsu",
                ["iban"] = Demo.Iban(), ["odeme_sekli"] = "vadeli", ["vade_gun"] = 10, ["risk_kontrolu"] = 0,
            }),
        };
        // Local map from account key to stored id. Licence, site, contract, vehicle, scenario,
        // payment and invoice records all read their cari_id from it, so every key they use must
        // appear in the list above.
        var cariId = new Dictionary<string, long>();
        foreach (var (anahtar, k) in cariKayitlari)
        {
            // Ekle is called for its effect on k here: its return value is thrown away and k
            // itself is saved two lines later. Each account gets a phone, an address and aktif =
            // 1.
            Ekle(k, new Kayit { ["telefon"] = Demo.Telefon(), ["adres"] = Demo.Adres("Bursa"), ["aktif"] = 1 });
            // Carriers, suppliers and the licence holder get risk_kontrolu = 0. A customer keeps
            // whatever risk fields its own entry sets.
            if (k.Metin("tur") != "musteri") Ekle(k, new Kayit { ["risk_kontrolu"] = 0 });
            // A null third argument saves a new record. Further down the same call is made with an
            // existing id (the blacklist update, the ticket reviews) to update that record. The
            // last argument S is passed unchanged to every Kaydet call in the file.
            cariId[anahtar] = app.Kaydet("cari", k, null, null, S);
        }

        // ---- Maden ruhsatları ----
        r1 = app.Kaydet("ruhsat", new Kayit
        {
            ["ad"] = "Kestel Kalker Ocağı ve Kırma-Eleme Tesisi", ["ruhsat_no"] = "İR: 85421", ["erisim_no"] = "3301245",
            ["ruhsat_turu"] = "isletme", ["maden_grubu"] = "II_a", ["maden_cinsi"] = "Kalker", ["isletme_sekli"] = "ruhsat_sahibi",
            ["il"] = "Bursa", ["ilce"] = "Kestel", ["koy_mevki"] = "Kozluören — Taşlıtepe mevkii",
            ["alan_hektar"] = 48.6m, ["alan_durumu"] = "orman", ["irsaliye_seri"] = "KKO",
            ["devlet_hakki_orani"] = 4, ["asgari_birim_fiyat"] = 92.5m, ["asgari_yil"] = yil.ToString(Inv),
            ["kaya_yogunlugu"] = 2.65m, ["patlayici_depo_kapasite_kg"] = 5000,
            ["ruhsat_bitis"] = Gun(365 * 6), ["isletme_izni_bitis"] = Gun(48),
            ["orman_izni_bitis"] = Gun(150), ["ced_karar_no"] = "ÇED Olumlu — 12.03.2019 / 5621",
            ["kantar_muayene_bitis"] = Gun(26),
            ["patlayici_izin_bitis"] = Gun(41), ["patlayici_depo_izni_bitis"] = Gun(220),
            ["mapeg_rapor_son"] = (yil + 1) + "-04-30",
            ["devlet_hakki_odeme_son"] = (yil + 1) + "-06-30",
            ["aktif"] = 1,
            ["notlar"] = "Orman izinli saha: devlet hakkına %30 ek pay uygulanır. Kantar 1 (60 t) ana giriş kantarı.",
        }, null, null, S);
        // The second licence points its ruhsat_sahibi_cari_id at the licence-holder account, so
        // the account loop must run first. Its royalty rate and yearly minimum appear in the
        // fields, and the royalty invoice near the end reuses the unit price of 35.
        long r2 = app.Kaydet("ruhsat", new Kayit
        {
            ["ad"] = "Gürsu Dere Kum-Çakıl Ocağı", ["ruhsat_no"] = "İR: 77310", ["erisim_no"] = "3289014",
            ["ruhsat_turu"] = "isletme", ["maden_grubu"] = "I_a", ["maden_cinsi"] = "Kum-çakıl", ["isletme_sekli"] = "rodovans",
            ["ruhsat_sahibi_cari_id"] = cariId["sukru"],
            ["il"] = "Bursa", ["ilce"] = "Gürsu", ["koy_mevki"] = "Kazıklı — Dere yatağı",
            ["alan_hektar"] = 12.4m, ["alan_durumu"] = "hazine", ["irsaliye_seri"] = "GDK",
            ["devlet_hakki_orani"] = 2, ["asgari_birim_fiyat"] = 61, ["asgari_yil"] = (yil - 1).ToString(Inv),
            ["rodovans_birim_ton"] = 35, ["rodovans_asgari_yillik"] = 600000,
            ["ruhsat_bitis"] = Gun(365 * 4), ["isletme_izni_bitis"] = Gun(330), ["orman_izni_bitis"] = Gun(-12),
            ["ced_karar_no"] = "ÇED Gerekli Değildir — 2021 / 1184",
            ["kantar_muayene_bitis"] = Gun(410),
            ["mapeg_rapor_son"] = (yil + 1) + "-04-30",
            ["devlet_hakki_odeme_son"] = (yil + 1) + "-06-30",
            ["aktif"] = 1,
            ["notlar"] = "Hazine arazisi kullanım izni yenilemesi bekleniyor. Rödovans: ton başı 35 ₺, yıllık asgari 600.000 ₺.",
        }, null, null, S);

        // ---- Ürünler ----
        var urunKayit = new List<(string anahtar, Kayit k)>()
        {
            ("tuv", new Kayit { ["ad"] = "Tüvenan kalker (0-400)", ["urun_kodu"] = "TUV", ["urun_turu"] = "tuvenan", ["tane_araligi_mm"] = "0-400", ["ruhsat_id"] = r1, ["yigin_yogunlugu"] = 1.70m, ["liste_fiyat_ton"] = 120, ["emsal_birim_fiyat"] = 120, ["siralama"] = 90, ["kritik_stok_ton"] = 1500 }),
            ("kk", new Kayit { ["ad"] = "0-5 Kırma kum", ["urun_kodu"] = "KK05", ["urun_turu"] = "kirma_kum", ["tane_araligi_mm"] = "0-5", ["ruhsat_id"] = r1, ["yigin_yogunlugu"] = 1.60m, ["liste_fiyat_ton"] = 360, ["liste_fiyat_m3"] = 575, ["emsal_birim_fiyat"] = 330, ["siralama"] = 10, ["kritik_stok_ton"] = 400 }),
            ("m1", new Kayit { ["ad"] = "5-12 Mıcır (No.1)", ["urun_kodu"] = "MC1", ["urun_turu"] = "micir", ["tane_araligi_mm"] = "5-12", ["ruhsat_id"] = r1, ["yigin_yogunlugu"] = 1.45m, ["liste_fiyat_ton"] = 390, ["liste_fiyat_m3"] = 565, ["emsal_birim_fiyat"] = 355, ["siralama"] = 20, ["kritik_stok_ton"] = 300 }),
            ("m2", new Kayit { ["ad"] = "12-19 Mıcır (No.2)", ["urun_kodu"] = "MC2", ["urun_turu"] = "micir", ["tane_araligi_mm"] = "12-19", ["ruhsat_id"] = r1, ["yigin_yogunlugu"] = 1.42m, ["liste_fiyat_ton"] = 380, ["emsal_birim_fiyat"] = 345, ["siralama"] = 30, ["kritik_stok_ton"] = 300 }),
            ("m3", new Kayit { ["ad"] = "19-25 Mıcır (No.3)", ["urun_kodu"] = "MC3", ["urun_turu"] = "micir", ["tane_araligi_mm"] = "19-25", ["ruhsat_id"] = r1, ["yigin_yogunlugu"] = 1.40m, ["liste_fiyat_ton"] = 370, ["emsal_birim_fiyat"] = 335, ["siralama"] = 40, ["kritik_stok_ton"] = 250 }),
            ("stab", new Kayit { ["ad"] = "0-31,5 Stabilize (PMT)", ["urun_kodu"] = "PMT", ["urun_turu"] = "stabilize", ["tane_araligi_mm"] = "0-31,5", ["ruhsat_id"] = r1, ["yigin_yogunlugu"] = 1.80m, ["liste_fiyat_ton"] = 260, ["emsal_birim_fiyat"] = 240, ["siralama"] = 50, ["kritik_stok_ton"] = 600 }),
            ("bal", new Kayit { ["ad"] = "30-60 Balast", ["urun_kodu"] = "BLS", ["urun_turu"] = "balast", ["tane_araligi_mm"] = "30-60", ["ruhsat_id"] = r1, ["yigin_yogunlugu"] = 1.50m, ["liste_fiyat_ton"] = 340, ["emsal_birim_fiyat"] = 310, ["siralama"] = 60, ["kritik_stok_ton"] = 200 }),
            ("kumcakil", new Kayit { ["ad"] = "Dere kum-çakılı (0-60)", ["urun_kodu"] = "DKC", ["urun_turu"] = "dere_kum_cakil", ["tane_araligi_mm"] = "0-60", ["ruhsat_id"] = r2, ["yigin_yogunlugu"] = 1.65m, ["varsayilan_fiyat_birimi"] = "m3", ["liste_fiyat_ton"] = 290, ["liste_fiyat_m3"] = 480, ["emsal_birim_fiyat"] = 270, ["siralama"] = 70, ["kritik_stok_ton"] = 500 }),
            ("yikkum", new Kayit { ["ad"] = "Yıkanmış kum (0-4)", ["urun_kodu"] = "YKM", ["urun_turu"] = "yikanmis_kum", ["tane_araligi_mm"] = "0-4", ["ruhsat_id"] = r2, ["yigin_yogunlugu"] = 1.55m, ["varsayilan_fiyat_birimi"] = "m3", ["liste_fiyat_ton"] = 420, ["liste_fiyat_m3"] = 650, ["emsal_birim_fiyat"] = 390, ["siralama"] = 80, ["kritik_stok_ton"] = 200 }),
        };
        // Rebuilt from scratch, then filled by the loop below under the same keys as the list, so
        // contracts and stock lines can use urun["m1"] and similar.
        urun = new Dictionary<string, long>();
        // Bulk density per product key. It is read before saving and used later by the stock count
        // to convert tonnes to cubic metres and back.
        var yogunluk = new Dictionary<string, decimal>();
        foreach (var (anahtar, k) in urunKayit)
        {
            // Read from the entry itself before Kaydet, so the count below does not need to load
            // the product again.
            yogunluk[anahtar] = k.Ondalik("yigin_yogunlugu");
            // Every product is stocked and gets KDV rate 20 and aktif = 1. Here the result of Ekle
            // is passed straight to Kaydet.
            urun[anahtar] = app.Kaydet("urun", Ekle(k, new Kayit { ["stoklu_mu"] = 1, ["kdv_orani"] = 20, ["aktif"] = 1 }), null, null, S);
        }

        // ---- Şantiyeler ----
        var santiyeKayit = new List<(string anahtar, Kayit k)>()
        {
            ("gorukle", new Kayit { ["ad"] = "Görükle Konutları 2. Etap", ["cari_id"] = cariId["nilufer"], ["il"] = "Bursa", ["ilce"] = "Nilüfer",
                ["mesafe_km"] = 32, ["santiye_sefi"] = "İnş. Müh. Barış Kurt",
                ["nakliye_satis_ton"] = 85, ["nakliye_alis_ton"] = 70 }),
            ("ozluce", new Kayit { ["ad"] = "Özlüce Ticaret Merkezi", ["cari_id"] = cariId["nilufer"], ["il"] = "Bursa", ["ilce"] = "Nilüfer",
                ["mesafe_km"] = 28, ["santiye_sefi"] = "Tekn. Sinan Aksoy",
                ["nakliye_satis_ton"] = 80, ["nakliye_alis_ton"] = 65 }),
            ("demirtas", new Kayit { ["ad"] = "Demirtaş Grup Yolu Stabilize Serimi", ["cari_id"] = cariId["belediye"], ["il"] = "Bursa", ["ilce"] = "Osmangazi",
                ["mesafe_km"] = 18, ["santiye_sefi"] = "Kontrol Müh. Aylin Er", ["ihale_kayit_no"] = yil.ToString(Inv) + "/412345",
                ["nakliye_satis_ton"] = 60, ["nakliye_alis_ton"] = 48 }),
            ("plenti", new Kayit { ["ad"] = "Kestel Asfalt Plenti", ["cari_id"] = cariId["asfalt"], ["il"] = "Bursa", ["ilce"] = "Kestel",
                ["mesafe_km"] = 9, ["santiye_sefi"] = "Plent Şefi Levent Güç",
                ["nakliye_satis_ton"] = 40, ["nakliye_alis_ton"] = 32 }),
            ("gokdere", new Kayit { ["ad"] = "Gökdere Kooperatif Şantiyesi", ["cari_id"] = cariId["gokdere"], ["il"] = "Bursa", ["ilce"] = "Yıldırım",
                ["mesafe_km"] = 15, ["santiye_sefi"] = "Kadir Uçar",
                ["nakliye_satis_ton"] = 55, ["nakliye_alis_ton"] = 45 }),
            ("gursu", new Kayit { ["ad"] = "Uludağ Hazır Beton Gürsu Santrali", ["cari_id"] = cariId["uludag"], ["il"] = "Bursa", ["ilce"] = "Gürsu",
                ["mesafe_km"] = 12, ["santiye_sefi"] = "Santral Şefi Erkan Tunç",
                ["nakliye_satis_ton"] = 50, ["nakliye_alis_ton"] = 40 }),
            ("inegol", new Kayit { ["ad"] = "Kaya Yapı İnegöl Deposu", ["cari_id"] = cariId["kaya"], ["il"] = "Bursa", ["ilce"] = "İnegöl",
                ["mesafe_km"] = 45, ["nakliye_satis_ton"] = 110, ["nakliye_alis_ton"] = 90 }),
        };
        // Site key to id. The sales contracts and trip scenarios attach deliveries to these sites.
        var santiyeId = new Dictionary<string, long>();
        foreach (var (anahtar, k) in santiyeKayit)
            santiyeId[anahtar] = app.Kaydet("santiye", Ekle(k, new Kayit { ["telefon"] = Demo.Telefon(), ["adres"] = Demo.Adres("Bursa"), ["aktif"] = 1 }), null, null, S);

        // ---- Satış sözleşmeleri ----
        foreach (var k in new[]
        {
            new Kayit { ["cari_id"] = cariId["uludag"], ["urun_id"] = urun["m1"], ["teslim_sekli"] = "ocak_teslim", ["fiyat_birimi"] = "ton", ["birim_fiyat"] = 355, ["sozlesme_miktar"] = 6000, ["baslangic"] = Gun(-120), ["bitis"] = Gun(245), ["durum"] = "aktif", ["notlar"] = "45 gün vade; aylık iki fatura." },
            new Kayit { ["cari_id"] = cariId["uludag"], ["urun_id"] = urun["m2"], ["teslim_sekli"] = "ocak_teslim", ["fiyat_birimi"] = "ton", ["birim_fiyat"] = 345, ["sozlesme_miktar"] = 5000, ["baslangic"] = Gun(-120), ["bitis"] = Gun(245), ["durum"] = "aktif" },
            new Kayit { ["cari_id"] = cariId["uludag"], ["urun_id"] = urun["kk"], ["teslim_sekli"] = "ocak_teslim", ["fiyat_birimi"] = "ton", ["birim_fiyat"] = 330, ["sozlesme_miktar"] = 5000, ["baslangic"] = Gun(-120), ["bitis"] = Gun(245), ["durum"] = "aktif" },
            new Kayit { ["cari_id"] = cariId["nilufer"], ["santiye_id"] = santiyeId["gorukle"], ["urun_id"] = urun["stab"], ["teslim_sekli"] = "santiye_teslim", ["fiyat_birimi"] = "ton", ["birim_fiyat"] = 250, ["sozlesme_miktar"] = 900, ["baslangic"] = Gun(-100), ["bitis"] = Gun(12), ["durum"] = "aktif", ["notlar"] = "Nakliye şantiye tarifesinden (85 ₺/ton) ayrı kalem." },
            new Kayit { ["cari_id"] = cariId["belediye"], ["santiye_id"] = santiyeId["demirtas"], ["urun_id"] = urun["stab"], ["teslim_sekli"] = "santiye_teslim", ["fiyat_birimi"] = "ton", ["birim_fiyat"] = 330, ["fiyata_nakliye_dahil"] = 1, ["sozlesme_miktar"] = 2500, ["baslangic"] = Gun(-95), ["bitis"] = Gun(90), ["durum"] = "aktif", ["notlar"] = "İhale birim fiyatı nakliye dahil; devlet hakkı için nakliye payı ayrılır." },
            new Kayit { ["cari_id"] = cariId["asfalt"], ["santiye_id"] = santiyeId["plenti"], ["urun_id"] = urun["m1"], ["teslim_sekli"] = "santiye_teslim", ["fiyat_birimi"] = "ton", ["birim_fiyat"] = 360, ["nakliye_birim"] = 35, ["sozlesme_miktar"] = 4000, ["baslangic"] = Gun(-110), ["bitis"] = Gun(150), ["durum"] = "aktif" },
            new Kayit { ["cari_id"] = cariId["asfalt"], ["urun_id"] = urun["m2"], ["teslim_sekli"] = "ocak_teslim", ["fiyat_birimi"] = "ton", ["birim_fiyat"] = 345, ["sozlesme_miktar"] = 3000, ["baslangic"] = Gun(-110), ["bitis"] = Gun(150), ["durum"] = "aktif" },
            new Kayit { ["cari_id"] = cariId["gokdere"], ["santiye_id"] = santiyeId["gokdere"], ["urun_id"] = urun["kumcakil"], ["teslim_sekli"] = "santiye_teslim", ["fiyat_birimi"] = "m3", ["birim_fiyat"] = 470, ["sozlesme_miktar"] = 800, ["baslangic"] = Gun(-90), ["bitis"] = Gun(60), ["durum"] = "aktif", ["notlar"] = "m³ fiyatlı; tartım tonu yığın yoğunluğu 1,65 ile m³e çevrilir." },
            new Kayit { ["cari_id"] = cariId["nilufer"], ["santiye_id"] = santiyeId["ozluce"], ["urun_id"] = urun["m1"], ["teslim_sekli"] = "santiye_teslim", ["fiyat_birimi"] = "ton", ["birim_fiyat"] = 365, ["sozlesme_miktar"] = 1500, ["baslangic"] = Gun(-5), ["bitis"] = Gun(120), ["durum"] = "taslak", ["notlar"] = "Teklif aşamasında; yönetici onayı bekliyor." },
        })
            app.Kaydet("sozlesme", k, null, null, S);

        // ---- Personel ----
        var personelKayit = new List<(string anahtar, Kayit k)>()
        {
            ("murat", new Kayit { ["ad_soyad"] = "Murat Kaya", ["gorev"] = "kantarci", ["ise_giris"] = Gun(-1400) }),
            ("ramazan", new Kayit { ["ad_soyad"] = "Ramazan Çelik", ["gorev"] = "kantarci", ["ise_giris"] = Gun(-300) }),
            ("ismail", new Kayit { ["ad_soyad"] = "İsmail Demir", ["gorev"] = "operator", ["ise_giris"] = Gun(-2100), ["operator_belgesi_bitis"] = Gun(22) }),
            ("kemal", new Kayit { ["ad_soyad"] = "Kemal Arslan", ["gorev"] = "operator", ["ise_giris"] = Gun(-900), ["operator_belgesi_bitis"] = Gun(400) }),
            ("fatih", new Kayit { ["ad_soyad"] = "Fatih Koç", ["gorev"] = "operator", ["ise_giris"] = Gun(-650), ["operator_belgesi_bitis"] = Gun(520) }),
            ("mehmet", new Kayit { ["ad_soyad"] = "Mehmet Er", ["gorev"] = "sofor", ["ise_giris"] = Gun(-1700) }),
            ("alirza", new Kayit { ["ad_soyad"] = "Ali Rıza Polat", ["gorev"] = "sofor", ["ise_giris"] = Gun(-800) }),
            ("cemal", new Kayit { ["ad_soyad"] = "Cemal Öztürk", ["gorev"] = "atesleyici", ["ise_giris"] = Gun(-2500), ["atesleyici_belge_no"] = "ATŞ-16-0458", ["atesleyici_belge_bitis"] = Gun(420) }),
            ("yusuf", new Kayit { ["ad_soyad"] = "Yusuf Kılıç", ["gorev"] = "atesleyici", ["ise_giris"] = Gun(-500), ["atesleyici_belge_no"] = "ATŞ-16-0711", ["atesleyici_belge_bitis"] = Gun(-20) }), // belgesi süresi geçmiş
            ("osman", new Kayit { ["ad_soyad"] = "Osman Güneş", ["gorev"] = "delgi_operatoru", ["ise_giris"] = Gun(-1200) }),
            ("nuri", new Kayit { ["ad_soyad"] = "Nuri Şen", ["gorev"] = "kirici_operatoru", ["ise_giris"] = Gun(-1600) }),
            ("serkan", new Kayit { ["ad_soyad"] = "Serkan Aydın", ["gorev"] = "nezaretci", ["ise_giris"] = Gun(-1800) }),
            ("burcu", new Kayit { ["ad_soyad"] = "Burcu Tekin", ["gorev"] = "isg_uzmani", ["ise_giris"] = Gun(-700) }),
        };
        // Rebuilt so the ids map only to staff saved in this run.
        personel = new Dictionary<string, long>();
        foreach (var (anahtar, k) in personelKayit)
        {
            // Each person gets a random health-report expiry of 15 to 360 days ahead and a
            // safety-training expiry between −5 and 300 days. Because the range starts below zero,
            // some training dates can fall in the past.
            string tel = Demo.Telefon(), tc = Demo.Tckn(), san = Gun((int)Demo.Sayi(15, 360)), isg = Gun((int)Demo.Sayi(-5, 300));
            // All staff are tied to the first licence regardless of role.
            personel[anahtar] = app.Kaydet("personel", Ekle(k, new Kayit
            { ["ruhsat_id"] = r1, ["telefon"] = tel, ["tckn"] = tc, ["saglik_raporu_bitis"] = san, ["isg_egitim_bitis"] = isg, ["aktif"] = 1 }), null, null, S);
        }

        // ---- Araçlar ----
        arac = new Dictionary<string, Arac>();
        // One tuple per truck. Only own trucks have sabitDara, daraGun and inspection, insurance
        // and permit offsets; the other trucks have null there and an owner key. dara, minNet and
        // maxNet are not saved on the record. They go only into the Arac object used when trips
        // are simulated.
        var aracKayit = new (string anahtar, string tur, string plaka, string? sahip, string marka, int yil, int dingil,
                             long sabitDara, int? daraGun, string sofor, int? muayene, int? sigorta, int? kBelgesi, long dara, long minNet, long maxNet)[]
        {
            ("kes101", "kamyon_ozmal", "16 KES 101", null, "Mercedes Axor 4140", 2019, 4, 13420L, -10, "Mehmet Er", 19, 140, 300, 13420L, 16000L, 18000L),
            ("kes102", "kamyon_ozmal", "16 KES 102", null, "Ford Cargo 4142", 2021, 4, 13180L, -45, "Ali Rıza Polat", 210, 9, 300, 13180L, 16000L, 18200L),
            ("abc345", "kamyon_nakliyeci", "16 ABC 345", "yilmaz", "MAN TGS 41.400", 2018, 4, 0L, null, "Ahmet Yılmaz", null, null, null, 13860L, 15500L, 17800L),
            ("yn712", "kamyon_nakliyeci", "16 YN 712", "yilmaz", "Iveco Trakker 380", 2016, 3, 0L, null, "Emre Yılmaz", null, null, null, 11240L, 12500L, 14400L),
            ("dh220", "kamyon_nakliyeci", "16 DH 220", "dogan", "Mercedes Arocs 4142", 2020, 4, 0L, null, "Cengiz Doğan", null, null, null, 13540L, 15800L, 18000L),
            ("dh221", "cekici_dorse", "16 DH 221", "dogan", "Renault T480 + Damper dorse", 2022, 5, 0L, null, "Volkan Ak", null, null, null, 15920L, 21000L, 23500L),
            ("uhb07", "kamyon_musteri", "16 UHB 07", "uludag", "Mercedes Actros 4146", 2021, 4, 0L, null, "Tuncay Bal", null, null, null, 13300L, 15500L, 18000L),
            ("uhb08", "kamyon_musteri", "16 UHB 08", "uludag", "Mercedes Actros 4146", 2021, 4, 0L, null, "Serdar Çınar", null, null, null, 13640L, 15500L, 18000L),
            ("ba450", "kamyon_musteri", "16 BA 450", "asfalt", "Volvo FMX 420", 2017, 4, 0L, null, "Ercan Toprak", null, null, null, 13720L, 15000L, 17800L),
            ("ky300", "kamyon_musteri", "16 KY 300", "kaya", "BMC Pro 935", 2015, 3, 0L, null, "Hüseyin Kaya", null, null, null, 10980L, 11500L, 14200L),
            ("er455", "kamyon_musteri", "16 ER 455", "erdem", "Ford Cargo 3542", 2014, 3, 0L, null, "Selim Erdem", null, null, null, 11100L, 12000L, 14000L),
        };
        // Builds each vehicle record in steps, so optional fields are added only when the tuple
        // supplies them.
        foreach (var a in aracKayit)
        {
            // model_yili is stored as invariant-culture text, while the axle count stays numeric.
            var k = new Kayit { ["tur"] = a.tur, ["plaka"] = a.plaka, ["marka_model"] = a.marka, ["model_yili"] = a.yil.ToString(Inv), ["dingil_sayisi"] = a.dingil };
            // A fixed tare is written only when it is positive. Any entry with sabitDara > 0 must
            // also have daraGun, because daraGun!.Value throws InvalidOperationException on null.
            if (a.sabitDara > 0)
            {
                k["sabit_dara_kg"] = a.sabitDara;
                k["sabit_dara_tarihi"] = Gun(a.daraGun!.Value);
            }
            // The default driver is the name from the tuple, and the same name goes into the Arac
            // object below.
            k["varsayilan_sofor"] = a.sofor;
            // Each expiry is written only when its offset is present, so for example no inspection
            // date is set for a truck whose muayene is null.
            if (a.muayene is int mu) k["muayene_bitis"] = Gun(mu);
            if (a.sigorta is int si) k["sigorta_bitis"] = Gun(si);
            if (a.kBelgesi is int kb) k["k_belgesi_bitis"] = Gun(kb);
            // Kept in a local because the same number is written to the vehicle record and also
            // handed to Arac.
            string soforTel = Demo.Telefon();
            // Company-owned trucks (sahip == null) get a null owner.
            Ekle(k, new Kayit { ["sahip_cari_id"] = a.sahip == null ? null : cariId[a.sahip], ["ruhsat_id"] = r1,
                ["sofor_telefon"] = soforTel, ["sayac_turu"] = "km", ["aktif"] = 1 });
            if (a.sahip == null) Ekle(k, new Kayit { ["muayene_bitis"] = Gun(200) });
            // The stored id is needed for the Arac entry that trips use.
            long aid = app.Kaydet("arac", k, null, null, S);
            // tur, marka and the due dates are not carried into Arac. It holds only what the
            // weighing simulation needs.
            arac[a.anahtar] = new Arac(aid, a.plaka, a.sofor, soforTel, a.dara, a.minNet, a.maxNet, a.sabitDara, a.dingil);
        }

        // ---- Makineler ----
        var makineKayit = new[]
        {
            ("eks", new Kayit { ["tur"] = "ekskavator", ["marka_model"] = "Komatsu PC450LC-8", ["model_yili"] = "2015", ["sayac_turu"] = "saat", ["guncel_sayac"] = 12480, ["normal_lt_saat"] = 28, ["bakim_periyot"] = 500, ["son_bakim_sayac"] = 12240, ["saatlik_amortisman"] = 420 }),
            ("cat", new Kayit { ["tur"] = "loder", ["marka_model"] = "CAT 980H", ["model_yili"] = "2012", ["sayac_turu"] = "saat", ["guncel_sayac"] = 18920, ["normal_lt_saat"] = 24, ["bakim_periyot"] = 500, ["son_bakim_sayac"] = 18900, ["saatlik_amortisman"] = 310 }),
            ("volvo", new Kayit { ["tur"] = "loder", ["marka_model"] = "Volvo L150H", ["model_yili"] = "2018", ["sayac_turu"] = "saat", ["guncel_sayac"] = 9870, ["normal_lt_saat"] = 20, ["bakim_periyot"] = 500, ["son_bakim_sayac"] = 9750, ["saatlik_amortisman"] = 360 }),
            ("kayak", new Kayit { ["tur"] = "kaya_kamyonu", ["marka_model"] = "CAT 773E Kaya kamyonu", ["model_yili"] = "2010", ["sayac_turu"] = "saat", ["guncel_sayac"] = 21300, ["normal_lt_saat"] = 45, ["bakim_periyot"] = 500, ["son_bakim_sayac"] = 21040, ["saatlik_amortisman"] = 380 }),
            ("delgi", new Kayit { ["tur"] = "delgi_makinesi", ["marka_model"] = "Atlas Copco FlexiROC D65", ["model_yili"] = "2017", ["sayac_turu"] = "saat", ["guncel_sayac"] = 6240, ["normal_lt_saat"] = 30, ["bakim_periyot"] = 250, ["son_bakim_sayac"] = 6150, ["saatlik_amortisman"] = 450 }),
            ("tesis", new Kayit { ["tur"] = "kirici_eleme_tesisi", ["marka_model"] = "Kırma-eleme tesisi 250 t/saat (çeneli + konik + 3 katlı elek)", ["model_yili"] = "2016", ["sayac_turu"] = "yok" }),
            ("jen", new Kayit { ["tur"] = "jenerator", ["marka_model"] = "Aksa 500 kVA jeneratör", ["model_yili"] = "2016", ["sayac_turu"] = "saat", ["guncel_sayac"] = 3410, ["normal_lt_saat"] = 75, ["bakim_periyot"] = 250, ["son_bakim_sayac"] = 3300 }),
            ("tank", new Kayit { ["tur"] = "akaryakit_tanki", ["marka_model"] = "Saha motorin tankı 30 m³", ["tank_kapasite_lt"] = 30000 }),
        };
        // Machine key to id. Machines are saved in the same arac table as the trucks.
        var makine = new Dictionary<string, long>();
        // Starting meter reading per machine key. Only the four fuel-logged machines are read from
        // it later.
        var sayac = new Dictionary<string, decimal>();
        foreach (var (anahtar, k) in makineKayit)
        {
            // Read before saving. The machine-log section starts its meter trail from this value.
            sayac[anahtar] = k.Ondalik("guncel_sayac");
            // Every machine gets the first licence and aktif = 1 added before saving.
            makine[anahtar] = app.Kaydet("arac", Ekle(k, new Kayit { ["ruhsat_id"] = r1, ["aktif"] = 1 }), null, null, S);
        }

        // ---- Açılış stokları ----
        app.Kaydet("stok_fis", new Kayit
        {
            ["tur"] = "acilis", ["ruhsat_id"] = r1, ["tarih"] = Gun(-92), ["onay_durumu"] = "onaylandi",
            ["sorumlu_id"] = personel["nuri"], ["notlar"] = "Programa geçişte drone ölçümüyle açılış stoğu.",
        }, null, new[]
        {
            new Kayit { ["urun_id"] = urun["tuv"], ["miktar_ton"] = 9500 },
            new Kayit { ["urun_id"] = urun["kk"], ["miktar_ton"] = 1450 },
            new Kayit { ["urun_id"] = urun["m1"], ["miktar_ton"] = 1300 },
            new Kayit { ["urun_id"] = urun["m2"], ["miktar_ton"] = 1150 },
            new Kayit { ["urun_id"] = urun["m3"], ["miktar_ton"] = 900 },
            new Kayit { ["urun_id"] = urun["stab"], ["miktar_ton"] = 1700 },
            new Kayit { ["urun_id"] = urun["bal"], ["miktar_ton"] = 420 },
        }, S);
        // Opening stock for the second licence has no responsible person, unlike the first
        // licence's slip.
        app.Kaydet("stok_fis", new Kayit
        {
            ["tur"] = "acilis", ["ruhsat_id"] = r2, ["tarih"] = Gun(-92), ["onay_durumu"] = "onaylandi",
            ["notlar"] = "Kum-çakıl sahası açılış stoğu (total station).",
        }, null, new[]
        {
            new Kayit { ["urun_id"] = urun["kumcakil"], ["miktar_ton"] = 3000 },
            new Kayit { ["urun_id"] = urun["yikkum"], ["miktar_ton"] = 1200 },
        }, S);
        // A loss correction is written as a negative line quantity (−30 t of crushed sand) with
        // its own reason.
        app.Kaydet("stok_fis", new Kayit
        {
            ["tur"] = "fire_duzeltme", ["ruhsat_id"] = r1, ["tarih"] = Gun(-50), ["onay_durumu"] = "onaylandi",
            ["notlar"] = "Sağanak sonrası yığından akan / dağılan kırma kum.",
        }, null, new[] { new Kayit { ["urun_id"] = urun["kk"], ["miktar_ton"] = -30, ["fark_nedeni"] = "Yağmur kaybı" } }, S);

        // ---- Vardiya üretimi (altı günde bir) ----
        var durusNedenleri = new[] { "ariza", "elektrik", "bakim", "hava", "tuvenan_yok" };
        // Shares of the plant feed assigned to each product. They add up to 1.00, so the product
        // lines together equal the tonnage produced.
        var cikti = new (string urun, decimal pay)[]
        { ("kk", .28m), ("m1", .22m), ("m2", .18m), ("m3", .14m), ("stab", .13m), ("bal", .05m) };
        // One production shift every sixth day, from offset −88 to −4. That gives 15 shifts, with
        // sira running from 0 to 14.
        for (int gun = -88, sira = 0; gun <= -1; gun += 6, sira++)
        {
            // The offset is moved to a working day before it is used as the slip date.
            int isgunu = Isgunu(gun);
            // Run-of-mine tonnes fed to the plant, chosen between 580 and 720.
            long tuvenan = Demo.Sayi(580, 720);
            // The shift with sira 7 (offset −46) is the poor-yield case with a fixed 0.82. Every
            // other shift gets a random yield between 0.935 and 0.975.
            decimal verim = sira != 7 ? Demo.Ondalik(0.935m, 0.975m, 3) : 0.82m;
            // Output tonnage. For example, 650 t fed at 0.95 gives 617.5 t, of which the 0.28
            // share gives 172.9 t of crushed sand.
            decimal uret = tuvenan * verim;
            // One slip line per product share, built by UretimSatiri from the output tonnage and
            // that share.
            var satirlar = cikti.Select(x => UretimSatiri(uret, x)).ToList();
            decimal calisma = Demo.Ondalik(7.0m, 9.5m, 1);
            // On ordinary shifts, Olasilik(40) decides whether there is any downtime, and then 0.5
            // to 1.8 hours. The sira 7 shift always records 2.5 hours.
            decimal durus = sira != 7 ? (Demo.Olasilik(40) ? Demo.Ondalik(0.5m, 1.8m, 1) : 0m) : 2.5m;
            // When there is no downtime the reason is yok. The sira 7 shift is always ariza, and
            // other shifts draw a reason from the list.
            string neden = !(durus > 0) ? "yok" : sira != 7 ? Demo.Sec(durusNedenleri) : "ariza";
            // Energy is output times 1.6 to 2.1 per tonne, passed to Ocb.Yuvarla with zero
            // decimals.
            decimal kwh = Ocb.Yuvarla(uret * Demo.Ondalik(1.6m, 2.1m, 2), 0);
            // The fed tonnage is left null when sira % 5 == 3 (sira 3, 8 and 13). Only offsets
            // before −7 are marked approved, so just the last shift at −4 is saved as
            // onay_bekliyor.
            app.Kaydet("stok_fis", new Kayit
            {
                ["tur"] = "vardiya_uretim", ["ruhsat_id"] = r1, ["tarih"] = Gun(isgunu), ["vardiya"] = "tek",
                ["tesis_id"] = makine["tesis"], ["tuvenan_urun_id"] = urun["tuv"],
                ["tuvenan_beslenen_ton"] = sira % 5 != 3 ? tuvenan : null,
                ["calisma_saat"] = calisma, ["durus_saat"] = durus, ["durus_nedeni"] = neden, ["elektrik_kwh"] = kwh,
                ["onay_durumu"] = gun < -7 ? "onaylandi" : "onay_bekliyor", ["sorumlu_id"] = personel["nuri"],
                ["notlar"] = sira != 7 ? null : "Konik kırıcı mantosu aşındı; ince ürün oranı düştü, verim düşük.",
            }, null, satirlar, S);
        }

        // Advance payment from the customer that works with advances. It is dated before any trips
        // and has no invoice, so later collections leave that customer's invoices unpaid.
        app.Kaydet("tahsilat", new Kayit
        {
            ["yon"] = "tahsilat", ["tarih"] = Gun(-80), ["cari_id"] = cariId["kaya"], ["odeme_turu"] = "havale_eft", ["avans_mi"] = 1,
            ["tutar"] = 150000, ["kasa_banka"] = "banka_1", ["odeme_konusu"] = "satis", ["aciklama"] = "Malzeme avansı",
        }, null, null, S);

        // ---- Sefer senaryoları ----
        senaryo = new Dictionary<string, Senaryo>
        {
            ["uludag"] = new Senaryo("satis", cariId["uludag"], null, "ocak_teslim", new[] { "m1", "m1", "m2", "kk" }, new[] { "uhb07", "uhb08" }, null, r1, "k1", 28),
            ["asfalt"] = new Senaryo("satis", cariId["asfalt"], santiyeId["plenti"], "santiye_teslim", new[] { "m1" }, new[] { "kes101", "kes102" }, null, r1, "k1", 16),
            ["asfalt_ocak"] = new Senaryo("satis", cariId["asfalt"], null, "ocak_teslim", new[] { "m2" }, new[] { "ba450" }, null, r1, "k1", 8),
            ["nilufer"] = new Senaryo("satis", cariId["nilufer"], santiyeId["gorukle"], "santiye_teslim", new[] { "stab" }, new[] { "abc345", "yn712" }, cariId["yilmaz"], r1, "k1", 14),
            ["belediye"] = new Senaryo("satis", cariId["belediye"], santiyeId["demirtas"], "santiye_teslim", new[] { "stab" }, new[] { "dh220", "dh221" }, cariId["dogan"], r1, "k1", 14),
            ["kaya"] = new Senaryo("satis", cariId["kaya"], null, "ocak_teslim", new[] { "kk", "m3" }, new[] { "ky300" }, null, r1, "k1", 5),
            ["gokdere"] = new Senaryo("satis", cariId["gokdere"], santiyeId["gokdere"], "santiye_teslim", new[] { "kumcakil" }, new[] { "kes102" }, null, r2, "k2", 6),
            ["ozluce"] = new Senaryo("satis", cariId["nilufer"], santiyeId["ozluce"], "santiye_teslim", new[] { "m1" }, new[] { "abc345", "yn712" }, cariId["yilmaz"], r1, "k1", 4),
            ["ic"] = new Senaryo("ic_kullanim", null, null, null, new[] { "stab", "bal" }, new[] { "kes101" }, null, r1, "k1", 3),
            ["tuvenan"] = new Senaryo("tuvenan_giris", null, null, null, new[] { "tuv" }, new[] { "kes101" }, null, r1, "k1", 0),
            ["erdem"] = new Senaryo("satis", cariId["erdem"], null, "ocak_teslim", new[] { "m3" }, new[] { "er455" }, null, r1, "k1", 0),
        };
        // Weighted draw list: each scenario key is added W times. A scenario with W = 0 never
        // enters the list, so it is never picked by the daily loop and shows up only in the
        // explicit Sefer calls further down.
        var agirlikli = new List<string>();
        foreach (var (anahtar, s) in senaryo)
            for (int w = 0; w < s.W; w++) agirlikli.Add(anahtar);
        // Cleared before the daily trips, so every vehicle starts out free.
        musait = new Dictionary<string, DateTime>();

        // ---- Günlük seferler, 3 ay ----
        for (int gun = -88; gun <= -1; gun++)
        {
            // Saat.Bugun plus the offset. The weekday check and the 08:00 and 15:30 limits are all
            // taken from this date.
            var tarih = Saat.Bugun.AddDays(gun);
            int haftaGunu = Tr.IsoGun(tarih);
            // A day for which Tr.IsoGun returns 7 gets no trips.
            if (haftaGunu == 7) continue;
            // Trip count rises over the period: 1–2 per day up to offset −61, 2–3 from −60 to −31,
            // and 3–4 from −30 onward.
            long seferSayisi = gun > -61 ? (gun > -31 ? Demo.Sayi(3, 4) : Demo.Sayi(2, 3)) : Demo.Sayi(1, 2);
            // A day numbered 6 loses one trip but keeps at least one. For example, 4 becomes 3 and
            // 1 stays 1.
            if (haftaGunu == 6) seferSayisi = Math.Max(1, seferSayisi - 1);
            // The weighbridge user alternates by the parity of the offset. For example, −5 gives
            // the first user and −4 the second.
            long kantarci = Math.Abs(gun) % 2 == 1 ? kantarci1 : kantarci2;
            // The first trip of the day starts between 08:00 and 08:20.
            var t = tarih.AddHours(8).AddMinutes(Demo.Sayi(0, 20));
            for (int v = 0; v < seferSayisi; v++)
            {
                // Scenarios come up in proportion to their weight in the draw list.
                string anahtarSenaryo = Demo.Sec(agirlikli);
                // Picks the scenario's vehicle that becomes free earliest. A vehicle not yet in
                // musait sorts first because it counts as MinValue.
                string aracAnahtar = senaryo[anahtarSenaryo].Arac.OrderBy(x => musait.GetValueOrDefault(x, DateTime.MinValue)).First();
                // The trip starts at the later of the planned slot and the vehicle's free time.
                // For example, a slot at 10:10 with the truck free at 11:05 starts at 11:05.
                var zaman = new[] { t, musait.GetValueOrDefault(aracAnahtar, DateTime.MinValue) }.Max();
                // A trip that would start after 15:30 is dropped. The continue also skips
                // advancing t, so the next trip tries the same slot with another draw.
                if (zaman > tarih.AddHours(15).AddMinutes(30)) continue;
                // Fixed tare is used only for truck kes101 from offset −9 on.
                var sefer = Sefer(anahtarSenaryo, aracAnahtar, zaman, new SeferAyar { Kantarci = kantarci, Kayitli = aracAnahtar == "kes101" && gun >= -9 });
                // The vehicle is busy until 170 minutes after its second weighing.
                musait[aracAnahtar] = sefer.IkinciZaman.AddMinutes(170);
                // The next planned slot comes 35 to 70 minutes later, whichever vehicle went.
                t = t.AddMinutes(Demo.Sayi(35, 70));
            }
        }

        // ---- Kantar olayları: elle giriş, sıfır tartım, dara farkı, yönetici onayı, iptal talebi ----
        var seferKayit = new (int gun, string saat, string senaryo, string arac, SeferAyar ayar, (string durum, string gerekce)? inceleme,
                              string? iptal, (string? onayGerekce, string? iptalGerekce, bool karaListe, long? ilkDara, long? ikinciDara) sonuc)[]
        {
            (-85, "10:15", "erdem", "er455", new SeferAyar(), null, null, (null, null, false, null, null)),
            (-40, "16:40", "uludag", "uhb08", new SeferAyar { IkinciKaynak = "manuel", Gerekce = "İndikatör RS-232 kablosu koptu, göstergeden okunarak yazıldı" },
                null, null, (null, null, false, null, null)),
            (-33, "16:50", "asfalt_ocak", "ba450", new SeferAyar { Sifir = true }, null, null, (null, null, false, null, null)),
            (-27, "16:45", "gokdere", "kes102", new SeferAyar { IlkKaynak = "manuel", Gerekce = "Elektrik kesintisi sonrası indikatör yeniden başlatılıyordu" },
                null, null, (null, null, false, null, null)),
            (-22, "16:50", "nilufer", "abc345", new SeferAyar(),
                ("sorun_yok", "Araç damper kasasını değiştirmiş; yeni dara ruhsat fotokopisiyle doğrulandı."), null, (null, null, false, -560, null)),
            (-19, "16:30", "kaya", "ky300", new SeferAyar(),
                null, "Yanlış ürün yüklendi; araç geri boşaltıldı, yeniden tartıldı.", (null, null, false, null, null)),
            (-16, "16:40", "asfalt", "kes101", new SeferAyar(),
                null, null, ("Plent acil talebi; fazla yük şantiyede boşaltıldı, şoför ve müşteri yazılı bilgilendirildi.", null, false, null, 1500)),
            (-11, "16:35", "belediye", "dh220", new SeferAyar(), null, null, (null, null, false, -600, null)),
            (-9, "19:35", "asfalt", "kes102", new SeferAyar(), null, null, (null, null, false, null, null)),                       // geç saatte tartılan sefer
            (-6, "16:40", "uludag", "uhb07", new SeferAyar(),
                null, null, (null, "Müşteri aracı yanlış santrale gitti; irsaliye iptal edilip yeniden düzenlenecek.", false, null, null)),
            (-4, "17:05", "nilufer", "yn712", new SeferAyar { Sure = 12 }, null, null, (null, null, false, null, null)),
            (-4, "17:35", "nilufer", "yn712", new SeferAyar { Sure = 11 }, null, null, (null, null, false, null, null)),
            (-3, "11:20", "erdem", "er455", new SeferAyar(), null, null, (null, null, true, null, null)),                          // kara listedeki cariye yükleme
            (-1, "16:45", "belediye", "dh220", new SeferAyar(), null, null, (null, null, false, null, 1800)),
        };
        // Replays the listed weighbridge cases one by one, after the routine trips.
        foreach (var ol in seferKayit)
        {
            // When the case is flagged, the blacklisted contractor's account is updated by id with
            // kara_liste = 1 and a warning note. It is always that one account, whatever scenario
            // the case uses.
            if (ol.sonuc.karaListe) app.Kaydet("cari", new Kayit { ["kara_liste"] = 1, ["kantar_notu"] = "KARA LİSTE: karşılıksız çek — ofis onayı olmadan yükleme yapmayın." }, cariId["erdem"], null, S);
            // The offset is moved to a working day, and the "hh\:mm" text is read as a time of
            // day. For example, "16:40" becomes 16 hours 40 minutes after midnight of that day.
            int isgunu = Isgunu(ol.gun);
            var saat = TimeSpan.ParseExact(ol.saat, "hh\\:mm", Inv);
            var zaman = Saat.Bugun.AddDays(isgunu).Add(saat);
            // All replayed cases run under the second weighbridge user, whatever is in the tuple's
            // SeferAyar.
            var ayar = ol.ayar;
            ayar.Kantarci = kantarci2;
            // The vehicle's stored tare is the base for both adjustments below.
            var ar = arac[ol.arac];
            // A first-tare delta changes the tare the trip uses. For example, truck abc345 has
            // tare 13860 and delta −560, so the trip uses 13300.
            if (ol.sonuc.ilkDara is long ilk) ayar.Dara = ar.Dara + ilk;
            // A second-tare delta keeps the normal tare but sets the net to the vehicle's full
            // gross minus tare plus the delta. With 1500, the net is 1500 kg above the usual full
            // load.
            if (ol.sonuc.ikinciDara is long ikinci) { ayar.Dara = ar.Dara; ayar.Net = DoluBrut(ol.arac) - ar.Dara + ikinci; }
            // Sefer returns the trip, and its TartimId and IkinciZaman are used afterwards.
            var sefer = Sefer(ol.senaryo, ol.arac, zaman, ayar);
            // The review, approval and cancel-request updates are written onto the trip's weighing
            // ticket after it is created. Sefer must therefore have already saved the ticket whose
            // id is TartimId.
            if (ol.inceleme is { } i) app.Kaydet("tartim", new Kayit { ["supheli_inceleme"] = i.durum, ["inceleme_notu"] = i.gerekce }, sefer.TartimId, null, S);
            // Manager approval and a cancellation request are separate updates, so one case can
            // carry a review, an approval and a request together.
            if (ol.sonuc.onayGerekce is { } og) app.Kaydet("tartim", new Kayit { ["yonetici_onay"] = 1, ["onay_gerekcesi"] = og }, sefer.TartimId, null, S);
            // Only sets iptal_talebi with its reason. The ticket is not moved on to iptal.
            if (ol.sonuc.iptalGerekce is { } ig) app.Kaydet("tartim", new Kayit { ["durum"] = "iptal_talebi", ["iptal_gerekcesi"] = ig }, sefer.TartimId, null, S);
            if (ol.iptal is { } ip)
            {
                // Moves the ticket to iptal_talebi with the reason first and then to iptal, so the
                // two states are recorded one after the other.
                app.Kaydet("tartim", new Kayit { ["durum"] = "iptal_talebi", ["iptal_gerekcesi"] = ip }, sefer.TartimId, null, S);
                app.Kaydet("tartim", new Kayit { ["durum"] = "iptal" }, sefer.TartimId, null, S);
            }
        }

        // Akşam tüvenan girişleri
        foreach (var (t, hno) in new[] { (-58, 0), (-57, 1) })
            Sefer("tuvenan", "kes101", Saat.Bugun.AddDays(Isgunu(t)).AddHours(17).AddMinutes(10 + (hno * 5)), new SeferAyar { Kantarci = kantarci1 });

        // Şu an kantarda ikinci tartımı bekleyen araçlar
        foreach (var (sk, ar, dk, ur) in new[] { ("uludag", "uhb07", 20, "m2"), ("nilufer", "abc345", 45, "stab"), ("belediye", "dh221", 95, "stab") })
        {
            // The current time is rebuilt from its parts, which drops anything below a second,
            // before the waiting period is subtracted.
            var simdi = Saat.Simdi;
            // Each truck arrived 20, 45 or 95 minutes ago. Bekliyor leaves it at the first
            // weighing, and Urun fixes the product instead of letting the scenario pick one.
            Sefer(sk, ar, new DateTime(simdi.Year, simdi.Month, simdi.Day, simdi.Hour, simdi.Minute, simdi.Second).AddMinutes(-dk),
                new SeferAyar { Bekliyor = true, Urun = ur, Kantarci = kantarci1 });
        }

        // ---- Drone yığın sayımı ----
        string sayimTarihi = Gun(Isgunu(-30));
        // One count line per product, each with its own measured-to-book ratio.
        var sayimSatir = new List<Kayit>();
        foreach (var (anahtar, oran) in new[] { ("m1", 0.985m), ("stab", 0.972m), ("kk", 1.006m) })
        {
            // Book stock as of the count date, as computed by Ocb.UrunStok.
            decimal stok = Ocb.UrunStok(app, urun[anahtar], sayimTarihi, null, null);
            decimal yog = yogunluk[anahtar];
            // Volume is book stock times the ratio divided by bulk density, rounded to one
            // decimal. For example, 1000 t of m1 at 0.985 and 1.45 gives 679.3 m³.
            decimal hacim = Ocb.Yuvarla(stok * oran / yog, 1);
            // Measured tonnes are worked back from the rounded volume. In the example that is
            // 679.3 × 1.45 ≈ 985.0 t, a 1.5% shortfall. The kk ratio of 1.006 gives a small
            // surplus and the tolerance reason.
            sayimSatir.Add(new Kayit
            {
                ["urun_id"] = urun[anahtar], ["olculen_hacim_m3"] = hacim, ["yogunluk"] = yog, ["olculen_ton"] = Ocb.Yuvarla(hacim * yog, 1),
                ["fark_nedeni"] = oran < 1 ? "Toz ve yağmur kaybı, yığın eteğinde dağılma" : "Ölçüm toleransı",
            });
        }
        // The count slip is approved and tied to the first licence. The three lines describe the
        // differences against book stock.
        app.Kaydet("stok_fis", new Kayit
        {
            ["tur"] = "sayim", ["ruhsat_id"] = r1, ["tarih"] = sayimTarihi, ["olcum_yontemi"] = "drone",
            ["onay_durumu"] = "onaylandi", ["sorumlu_id"] = personel["serkan"], ["notlar"] = "Aylık drone yığın ölçümü (DJI Mavic 3E, fotogrametri).",
        }, null, sayimSatir, S);

        // ---- Satış faturaları (cari, şantiye ve yarım ay bazında) ----
        var satisTartim = app.Listele("tartim",
            new Kosul { ["hareket_tipi"] = "satis", ["durum"] = "tamamlandi", ["fatura_id"] = null, ["kilitli"] = 0, ["ikinci_tartim_zamani <"] = Gun(-9) + " 00:00:00" },
            "ikinci_tartim_zamani ASC");
        // Group keys in the order they first appear. Since the tickets come sorted by
        // second-weighing time, invoices are created in date order.
        var gruplar = new List<string>();
        // Tickets per group key.
        var grup = new Dictionary<string, List<Kayit>>();
        // The tickets are completed sales with no invoice and not locked, second-weighed before
        // Gun(-9). Anything more recent is left uninvoiced.
        foreach (var t in satisTartim)
        {
            // Day of the second weighing as text. The slicing below expects year-month in the
            // first seven characters and the day at positions 8–9.
            string gtarih = Ocb.Gun(t["ikinci_tartim_zamani"]!);
            // Key is cari, site and month plus a half-month letter. Day 15 falls in "a" and day 16
            // in "b", so each customer site gets at most two invoices a month.
            string anahtar = $"{t.Tam("cari_id")}|{t.Tam("santiye_id")}|{gtarih[..7]}" + (int.Parse(gtarih.AsSpan(8, 2), Inv) > 15 ? "b" : "a");
            // A new key is stored in both collections so that its first-seen order is kept.
            if (!grup.TryGetValue(anahtar, out var list)) { grup[anahtar] = list = new List<Kayit>(); gruplar.Add(anahtar); }
            list.Add(t);
        }
        foreach (var g in gruplar)
        {
            var liste = grup[g];
            // The group's last ticket is its latest, because the list is in ascending time order.
            string son = Ocb.Gun(liste[^1]["ikinci_tartim_zamani"]!);
            // The invoice date is given to Min as two days after the last weighing together with
            // Gun(-1).
            string ftarih = Min(Tr.TarihEkle(son, 2, "day"), Gun(-1));
            // A group is approved only when its last weighing is earlier than Gun(-13). Newer
            // groups stay as drafts.
            bool onaylandi = string.CompareOrdinal(son, Gun(-13)) < 0;
            // Ocb.SatisFaturasi builds the invoice from the grouped tickets and returns its id,
            // which the e-document update below needs.
            long fId = Ocb.SatisFaturasi(app, liste, ftarih, onaylandi ? "onaylandi" : "taslak");
            // An approved invoice dated before Gun(-6) is also marked as an approved e-document,
            // with an ETTN that Uuid derives from the invoice id.
            if (onaylandi && string.CompareOrdinal(ftarih, Gun(-6)) < 0)
                app.Kaydet("fatura", new Kayit { ["e_belge_durum"] = "onaylandi", ["ettn"] = Uuid("f" + fId) }, fId, null, S);
        }

        // ---- Tahsilatlar ----
        var satisFaturalari = app.Listele("fatura", new Kosul { ["tur"] = "satis", ["durum"] = "onaylandi" }, "fatura_tarihi ASC");
        // Approved sales invoices in invoice-date order. A separate payment rule applies per
        // customer, and the index fi is used for cheque numbers.
        for (int fi = 0; fi < satisFaturalari.Count; fi++)
        {
            // In this loop vade holds the invoice date and vtarih the due date.
            var f = satisFaturalari[fi];
            long cid = f.Tam("cari_id");
            // Common fields for every collection, built fresh on each call. Birlestir then adds or
            // changes fields for each case, such as aciklama for a part payment.
            Kayit Temel() => new() { ["yon"] = "tahsilat", ["cari_id"] = cid, ["fatura_id"] = f.Id, ["odeme_konusu"] = "satis", ["aciklama"] = f.Metin("no") + " tahsilatı" };
            decimal tutar = f.Ondalik("genel_toplam"); string vade = f.Metin("fatura_tarihi"), vtarih = f.Metin("vade_tarihi");
            // The two ready-mix and asphalt customers pay by transfer, each into its own bank key.
            if (cid == cariId["uludag"] || cid == cariId["asfalt"])
            {
                // When the due date has arrived, the full amount is paid on the due date.
                if (string.CompareOrdinal(vtarih, bugun) <= 0)
                    app.Kaydet("tahsilat", Temel().Birlestir(new Kayit { ["tarih"] = vtarih, ["odeme_turu"] = "havale_eft", ["tutar"] = tutar, ["kasa_banka"] = cid == cariId["uludag"] ? "banka_1" : "banka_2" }), null, null, S);
                else if (Ocb.GunFark(vade, bugun) > 20)
                    app.Kaydet("tahsilat", Temel().Birlestir(new Kayit { ["tarih"] = Tr.TarihEkle(vade, 15, "day"), ["odeme_turu"] = "havale_eft", ["tutar"] = Ocb.Yuvarla(tutar / 2, 2), ["kasa_banka"] = "banka_1", ["aciklama"] = f.Metin("no") + " kısmi ödeme" }), null, null, S);
            }
            else if (cid == cariId["nilufer"])
            {
                string vadeTar = Tr.TarihEkle(vade, 60, "day");
                // The site contractor pays by cheque for the full amount. Min is given ten days
                // after the invoice and today. The cheque number is 4100230 + fi, so the fourth
                // invoice gets 4100233. A cheque due today or later stays in portfolio, an earlier
                // one counts as collected.
                app.Kaydet("tahsilat", Temel().Birlestir(new Kayit { ["tarih"] = Min(Tr.TarihEkle(vade, 10, "day"), bugun), ["odeme_turu"] = "cek", ["tutar"] = tutar, ["cek_no"] = (4100230 + fi).ToString(Inv), ["banka_sube"] = "Ziraat Bankası Nilüfer Şb.", ["kesideci"] = "Nilüfer Yapı İnşaat Taahhüt Ltd. Şti.", ["cek_vade"] = vadeTar, ["cek_durum"] = string.CompareOrdinal(vadeTar, bugun) >= 0 ? "portfoyde" : "tahsil_edildi" }), null, null, S);
            }
            else if (cid == cariId["belediye"] && Ocb.GunFark(vade, bugun) > 60)
                app.Kaydet("tahsilat", Temel().Birlestir(new Kayit { ["tarih"] = Tr.TarihEkle(vade, 58, "day"), ["odeme_turu"] = "havale_eft", ["tutar"] = tutar, ["kasa_banka"] = "banka_2", ["aciklama"] = f.Metin("no") + " hakediş ödemesi (belediye)" }), null, null, S);
            else if (cid == cariId["gokdere"] && app.Say("tahsilat", new Kosul { ["cari_id"] = cid }) == 0)
                app.Kaydet("tahsilat", Temel().Birlestir(new Kayit { ["tarih"] = Min(Tr.TarihEkle(vade, 5, "day"), bugun), ["odeme_turu"] = "cek", ["tutar"] = Ocb.Yuvarla(tutar * .8m, 2), ["cek_no"] = "7781045", ["banka_sube"] = "Halkbank Yıldırım Şb.", ["kesideci"] = "Kadir Uçar", ["cek_vade"] = Gun(38), ["cek_durum"] = "portfoyde" }), null, null, S);
            else if (cid == cariId["erdem"])
            {
                // Verilen çek karşılıksız çıktı.
                app.Kaydet("tahsilat", Temel().Birlestir(new Kayit { ["tarih"] = Tr.TarihEkle(vade, 4, "day"), ["odeme_turu"] = "cek", ["tutar"] = tutar, ["cek_no"] = "0051287", ["banka_sube"] = "Akbank Osmangazi Şb.", ["kesideci"] = "Erdem Yapı Taahhüt Ltd. Şti.", ["cek_vade"] = Gun(-40), ["cek_durum"] = "karsiliksiz", ["aciklama"] = "Çek karşılıksız çıktı; protesto edildi." }), null, null, S);
            }
        }
        // ---- Nakliye hakedişi ödemeleri ----
        foreach (var gk in new[] { "yilmaz", "dogan" })
        {
            // Months in first-seen order, and the tickets per month, for one carrier at a time.
            var aylar = new List<string>(); var ayGrup = new Dictionary<string, List<Kayit>>();
            // Takes the carrier's completed tickets with a positive haulage amount and no haulage
            // invoice, second-weighed before Gun(-20), oldest first.
            foreach (var t in app.Listele("tartim", new Kosul { ["nakliyeci_id"] = cariId[gk], ["durum"] = Ocb.Tamam, ["hakedis_fatura_id"] = null, ["hakedis_tutari >"] = 0, ["ikinci_tartim_zamani <"] = Gun(-20) + " 00:00:00" }, "ikinci_tartim_zamani ASC"))
            {
                // Groups by the year-month prefix of the second-weighing day, so each carrier gets
                // one haulage invoice per month.
                string ay = Ocb.Gun(t["ikinci_tartim_zamani"]!)[..7];
                if (!ayGrup.TryGetValue(ay, out var list)) { ayGrup[ay] = list = new List<Kayit>(); aylar.Add(ay); }
                list.Add(t);
            }
            foreach (var ay in aylar)
            {
                var liste = ayGrup[ay];
                // Min is given four days after the month's last weighing and Gun(-1).
                string ftarih = Min(Tr.TarihEkle(Ocb.Gun(liste[^1]["ikinci_tartim_zamani"]!), 4, "day"), Gun(-1));
                // Haulage invoices are created approved straight away, unlike the sales invoices.
                long fid = Ocb.HakedisFaturasi(app, cariId[gk], liste, ftarih, "onaylandi");
                // Read back after saving because the payment amount comes from the stored
                // genel_toplam.
                var hf = app.Bul("fatura", fid)!;
                // Only invoices dated before Gun(-12) are paid, ten days after their date and in
                // full.
                if (string.CompareOrdinal(ftarih, Gun(-12)) < 0)
                    app.Kaydet("tahsilat", new Kayit { ["yon"] = "odeme", ["tarih"] = Tr.TarihEkle(ftarih, 10, "day"), ["cari_id"] = cariId[gk], ["fatura_id"] = fid, ["odeme_turu"] = "havale_eft", ["tutar"] = hf.Ondalik("genel_toplam"), ["kasa_banka"] = "banka_1", ["odeme_konusu"] = "nakliye", ["aciklama"] = hf.Metin("no") + " nakliye hakedişi ödemesi" }, null, null, S);
            }
        }
        // ---- Rödovans: geçen ayın satış ve iç kullanım tonajı üzerinden ruhsat sahibine hakediş ----
        var donem = new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).AddMonths(-1);
        // donem is the first day of last month. In January, AddMonths(-1) moves into December of
        // the previous year.
        string donemBas = donem.ToString("yyyy-MM", Inv);
        // The last day of last month is the first of the next month minus one day, which covers
        // months of 28 to 31 days.
        string donemSon = Ocb.Tarih(donem.AddMonths(1).AddDays(-1));
        // Royalty tonnage is summed from second-licence tickets of last month, for sales and
        // internal use. Tickets with a cancellation request are counted, cancelled tickets are
        // not. COALESCE returns 0 when nothing matches.
        decimal rodovansTon = app.Db.DegerOndalik("SELECT COALESCE(SUM(`net_ton`),0) FROM `tartim` WHERE `ruhsat_id` = ? AND `durum` IN ('tamamlandi','iptal_talebi') AND `hareket_tipi` IN ('satis','ic_kullanim') AND `ikinci_tartim_zamani` >= ? AND `ikinci_tartim_zamani` <= ?",
            new object[] { r2, donemBas + "-01 00:00:00", donemSon + " 23:59:59" });
        // With no tonnage last month, no royalty invoice or payment is written.
        if (rodovansTon > 0)
        {
            string buAy = Saat.Bugun.ToString("yyyy-MM", Inv);
            // Min is given the third of this month and today. Only the line and kdv_orani are
            // supplied, not the total.
            long rodFatura = app.Kaydet("fatura", new Kayit
            {
                ["tur"] = "rodovans", ["cari_id"] = cariId["sukru"], ["ruhsat_id"] = r2, ["donem_bas"] = donemBas + "-01",
                ["donem_bit"] = donemSon, ["fatura_tarihi"] = Min(buAy + "-03", bugun), ["kdv_orani"] = 20, ["durum"] = "onaylandi",
                ["notlar"] = "Rödovans sözleşmesi md. 5: ton başı 35 ₺."
            }, null, new[]
            {
                new Kayit { ["aciklama"] = "Rödovans bedeli — " + Ocb.AyAdlari[donem.Month] + " " + donem.Year.ToString(Inv) + " (Gürsu kum-çakıl)",
                    ["miktar"] = Ocb.Yuvarla(rodovansTon, 3), ["birim"] = "ton", ["birim_fiyat"] = 35 }
            }, S);
            // Read back so the payment uses the stored genel_toplam and not a total worked out
            // here.
            var rRodFatura = app.Bul("fatura", rodFatura)!;
            // Paid to the licence holder on the date Min gives from the eighth of this month and
            // today, tagged with the second licence.
            app.Kaydet("tahsilat", new Kayit
            {
                ["yon"] = "odeme", ["tarih"] = Min(buAy + "-08", bugun), ["cari_id"] = cariId["sukru"], ["fatura_id"] = rodFatura,
                ["odeme_turu"] = "havale_eft", ["tutar"] = rRodFatura.Ondalik("genel_toplam"), ["kasa_banka"] = "banka_2",
                ["odeme_konusu"] = "rodovans", ["ruhsat_id"] = r2, ["aciklama"] = "Rödovans ödemesi",
            }, null, null, S);
        }
        // Geçen yılın devlet hakkı ödemesi
        app.Kaydet("tahsilat", new Kayit { ["yon"] = "odeme", ["tarih"] = Min(yil.ToString(Inv) + "-06-24", bugun), ["cari_id"] = cariId["mapeg"], ["odeme_turu"] = "havale_eft", ["tutar"] = 186450, ["kasa_banka"] = "banka_1", ["odeme_konusu"] = "devlet_hakki", ["ruhsat_id"] = r1, ["beyan_yili"] = (yil - 1).ToString(Inv), ["aciklama"] = (yil - 1).ToString(Inv) + " yılı devlet hakkı ve %30 ek pay (orman)" }, null, null, S);

        // ---- Patlayıcı alımı ----
        var patlayiciFatura = new List<Kayit>();
        // Six purchase lines on day −75, each with kind, quantity, unit cost and lot.
        foreach (var alim in new (int gun, string tur, decimal miktar, decimal maliyet, string lot)[]
        {
            (-75, "anfo", 2000m, 38.5m, "LOT-AN-2607-114"), (-75, "emulsiyon", 400m, 96m, "LOT-EM-2606-022"),
            (-75, "yemleme", 60m, 215m, "LOT-YM-2605-009"), (-75, "nonel_kapsul", 300m, 86m, "NK-26-55120"),
            (-75, "elektrikli_kapsul", 50m, 62m, "EK-26-1180"), (-75, "infilakli_fitil", 1000m, 18.5m, "IF-26-0412"),
        })
        {
            // Each purchase is first written as an explosives stock movement, and then added as a
            // line of one shared invoice.
            PatlayiciHareket(new Kayit
            {
                ["tarih_saat"] = Gun(alim.gun) + " 10:30:00", ["tur"] = "giris_alim", ["patlayici_turu"] = alim.tur,
                ["miktar"] = alim.miktar, ["birim_maliyet"] = alim.maliyet, ["lot_seri_no"] = alim.lot, ["tedarikci_id"] = cariId["patlayici"],
                ["izin_belge_no"] = "Valilik satın alma izni " + yil.ToString(Inv) + "/1187", ["sevk_belge_no"] = "MPM-SVK-" + (5520m + alim.miktar).ToString("0", Inv),
            });
            // Unit and name come from Ocb.Patlayici for the kind, so each kind used here must be a
            // key there.
            string birim = Ocb.Patlayici[alim.tur].Birim;
            // The invoice unit is adet or kg when the catalogue unit is one of those, and hizmet
            // for anything else.
            patlayiciFatura.Add(new Kayit { ["aciklama"] = Ocb.Patlayici[alim.tur].Ad + " (" + alim.lot + ")", ["miktar"] = alim.miktar, ["birim"] = birim == "adet" ? "adet" : birim == "kg" ? "kg" : "hizmet", ["birim_fiyat"] = alim.maliyet });
        }
        // One purchase invoice carries all six lines and is dated the same day as the movements.
        app.Kaydet("fatura", new Kayit { ["tur"] = "alis", ["cari_id"] = cariId["patlayici"], ["ruhsat_id"] = r1, ["gider_kategorisi"] = "patlayici", ["fatura_tarihi"] = Gun(-75), ["kdv_orani"] = 20, ["durum"] = "onaylandi" }, null, patlayiciFatura, S);

        // ---- Patlatmalar ----
        var patlatmalar = new (int gun, string basamak, int delik, (string tur, decimal miktar)[] cikis, (string tur, decimal miktar)[] iade, Kayit? sonuc)[]
        {
            (-70, "B3 +450", 24, new[] { ("anfo", 700m), ("emulsiyon", 120m), ("nonel_kapsul", 26m), ("infilakli_fitil", 150m) },
                new[] { ("anfo", 40m) },
                new Kayit { ["sonuc"] = "normal", ["titresim_mm_s"] = 3.8m }),
            (-35, "B4 +440", 22, new[] { ("anfo", 650m), ("emulsiyon", 110m), ("nonel_kapsul", 24m), ("infilakli_fitil", 140m) },
                new[] { ("nonel_kapsul", 1m) },
                new Kayit { ["sonuc"] = "patlamayan_delik", ["patlamayan_delik_sayisi"] = 1, ["titresim_mm_s"] = 4.6m, ["notlar"] = "Bir delik patlamadı; 30 dk bekleme sonrası nezaretçi kontrolünde yeniden yemlenip ateşlendi." }),
            (-5, "B4 +430", 20, new[] { ("anfo", 600m), ("emulsiyon", 100m), ("yemleme", 20m), ("nonel_kapsul", 22m), ("infilakli_fitil", 120m) },
                Array.Empty<(string, decimal)>(), null),
        };
        // Three past blasts. Index 1 also triggers the extra purchase and destruction below.
        for (int i = 0; i < patlatmalar.Length; i++)
        {
            var x = patlatmalar[i];
            // The offset is moved to a working day once, and the blast and all its movements use
            // that day.
            int gun = Isgunu(x.gun);
            // Every blast is saved as atim_yapildi before its movements, because the movements
            // need patId.
            long patId = app.Kaydet("patlatma", new Kayit { ["basamak_kodu"] = x.basamak, ["ruhsat_id"] = r1, ["tarih_saat"] = Gun(gun) + " 13:30:00", ["delik_sayisi"] = x.delik, ["delik_capi_mm"] = 89, ["ortalama_delik_boyu_m"] = 11, ["basamak_yuksekligi_m"] = 10, ["dilim_kalinligi_m"] = 3.0m, ["delikler_arasi_m"] = 3.5m, ["kaya_yogunlugu"] = 2.65m, ["delgi_birim_m"] = 95, ["hizmet_bedeli"] = 0, ["atesleyici_id"] = personel["cemal"], ["nezaretci_id"] = personel["serkan"], ["guvenlik_mesafesi_m"] = 500, ["uyari_siren"] = 1, ["yol_kapatma"] = 1, ["komsu_bildirimi"] = 1, ["durum"] = "atim_yapildi" }, null, null, S);
            // Issues to the blast are dated 08:30, before the 13:30 blast, and handed to the same
            // shot-firer as on the blast.
            foreach (var c in x.cikis)
                PatlayiciHareket(new Kayit { ["tarih_saat"] = Gun(gun) + " 08:30:00", ["tur"] = "cikis_atim", ["patlayici_turu"] = c.tur, ["miktar"] = c.miktar, ["patlatma_id"] = patId, ["teslim_alan_id"] = personel["cemal"], ["aciklama"] = x.basamak + " basamağı atımı" });
            // Unused material goes back at 15:30, after the blast. The third blast has no returns.
            foreach (var c in x.iade)
                PatlayiciHareket(new Kayit { ["tarih_saat"] = Gun(gun) + " 15:30:00", ["tur"] = "iade_depoya", ["patlayici_turu"] = c.tur, ["miktar"] = c.miktar, ["patlatma_id"] = patId, ["aciklama"] = "Artan malzeme depoya iade" });
            // The result fields and durum kapandi are applied as an update. Kopya copies the
            // result first, so Ekle does not change the Kayit held in the array. The third blast
            // has no result and stays atim_yapildi.
            if (x.sonuc is { } sonuc)
                app.Kaydet("patlatma", Ekle(sonuc.Kopya(), new Kayit { ["durum"] = "kapandi" }), patId, null, S);
            if (i == 1)
            {   // ikinci atımdan sonra ek ANFO alımı ve nemli kapsüllerin imhası
                // Extra ANFO bought on a working day near −20, between the second and third
                // blasts, with its own permit number.
                PatlayiciHareket(new Kayit { ["tarih_saat"] = Gun(Isgunu(-20)) + " 11:00:00", ["tur"] = "giris_alim", ["patlayici_turu"] = "anfo", ["miktar"] = 1000, ["birim_maliyet"] = 39.8m, ["lot_seri_no"] = "LOT-AN-2609-201", ["tedarikci_id"] = cariId["patlayici"], ["izin_belge_no"] = "Valilik satın alma izni " + yil.ToString(Inv) + "/1342" });
                // A matching one-line purchase invoice, dated on the same working day as the
                // movement.
                app.Kaydet("fatura", new Kayit { ["tur"] = "alis", ["cari_id"] = cariId["patlayici"], ["ruhsat_id"] = r1, ["gider_kategorisi"] = "patlayici", ["fatura_tarihi"] = Gun(Isgunu(-20)), ["kdv_orani"] = 20, ["durum"] = "onaylandi" }, null, new[] { new Kayit { ["aciklama"] = "ANFO (LOT-AN-2609-201)", ["miktar"] = 1000, ["birim"] = "kg", ["birim_fiyat"] = 39.8m } }, S);
                // Destroyed caps are a separate movement type with quantity 5 and a report number
                // as dispatch document.
                PatlayiciHareket(new Kayit { ["tarih_saat"] = Gun(Isgunu(-15)) + " 14:00:00", ["tur"] = "imha", ["patlayici_turu"] = "elektrikli_kapsul", ["miktar"] = 5, ["sevk_belge_no"] = "İmha tutanağı " + yil.ToString(Inv) + "/03", ["aciklama"] = "Nem almış elektrikli kapsüller jandarma nezaretinde imha edildi." });
            }
        }
        // Planlanmış atım
        app.Kaydet("patlatma", new Kayit { ["basamak_kodu"] = "B5 +420", ["ruhsat_id"] = r1, ["tarih_saat"] = Gun(2) + " 13:30:00", ["delik_sayisi"] = 26, ["delik_capi_mm"] = 89, ["ortalama_delik_boyu_m"] = 11, ["basamak_yuksekligi_m"] = 10, ["dilim_kalinligi_m"] = 3.0m, ["delikler_arasi_m"] = 3.5m, ["kaya_yogunlugu"] = 2.65m, ["delgi_birim_m"] = 95, ["atesleyici_id"] = personel["cemal"], ["nezaretci_id"] = personel["serkan"], ["guvenlik_mesafesi_m"] = 500, ["durum"] = "plan", ["notlar"] = "Delgi tamamlandı; komşu tavuk çiftliğine atım saati bildirilecek." }, null, null, S);

        // ---- Makine yakıt, bakım ve arıza kayıtları ----
        var kayitlari = new List<(string zaman, int oncelik, Kayit kopya, (decimal lt, decimal bf)? fatura)>();
        // Tank fills have priority 0 and are the only entries that carry quantity and price for an
        // invoice.
        foreach (var (g, lt, bf) in new[] { (-85, 7000m, 35.50m), (-60, 6000m, 36.10m), (-40, 6000m, 36.75m), (-20, 4000m, 37.40m) })
            kayitlari.Add((Gun(g), 0, new Kayit { ["arac_id"] = makine["tank"], ["tur"] = "tank_dolum", ["tarih"] = Gun(g), ["yakit_lt"] = lt, ["yakit_birim_fiyat"] = bf, ["tedarikci_id"] = cariId["petrol"] }, (lt, bf)));
        // Four machines, each with its normal litres per hour and the staff key of its operator.
        foreach (var (makineAnahtari, normalLtSaat, operatorAnahtari) in new[] { ("eks", 28, "ismail"), ("cat", 24, "kemal"), ("volvo", 20, "fatih"), ("kayak", 45, "alirza") })
        {
            // The meter trail starts 7.5 hours above the machine's stored reading.
            decimal sac = sayac[makineAnahtari] + 7.5m;
            // Each machine gets a timesheet at −94 with the starting meter, before its first
            // refuel.
            kayitlari.Add((Gun(-94), 1, new Kayit { ["arac_id"] = makine[makineAnahtari], ["tur"] = "gunluk_puantaj", ["tarih"] = Gun(-94), ["sayac_degeri"] = sac, ["operator_id"] = personel[operatorAnahtari] }, null));
            // Refuels every ten days from −84 to −14, eight per machine.
            foreach (var g in new[] { -84, -74, -64, -54, -44, -34, -24, -14 })
            {
                // While the loop is at −24, the Volvo also gets a maintenance entry dated −30,
                // with the meter 12 hours above the −34 refuel. With a base of 9870 that is 9985.5
                // + 12 = 9997.5, and the −24 refuel then reads 10003.5.
                if (makineAnahtari == "volvo" && g == -24)
                    kayitlari.Add((Gun(-30), 1, new Kayit { ["arac_id"] = makine[makineAnahtari], ["tur"] = "bakim", ["tarih"] = Gun(-30), ["sayac_degeri"] = sac + 12, ["bakim_turu"] = "periyodik", ["durus_saat"] = 5, ["parca_iscilik_tutari"] = 18500, ["tedarikci_id"] = cariId["servis"], ["ariza_aciklama"] = "10.000 saat bakımı: motor yağı, yakıt / hava / hidrolik filtreleri, şanzıman yağı.", ["operator_id"] = personel[operatorAnahtari] }, null));
                // Each refuel adds 18 hours to the meter.
                sac += 18m;
                // The CAT refuel at −14 uses a factor of 1.42. All other refuels use a random
                // factor between 0.93 and 1.07.
                decimal carpan = makineAnahtari == "cat" && g == -14 ? 1.42m : Demo.Ondalik(.93m, 1.07m, 2);
                // Litres are the normal rate × 18 × factor, passed to Ocb.Yuvarla with zero
                // decimals. For 24 l/h that is 432 l at factor 1, or 613.44 l at 1.42. Fuel is
                // drawn from the site tank.
                kayitlari.Add((Gun(g), 2, new Kayit { ["arac_id"] = makine[makineAnahtari], ["tur"] = "yakit_ikmal", ["tarih"] = Gun(g), ["sayac_degeri"] = sac, ["yakit_lt"] = Ocb.Yuvarla(normalLtSaat * 18 * carpan, 0), ["kaynak_tank_id"] = makine["tank"], ["operator_id"] = personel[operatorAnahtari] }, null));
            }
        }
        // Delgi makinesi puantajı
        kayitlari.Add((Gun(-71), 1, new Kayit { ["arac_id"] = makine["delgi"], ["tur"] = "gunluk_puantaj", ["tarih"] = Gun(-71), ["sayac_degeri"] = 6252, ["operator_id"] = personel["osman"] }, null));
        // The drill timesheets have fixed, rising meter readings.
        kayitlari.Add((Gun(-36), 1, new Kayit { ["arac_id"] = makine["delgi"], ["tur"] = "gunluk_puantaj", ["tarih"] = Gun(-36), ["sayac_degeri"] = 6263.5m, ["operator_id"] = personel["osman"] }, null));
        kayitlari.Add((Gun(-6), 1, new Kayit { ["arac_id"] = makine["delgi"], ["tur"] = "gunluk_puantaj", ["tarih"] = Gun(-6), ["sayac_degeri"] = 6274, ["operator_id"] = personel["osman"] }, null));
        // Arızalar
        kayitlari.Add((Gun(-41), 3, new Kayit { ["arac_id"] = makine["tesis"], ["tur"] = "ariza", ["tarih"] = Gun(-41), ["ariza_durumu"] = "giderildi", ["durus_saat"] = 3, ["parca_iscilik_tutari"] = 7200, ["ariza_aciklama"] = "Üst kat elek teli koptu; yedek elek takıldı.", ["operator_id"] = personel["nuri"] }, null));
        // The excavator breakdown is still open, with the service supplier attached.
        kayitlari.Add((Gun(-2), 3, new Kayit { ["arac_id"] = makine["eks"], ["tur"] = "ariza", ["tarih"] = Gun(-2), ["ariza_durumu"] = "acik", ["durus_saat"] = 4, ["ariza_aciklama"] = "Kova silindiri hidrolik hortumu patladı; servis parça bekliyor.", ["operator_id"] = personel["ismail"], ["tedarikci_id"] = cariId["servis"] }, null));
        // Records are saved by date and then priority. On the same day, tank fills (0) go before
        // timesheets and maintenance (1), refuels (2) and breakdowns (3), so the tank is filled
        // before it is drawn from. OrderBy is stable, so ties keep their insertion order.
        foreach (var (zaman, _, k, fat) in kayitlari.OrderBy(x => x.zaman, StringComparer.Ordinal).ThenBy(x => x.oncelik))
        {
            // Only the machine record is saved here. The invoice is written only for entries that
            // carry one.
            app.Kaydet("makine_kayit", k, null, null, S);
            // Each tank fill gets a purchase invoice dated the same day, for the litres and unit
            // price from the tuple.
            if (fat is { } fa)
                app.Kaydet("fatura", new Kayit { ["tur"] = "alis", ["cari_id"] = cariId["petrol"], ["ruhsat_id"] = r1, ["gider_kategorisi"] = "yakit", ["fatura_tarihi"] = zaman, ["kdv_orani"] = 20, ["durum"] = "onaylandi" }, null, new[] { new Kayit { ["aciklama"] = "Motorin — saha tankı dolumu", ["miktar"] = fa.lt, ["birim"] = "lt", ["birim_fiyat"] = fa.bf } }, S);
        }
        // The Volvo maintenance invoice is dated −30, before Gun(-20), so the supplier-payment
        // pass right after it pays it.
        app.Kaydet("fatura", new Kayit { ["tur"] = "alis", ["cari_id"] = cariId["servis"], ["ruhsat_id"] = r1, ["gider_kategorisi"] = "yedek_parca", ["fatura_tarihi"] = Gun(-30), ["kdv_orani"] = 20, ["durum"] = "onaylandi" }, null, new[] { new Kayit { ["aciklama"] = "Volvo L150H periyodik bakım (parça + işçilik)", ["miktar"] = 1, ["birim"] = "hizmet", ["birim_fiyat"] = 18500 } }, S);

        // ---- Tedarikçi ödemeleri ----
        foreach (var f in app.Listele("fatura", new Kosul { ["tur"] = "alis", ["durum"] = "onaylandi", ["fatura_tarihi <"] = Gun(-20) }))
            app.Kaydet("tahsilat", new Kayit { ["yon"] = "odeme", ["tarih"] = Tr.TarihEkle(f.Metin("fatura_tarihi"), 15, "day"), ["cari_id"] = f.Tam("cari_id"), ["fatura_id"] = f.Id, ["odeme_turu"] = "havale_eft", ["tutar"] = f.Ondalik("genel_toplam"), ["kasa_banka"] = "banka_1", ["odeme_konusu"] = f.Metin("gider_kategorisi") == "yakit" ? "yakit" : f.Metin("gider_kategorisi") == "patlayici" ? "patlayici" : "yedek_parca", ["aciklama"] = f.Metin("no") + " ödemesi" }, null, null, S);

        // Written after all the data above, as a text value.
        app.AyarYaz("sektor_aylik_personel_gideri", "150000");

        // Runs after every write above, for the first licence and the year before the current one.
        Ocb.DonemKilitle(app, r1, yil - 1);
    }
}
