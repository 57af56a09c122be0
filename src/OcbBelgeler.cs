/*
 * Lays out five printed documents: a weighbridge ticket, a dispatch note, a one-year account
 * statement, a balance reconciliation letter and a collection or payment receipt. Each public
 * method takes a BelgeYazici, one record and the application. It emits blocks onto the writer in
 * the order they should print: boxes, tables, totals, notes and signatures. Related records and
 * settings are looked up through the application as each block is built. The statement builds
 * private Hareket lines from approved invoices and all collection or payment records, merges them
 * and sorts them by date string. The only static field is a read-only culture, so the methods
 * share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CY.Veri;
using CY.Belge;
using CY.Arayuz;
using System.Linq;

namespace OcakBasiPro;

/// <summary>
/// Beş basılı belgenin tasarımı.
/// </summary>
public static class OcbBelgeler
{
    /// <summary>
    /// Invariant culture for raw numbers such as the payment-term day count, so they do not follow
    /// the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Escapes text for the document format; null is treated as empty, so callers can pass nullable
    /// fields directly.
    /// </summary>
    private static string K(string? s) => BelgeBicim.Kacis(s ?? string.Empty);
    /// <summary>
    /// Resolves a foreign key to its display name; an empty id prints an em dash instead of
    /// triggering a lookup.
    /// </summary>
    private static string Ad(Uygulama app, string v, object? id) => Cevir.Bos(id) ? "—" : app.GorunumAdi(v, Cevir.Tam(id));

    // ------------------------------------------------------------------ kantar fişi

    /// <summary>Kantar tartım fişi.</summary>
    public static void KantarFisi(BelgeYazici b, Kayit t, Uygulama app)
    {
        // Maps stored weight-source codes to labels; an unknown or empty code prints as an empty
        // cell through GetValueOrDefault.
        var kaynak = new Dictionary<string, string>
        {
            { "indikator", "İndikatör" }, { "manuel", "Elle giriş" }, { "ice_aktarim", "İçe aktarım" },
        };
        // This flag flips the loaded/empty wording of both weighing rows below.
        var girisYuklu = Ocb.Giris.Contains(t.Metin("hareket_tipi")); // alış sevkiyatında giriş yüklü tartımdır
        // With a fixed tare, the second-weighing row is replaced by a tare row.
        var kayitliDara = t.Metin("dara_turu") == "kayitli"; // sabit dara: tek tartım
        // Product is null when no product is set; every later use is null-safe or null-checked.
        var urun = t.Bos("urun_id") ? null : app.Bul("urun", t.Tam("urun_id"));
        // Computed once and printed as the last note line.
        var kod = Ocb.FisKodu(t);

        // Header is two boxes side by side: ticket identity on the left, vehicle and counterparty
        // on the right.
        b.IkiSutun(sol =>
            sol.Kutu("Kantar tartım fişi", k => k.TanimTablosu(new[]
            {
                ("Fiş no", "**" + K(t.Metin("fis_no")) + "**"),
                ("Ocak / kantar", K(Ad(app, "ruhsat", t["ruhsat_id"])) + " · " + app.Goster("tartim", "kantar_no", t["kantar_no"])),
                ("Hareket", Ocb.Hareket.GetValueOrDefault(t.Metin("hareket_tipi"), t.Metin("hareket_tipi"))),
                ("İrsaliye no", t.Bos("irsaliye_no") ? "—" : K(t.Metin("irsaliye_no"))),
                ("Durum", app.Goster("tartim", "durum", t["durum"])),
            })),
            sag =>
                sag.Kutu("Araç ve alıcı", k =>
                {
                    // Built as a list rather than an array so the optional carrier row can be
                    // appended.
                    var plakaSatiri = new List<(string, string)>
                    {
                        ("Plaka", "**" + K(t.Metin("plaka")) + "**"),
                        ("Şoför", (t.Bos("sofor_adi") ? "—" : K(t.Metin("sofor_adi"))) + (t.Bos("sofor_telefon") ? string.Empty : " · " + Tr.TelefonBicim(t.Metin("sofor_telefon")))),
                        ("Müşteri / tedarikçi", K(Ad(app, "cari", t["cari_id"]))),
                        ("Şantiye", K(Ad(app, "santiye", t["santiye_id"])) + (t.Metin("hareket_tipi") == "satis" ? " · " + app.Goster("tartim", "teslim_sekli", t["teslim_sekli"]) : string.Empty)),
                        ("Ürün", "**" + K(urun?.Metin("ad") ?? "—") + "**"),
                    };
                    // The carrier row appears only when a carrier is recorded; otherwise the box
                    // simply has one row fewer.
                    if (!t.Bos("nakliyeci_id")) plakaSatiri.Add(("Nakliyeci", K(Ad(app, "cari", t["nakliyeci_id"]))));
                    k.TanimTablosu(plakaSatiri);
                }));

        var satirlar = new List<IReadOnlyList<string>>();
        // The first weighing is labelled "loaded" when either flag holds, otherwise "empty
        // vehicle"; the second row gets the opposite label.
        var ilkIsmi = "Giriş tartımı (" + (kayitliDara || girisYuklu ? "yüklü araç" : "boş araç") + ")";
        satirlar.Add(new[] { ilkIsmi, Tr.TarihSaatBicim(t["ilk_tartim_zamani"]), kaynak.GetValueOrDefault(t.Metin("ilk_kaynak"), string.Empty), Tr.SayiBicim(t["ilk_agirlik_kg"], 0) });
        // Three outcomes: fixed tare adds a tare row with no time or source; a recorded second
        // weight adds the exit row; otherwise the table has only the first weighing.
        if (kayitliDara)
            satirlar.Add(new[] { "Kayıtlı sabit dara", "Tek tartım (aracın kayıtlı darası)", string.Empty, Tr.SayiBicim(t["dara_kg"], 0) });
        else if (t["ikinci_agirlik_kg"] is not null)
        {
            var ikinciIsmi = "Çıkış tartımı (" + (girisYuklu ? "boş araç" : "yüklü araç") + ")";
            satirlar.Add(new[] { ikinciIsmi, Tr.TarihSaatBicim(t["ikinci_tartim_zamani"]), kaynak.GetValueOrDefault(t.Metin("ikinci_kaynak"), string.Empty), Tr.SayiBicim(t["ikinci_agirlik_kg"], 0) });
        }
        b.Tablo(new[] { "Tartım", "Zaman", "Ağırlık kaynağı", "Ağırlık (kg)" }, satirlar, new[] { 3 });

        // A missing m³ value is formatted as 0, so the line always shows both tonnes and cubic
        // metres; tonnes use 3 decimals.
        var toplam = new List<(string, string)>
        {
            ("Brüt", Tr.SayiBicim(t["brut_kg"], 0) + " kg"),
            ("Dara", Tr.SayiBicim(t["dara_kg"], 0) + " kg"),
            ("Net ton / m³", Tr.SayiBicim(t["net_ton"], 3) + " t · " + Tr.SayiBicim(t["m3"] ?? 0, 2) + " m³"),
        };
        // Fiyatlar fişe yalnızca satış hareketinde, ayar açıksa ve kullanıcı para tutarlarını
        // görebiliyorsa yazılır; aksi halde fiş yalnız ağırlık fişi olarak kalır.
        if (t.Metin("hareket_tipi") == "satis" && Ocb.AyarTam(app, "fiste_fiyat", 0) != 0
            && Ocb.ParaGorur(app))
        {
            // NET is added in both branches; in the priced branch it comes before the money lines.
            toplam.Add(("NET", Tr.SayiBicim(t["net_kg"], 0) + " kg"));
            toplam.Add(("Birim fiyat", Tr.ParaBicim(t["birim_fiyat"]) + " / " + (t.Metin("fiyat_birimi") == "m3" ? "m³" : "ton")));
            // Goods and haulage amounts are summed as decimals before formatting, so rounding
            // happens once on the total.
            toplam.Add(("Mal + nakliye", Tr.ParaBicim(t.Ondalik("mal_tutari") + t.Ondalik("nakliye_tutari"))));
            toplam.Add(("KDV", Tr.ParaBicim(t["kdv_tutari"])));
            toplam.Add(("Genel toplam", Tr.ParaBicim(t["genel_toplam"])));
        }
        else toplam.Add(("NET", Tr.SayiBicim(t["net_kg"], 0) + " kg"));
        b.Toplamlar(toplam);

        // Notes are collected and joined with newlines into a single note block; only the
        // verification-code line is added unconditionally.
        var notlar = new List<string>();
        // The density note is shown only for a positive bulk density, the case in which the m³
        // figure is derived from it.
        if (urun is not null && urun.Ondalik("yigin_yogunlugu") > 0m)
            notlar.Add("m³ karşılığı ürünün yığın yoğunluğu (" + Tr.SayiBicim(urun["yigin_yogunlugu"], 2) + " t/m³) ile hesaplanmıştır.");
        if (!t.Bos("manuel_gerekce"))
            notlar.Add("Elle ağırlık girişi gerekçesi: " + K(t.Metin("manuel_gerekce")));
        // The overload note always appears when flagged; the approval reason is appended only when
        // manager approval is set.
        if (t.Tam("asiri_yuk") != 0)
            notlar.Add("Aşırı yük: azami yüklü ağırlık aşılmıştır" +
                       (t.Tam("yonetici_onay") != 0 ? " (yönetici onayıyla çıkış: " + K(t.Metin("onay_gerekcesi")) + ")" : string.Empty) + ".");
        notlar.Add("Doğrulama kodu: **" + kod + "** — fiş bilgileri değiştirilirse kod tutmaz.");
        b.Not(string.Join("\n", notlar));

        // The operator signature name is left blank when no operator id is stored.
        b.Imzalar(new Imza("Kantar operatörü", t.Bos("kantarci_id") ? string.Empty : app.KullaniciAdi(t.Tam("kantarci_id"))),
                  new Imza("Şoför / teslim alan", t.Metin("sofor_adi")));
    }

    // ------------------------------------------------------------------ sevk irsaliyesi

    /// <summary>Sevk irsaliyesi; e-İrsaliye aktarılmışsa bilgi föyü olarak basılır.</summary>
    public static void SevkIrsaliyesi(BelgeYazici b, Kayit t, Uygulama app)
    {
        // Each related record is null when its id is empty; later rows use null checks so missing
        // records drop their rows.
        var ruhsat = t.Bos("ruhsat_id") ? null : app.Bul("ruhsat", t.Tam("ruhsat_id"));
        var cari = t.Bos("cari_id") ? null : app.Bul("cari", t.Tam("cari_id"));
        var santiye = t.Bos("santiye_id") ? null : app.Bul("santiye", t.Tam("santiye_id"));
        var urun = t.Bos("urun_id") ? null : app.Bul("urun", t.Tam("urun_id"));
        var firma = app.Ayar("firma_adi") ?? string.Empty;

        // DoluysaEkle skips blank values and escapes the value itself, so rows with no data vanish
        // and values here are passed unescaped.
        var gonderen = new List<(string, string)>();
        // The firm name goes in with an empty label.
        DoluysaEkle(gonderen, "", firma);
        DoluysaEkle(gonderen, "Adres", app.Ayar("firma_adres"));
        // Trim leaves an empty string when both tax fields are missing, so the row is dropped;
        // with one missing, no stray space remains.
        DoluysaEkle(gonderen, "Vergi dairesi / no", ((app.Ayar("firma_vergi_dairesi") ?? string.Empty) + " " + (app.Ayar("firma_vergi_no") ?? string.Empty)).Trim());
        // A null ruhsat yields null, so the whole dispatch-place row is omitted rather than
        // printed partially.
        DoluysaEkle(gonderen, "Sevk yeri (ocak)", ruhsat is null ? null : ruhsat.Metin("ad") + (ruhsat.Bos("koy_mevki") ? string.Empty : " — " + ruhsat.Metin("koy_mevki")) + " " + IlceIl(ruhsat));
        DoluysaEkle(gonderen, "Ruhsat no", ruhsat?.Metin("ruhsat_no"));

        var alici = new List<(string, string)>();
        // With no account, the firm itself is shown as recipient, and the movement type label
        // serves as the explanation.
        if (cari is not null)
        {
            DoluysaEkle(alici, "Ünvan", cari.Metin("unvan"));
            DoluysaEkle(alici, "VKN / TCKN", cari.Metin("vkn_tckn"));
            DoluysaEkle(alici, "Vergi dairesi", cari.Metin("vergi_dairesi"));
            DoluysaEkle(alici, "Adres", (cari.Metin("adres") + " " + IlceIl(cari)).Trim());
        }
        else
        {
            DoluysaEkle(alici, "", firma);
            DoluysaEkle(alici, "Açıklama", Ocb.Hareket.GetValueOrDefault(t.Metin("hareket_tipi"), t.Metin("hareket_tipi")));
        }
        b.IkiSutun(
            sol => sol.Kutu("Gönderen", k => k.TanimTablosu(gonderen)),
            sag => sag.Kutu("Alıcı", k => k.TanimTablosu(alici)));

        var irs = new List<(string, string)>();
        // The dispatch number row always prints, showing a dash when the number is empty.
        DoluysaEkle(irs, "İrsaliye no", t.Bos("irsaliye_no") ? "—" : t.Metin("irsaliye_no"));
        // The issue date falls back to the second weighing time when no dispatch date is stored.
        DoluysaEkle(irs, "Düzenleme tarihi", Tr.TarihBicim(t.Bos("irsaliye_tarihi") ? t["ikinci_tartim_zamani"] : t["irsaliye_tarihi"]));
        DoluysaEkle(irs, "Fiili sevk tarihi ve saati", Tr.TarihSaatBicim(t["ikinci_tartim_zamani"]));
        // Null for non-sale movements, so the delivery-type row appears only on sales.
        DoluysaEkle(irs, "Teslim şekli", t.Metin("hareket_tipi") == "satis" ? app.Goster("tartim", "teslim_sekli", t["teslim_sekli"]) : null);
        // Sevk adresi alıcının şantiyesidir; ruhsatın kendi ocak adresi
        // “Sevk yeri (ocak)” satırında gönderen tarafında zaten basılıyor.
        DoluysaEkle(irs, "Sevk adresi (şantiye)", santiye is null ? null : santiye.Metin("ad") + (santiye.Bos("adres") ? string.Empty : " — " + santiye.Metin("adres")) + " " + IlceIl(santiye));
        DoluysaEkle(irs, "Şantiye şefi", santiye?.Metin("santiye_sefi"));
        DoluysaEkle(irs, "İhale kayıt no", santiye?.Metin("ihale_kayit_no"));
        DoluysaEkle(irs, "Araç plakası", t.Metin("plaka"));
        // Trim makes the row disappear when there is neither name nor phone; with a phone but no
        // name, the value starts at the separator.
        DoluysaEkle(irs, "Şoför", (t.Metin("sofor_adi") + (t.Bos("sofor_telefon") ? string.Empty : " · " + Tr.TelefonBicim(t.Metin("sofor_telefon")))).Trim());
        DoluysaEkle(irs, "Taşıyan", t.Bos("nakliyeci_id") ? null : app.GorunumAdi("cari", t.Tam("nakliyeci_id")));
        DoluysaEkle(irs, "Kantar fişi", t.Metin("fis_no"));
        b.Kutu("Sevk irsaliyesi", k => k.TanimTablosu(irs, 2));

        // The product code is appended in parentheses unless the name already contains it (ordinal
        // match): name "Mıcır" with code "M1" prints "Mıcır (M1)".
        var maddeAdi = urun?.Metin("ad") ?? string.Empty;
        if (urun is not null && !urun.Bos("urun_kodu") && !maddeAdi.Contains(urun.Metin("urun_kodu"), StringComparison.Ordinal))
            maddeAdi += " (" + urun.Metin("urun_kodu") + ")";
        b.Tablo(new[] { "Sıra", "Mal / hizmet", "Tane aralığı", "Miktar (ton)", "Hacim (m³)", "Net (kg)" }, new[]
        {
            new[] { "1", "**" + K(maddeAdi) + "**", urun?.Metin("tane_araligi_mm") ?? string.Empty,
                Tr.SayiBicim(t["net_ton"], 3), Tr.SayiBicim(t["m3"] ?? 0, 2), Tr.SayiBicim(t["net_kg"], 0) },
        }, new[] { 3, 4, 5 });

        // The first note always restates gross, tare and net weights with the ticket number.
        var notlar = new List<string> { "Brüt " + Tr.SayiBicim(t["brut_kg"], 0) + " kg · dara " + Tr.SayiBicim(t["dara_kg"], 0) + " kg · net " + Tr.SayiBicim(t["net_kg"], 0) + " kg (kantar fişi " + K(t.Metin("fis_no")) + ")." };
        if (urun is not null && urun.Ondalik("yigin_yogunlugu") > 0m)
            notlar.Add("Hacim, yığın yoğunluğu " + Tr.SayiBicim(urun["yigin_yogunlugu"], 2) + " t/m³ ile hesaplanmıştır.");
        var eIrsaliye = t.Metin("e_irsaliye_durum");
        // Transferred or approved states mark the printout as an information sheet and add the
        // ETTN when present; "hazir" adds a pending note; any other state adds nothing.
        if (eIrsaliye is "aktarildi" or "onaylandi")
            notlar.Add("Bu çıktı e-İrsaliye bilgi föyüdür" + (t.Bos("e_irsaliye_ettn") ? string.Empty : " — ETTN: " + K(t.Metin("e_irsaliye_ettn"))) + ". Resmi belge e-İrsaliye entegratöründe düzenlenmiştir.");
        else if (eIrsaliye == "hazir")
            notlar.Add("e-İrsaliye entegratöre henüz aktarılmadı; aktarım sonrası ETTN bu belgeye işlenir.");
        b.Not(string.Join("\n", notlar));

        // The receiving signature carries placeholder text for a handwritten name, signature and
        // date.
        b.Imzalar(new Imza("Teslim eden (sevk eden)", firma),
                  new Imza("Teslim alan", "Ad soyad / imza / tarih"));
    }

    // ------------------------------------------------------------------ cari ekstre

    private sealed record Hareket(string Tarih, string Belge, string Aciklama, decimal Borc, decimal Alacak, bool Sayilmaz);

    /// <summary>
    /// Builds one account's ledger lines from approved invoices and from collection and payment
    /// records, each as a debit or a credit amount.
    /// </summary>
    private static List<Hareket> CariHareketler(Uygulama app, long cariId)
    {
        var hareketler = new List<Hareket>();
        foreach (var f in app.Listele("fatura", new Kosul { ["cari_id"] = cariId, ["durum"] = "onaylandi" }, "fatura_tarihi ASC, id ASC"))
        {
            var tutar = f.Ondalik("genel_toplam");
            // Sales invoices are debits (the account owes); every other invoice type is booked as
            // a credit.
            var satis = f.Metin("tur") == "satis";
            // The description gets a billing period only when a period start is stored.
            hareketler.Add(new Hareket(f.Metin("fatura_tarihi"), f.Metin("no"),
                app.Goster("fatura", "tur", f["tur"]) + " faturası" +
                (f.Bos("donem_bas") ? string.Empty : " (" + Tr.TarihBicim(f["donem_bas"]) + " – " + Tr.TarihBicim(f["donem_bit"]) + ")"),
                satis ? tutar : 0m, satis ? 0m : tutar, false));
        }
        // All collection and payment records for the account are read, with no status filter.
        foreach (var ta in app.Listele("tahsilat", new Kosul { ["cari_id"] = cariId }, "tarih ASC, id ASC"))
        {
            // An incoming collection is a credit; anything else is an outgoing payment booked as a
            // debit.
            var tahsilat = ta.Metin("yon") == "tahsilat";
            // Only incoming cheques marked bounced or returned are flagged; they stay listed but
            // are excluded from balances by callers.
            var sayilmaz = tahsilat && (ta.Metin("cek_durum") is "karsiliksiz" or "iade");
            var aciklama = (tahsilat ? "Tahsilat" : "Ödeme") + " — " + app.Goster("tahsilat", "odeme_turu", ta["odeme_turu"]) +
                           (ta.Bos("cek_no") ? string.Empty : " no " + ta.Metin("cek_no")) +
                           (sayilmaz ? " (" + app.Goster("tahsilat", "cek_durum", ta["cek_durum"]) + ", bakiyeye sayılmaz)" : string.Empty);
            hareketler.Add(new Hareket(ta.Metin("tarih"), ta.Metin("belge_no"), aciklama,
                tahsilat ? 0m : ta.Ondalik("tutar"), tahsilat ? ta.Ondalik("tutar") : 0m, sayilmaz));
        }
        // OrderBy is stable, so same-date lines keep invoices before payments, each in id order.
        // Ordinal string order is chronological only for sortable dates like yyyy-MM-dd.
        return hareketler.OrderBy(h => h.Tarih, StringComparer.Ordinal).ToList();
    }

    /// <summary>Cari hesap: son bir yıllık borç/alacak ekstresi ve netleştirme özeti.</summary>
    public static void CariEkstre(BelgeYazici b, Kayit c, Uygulama app)
    {
        // The period starts 365 days before today; it is compared to stored dates as strings, so
        // both must share one sortable format.
        var bas = Tr.TarihEkle(Tr.Bugun(), -365, "day");
        var hareketler = CariHareketler(app, c.Id);
        // Opening balance sums debit minus credit of counted lines before the start: a 1000
        // invoice and a 400 collection give 600.
        var acilis = hareketler.Where(h => String.CompareOrdinal(h.Tarih, bas) < 0 && !h.Sayilmaz).Sum(h => h.Borc - h.Alacak);

        // Empty lines are filtered out; Trim removes dangling separators, so an address with only
        // the province "Ankara" prints just "Ankara".
        b.Kutular(
            new KutuIcerigi("Cari", new[] { "**" + K(c.Metin("unvan")) + "**" }
                .Concat(c.Bos("vkn_tckn") ? Array.Empty<string>() : new[] { "VKN/TCKN: " + c.Metin("vkn_tckn") + (c.Bos("vergi_dairesi") ? string.Empty : " · " + c.Metin("vergi_dairesi") + " V.D.") })
                .Concat(new[] { K((c.Metin("adres") + " " + c.Metin("ilce") + " / " + c.Metin("il")).Trim(' ', '/')) }).Where(x => x.Length > 0).ToArray()),
            new KutuIcerigi("Dönem", new[]
            {
                Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(Tr.Bugun()),
                "Cari kodu: " + c.Metin("kod"),
                "Ödeme şekli: " + app.Goster("cari", "odeme_sekli", c["odeme_sekli"]) +
                (c.Tam("vade_gun") > 0 ? " · " + c.Tam("vade_gun").ToString(Inv) + " gün vade" : string.Empty),
            }));

        // The running balance starts from the opening balance and is printed after every line.
        var bakiye = acilis;
        var satirlar = new List<IReadOnlyList<string>>
        {
            new[] { Tr.TarihBicim(bas), string.Empty, "Devreden bakiye", string.Empty, string.Empty, Tr.ParaBicim(acilis) },
        };
        // The period totals cover only counted lines on or after the start date.
        decimal toplamBorc = 0m, toplamAlacak = 0m;
        foreach (var h in hareketler.Where(h => String.CompareOrdinal(h.Tarih, bas) >= 0))
        {
            // Uncounted lines still show their amounts but leave the running balance and totals
            // unchanged.
            if (!h.Sayilmaz)
            {
                bakiye += h.Borc - h.Alacak;
                toplamBorc += h.Borc;
                toplamAlacak += h.Alacak;
            }
            // Zero amounts print as blank cells, so each line shows only its debit or its credit
            // side.
            satirlar.Add(new[] { Tr.TarihBicim(h.Tarih), K(h.Belge), K(h.Aciklama),
                h.Borc > 0 ? Tr.ParaBicim(h.Borc) : string.Empty, h.Alacak > 0 ? Tr.ParaBicim(h.Alacak) : string.Empty, Tr.ParaBicim(bakiye) });
        }
        // The footer row carries the period totals and the final running balance.
        BelgeServisi.TabloYaz(b, new[] { "Tarih", "Belge", "Açıklama", "Borç", "Alacak", "Bakiye" }, satirlar, new[] { 3, 4, 5 },
            new[] { string.Empty, string.Empty, "Dönem toplamı", Tr.ParaBicim(toplamBorc), Tr.ParaBicim(toplamAlacak), Tr.ParaBicim(bakiye) });

        var teslimattaAlacak = Ocb.CariFaturasiz(app, c.Id); // henüz faturalanmamış kantar sevkiyatı (KDV dahil)
        // The current balance comes from Ocb.CariBakiye, a separate computation from the running
        // balance above.
        var ekstreToplam = new List<(string, string)> { ("Güncel bakiye", Tr.ParaBicim(Ocb.CariBakiye(app, c.Id))) };
        // Insert(0) puts each optional line first: with both present the order is cheques,
        // unbilled shipments, then current balance last.
        if (teslimattaAlacak > 0m) ekstreToplam.Insert(0, ("Faturalanmamış sevkiyat (KDV dahil)", Tr.ParaBicim(teslimattaAlacak)));
        var cekPortfoydeki = Ocb.CariCek(app, c.Id);
        // The portfolio cheque line is added only when its amount is positive.
        if (cekPortfoydeki > 0m) ekstreToplam.Insert(0, ("Portföydeki çek / senet", Tr.ParaBicim(cekPortfoydeki)));
        b.Toplamlar(ekstreToplam);
        b.Not("Pozitif bakiye cari hesabın firmamıza borcunu, negatif bakiye alacağını gösterir. Karşılıksız ya da iade edilen çekler bakiyeye sayılmaz. Faturalanmamış sevkiyat, kesilecek faturalarla bakiyeye eklenecektir.");
    }

    /// <summary>Cari hesap mutabakat mektubu.</summary>
    public static void MutabakatMektubu(BelgeYazici b, Kayit c, Uygulama app)
    {
        // The letter's balance is computed at print time from Ocb.CariBakiye.
        var bakiye = Ocb.CariBakiye(app, c.Id);
        // Zero counts as a debt balance; the amount is printed as an absolute value with this side
        // label, so -2500 prints as 2500 "alacak".
        var taraf = bakiye >= 0 ? "borç" : "alacak";
        // Province and district are trimmed of the separator, as in the statement header.
        b.Kutu("Sayın " + K(c.Metin("unvan")), new[] { K(c.Metin("adres")), K((c.Metin("ilce") + " / " + c.Metin("il")).Trim(' ', '/')) });
        // The amount is given both in figures and in words, both from the absolute value.
        b.Paragraf("Defterlerimizde " + Tr.TarihBicim(Tr.Bugun()) + " tarihi itibarıyla cari hesabınız **" +
                   Tr.ParaBicim(Math.Abs(bakiye)) + "** (yalnız " + Tr.Yaziyla(Math.Abs(bakiye)) + ") **" + taraf +
                   "** bakiyesi vermektedir. Kayıtlarınızla karşılaştırarak mutabık olup olmadığınızı bu mektubun alt kısmını doldurup imzalayarak 15 gün içinde bildirmenizi rica ederiz. Bu süre içinde yanıt verilmezse bakiyenin kabul edildiği varsayılacaktır.", Hiza.IkiYana);
        // The portfolio cheque amount is shown even when it is zero, unlike in the statement.
        b.TanimTablosu(new[]
        {
            ("Cari kodu", c.Metin("kod")),
            ("VKN / TCKN", c.Bos("vkn_tckn") ? "—" : c.Metin("vkn_tckn")),
            ("Bakiye", Tr.ParaBicim(Math.Abs(bakiye)) + " (" + taraf + ")"),
            ("Portföydeki çek / senet", Tr.ParaBicim(Ocb.CariCek(app, c.Id))),
        });
        // The reply section is left for the account to fill in by hand, with checkboxes and dotted
        // blanks.
        b.Bolum("Cari hesap yanıtı");
        b.Paragraf("□ Mutabıkız        □ Mutabık değiliz — bizim kayıtlarımıza göre bakiye: ................................ ₺ (borç / alacak)");
        b.Paragraf("Açıklama: .......................................................................................................................");
        b.Imzalar(new Imza("Firma yetkilisi", app.Ayar("firma_adi") ?? string.Empty),
                  new Imza("Cari yetkilisi", c.Metin("yetkili_kisi"), "Kaşe / imza / tarih"));
    }

    // ------------------------------------------------------------------ tahsilat makbuzu

    /// <summary>Tahsilat ya da ödeme makbuzu.</summary>
    public static void TahsilatMakbuzu(BelgeYazici b, Kayit t, Uygulama app)
    {
        // A missing account yields an empty name, which then appears in both the heading and the
        // payer signature.
        var cari = app.Bul("cari", t.Tam("cari_id"))?.Metin("unvan") ?? string.Empty;
        var tutar = t.Ondalik("tutar");
        var odeme = app.Goster("tahsilat", "odeme_turu", t["odeme_turu"]);
        b.Kutu("Sayın " + K(cari), new[]
        {
            Tr.TarihBicim(t["tarih"]) + " tarihinde **" + Tr.ParaBicim(tutar) + "** (yalnız " + Tr.Yaziyla(tutar) + ") " + Tr.TrKucuk(odeme) + " olarak tahsil edilmiştir.",
            t.Bos("aciklama") ? null : "Açıklama: " + K(t.Metin("aciklama")),
        });
        var satirlar = new List<(string, string)>
        {
            ("Belge no", t.Metin("belge_no")),
            ("Ödeme türü", odeme),
            ("Kasa / banka", app.Goster("tahsilat", "kasa_banka", t["kasa_banka"])),
        };
        // Cheque and promissory-note details are added only for those two payment types, with the
        // matching note printed below.
        if (t.Metin("odeme_turu") is "cek" or "senet")
        {
            satirlar.Add(("Çek / senet no", t.Metin("cek_no")));
            satirlar.Add(("Banka / şube", K(t.Metin("banka_sube"))));
            satirlar.Add(("Keşideci", K(t.Metin("kesideci"))));
            satirlar.Add(("Vade", Tr.TarihBicim(t["cek_vade"])));
        }
        // The related invoice row appears only when an invoice is linked.
        if (!t.Bos("fatura_id"))
            satirlar.Add(("İlgili fatura", app.GorunumAdi("fatura", t.Tam("fatura_id"))));
        // The balance is computed when the receipt is printed, so reprinting later can show a
        // different figure.
        satirlar.Add(("Güncel cari bakiye", Tr.ParaBicim(Ocb.CariBakiye(app, t.Tam("cari_id")))));
        b.TanimTablosu(satirlar);
        if (t.Metin("odeme_turu") is "cek" or "senet")
            b.Not("Çek / senet ile yapılan ödemeler, tahsil edildiğinde kesinleşir.");
        // The collector's name is resolved from the creator id, which may be null.
        b.Imzalar(new Imza("Ödeyen", cari), new Imza("Tahsil eden", app.KullaniciAdi(t.TamVeyaNull("olusturan_id"))));
    }

    // ------------------------------------------------------------------ yardımcılar

    internal static void DoluysaEkle(List<(string, string)> l, string et, string? d) { if (!string.IsNullOrWhiteSpace(d)) l.Add((et, BelgeBicim.Kacis(d!))); }
    /// <summary>
    /// A null record gives an empty string; Trim drops the slash when the district or the province
    /// is missing.
    /// </summary>
    internal static string IlceIl(Kayit? k) => k is null ? string.Empty : (k.Metin("ilce") + " / " + k.Metin("il")).Trim(' ', '/');
}
