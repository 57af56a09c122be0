// Stand-in for the host: the widget factory (plain WPF elements, no theme).
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static class Ui
{
    static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");

    static readonly Dictionary<string, Color> Renkler = new()
    {
        ["yesil"] = Colors.Green, ["sari"] = Colors.Goldenrod, ["kirmizi"] = Colors.Firebrick, ["gri"] = Colors.Gray,
        ["mavi"] = Colors.RoyalBlue, ["mor"] = Colors.Purple, ["turuncu"] = Colors.DarkOrange, ["turkuaz"] = Colors.Teal, ["ana"] = Colors.SaddleBrown,
    };

    internal static Color Renk(string ad) => Renkler.GetValueOrDefault(ad, Colors.Gray);
    internal static Brush Firca(string ad) => new SolidColorBrush(Renk(ad));
    internal static Brush AcikFirca(string ad) { var c = Renk(ad); return new SolidColorBrush(Color.FromArgb(40, c.R, c.G, c.B)); }

    internal static UIElement Etiketle(string? etiket, UIElement kutu) => etiket is null ? kutu : Dikey(2, Yazi(etiket, true, 12), kutu);

    internal static UIElement Sonekle(UIElement kutu, string? sonek)
    {
        if (sonek is null) return kutu;
        var d = new DockPanel();
        var s = Yazi(" " + sonek, true);
        s.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(s, Dock.Right);
        d.Children.Add(s); d.Children.Add(kutu);
        return d;
    }

    public static Border Rozet(string metin, string renk, bool kucuk = false) => new()
    {
        Background = AcikFirca(renk), CornerRadius = new CornerRadius(3), Padding = kucuk ? new Thickness(4, 0, 4, 0) : new Thickness(6, 1, 6, 1),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = metin, Foreground = Firca(renk), FontSize = kucuk ? 11 : 12 },
    };

    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool italik = false) => new()
    {
        Text = metin, FontSize = boyut, TextWrapping = TextWrapping.Wrap,
        FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal, FontStyle = italik ? FontStyles.Italic : FontStyles.Normal,
        Foreground = soluk ? Brushes.Gray : Brushes.Black,
    };

    // ikon: the host's icon set; the stand-in shows text only.
    public static Button Buton(string metin, string variant = "ikincil", string? ikon = null, Action? tikla = null, string? ipucu = null)
    {
        var b = new Button { Content = metin, ToolTip = ipucu, Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left,
            FontWeight = variant == "ana" ? FontWeights.Bold : FontWeights.Normal, Foreground = variant == "tehlike" ? Firca("kirmizi") : Brushes.Black };
        if (tikla != null) b.Click += (_, _) => tikla();
        return b;
    }

    public static UIElement Bolum(string baslik, UIElement icerik) => Dikey(6, UstBaslik(baslik), icerik);

    public static Yigin Yatay(double aralik, params UIElement?[] ogeler) => YiginKur(Orientation.Horizontal, aralik, ogeler);

    public static Yigin Dikey(double aralik, params UIElement?[] ogeler) => YiginKur(Orientation.Vertical, aralik, ogeler);

    static Yigin YiginKur(Orientation yon, double aralik, UIElement?[] ogeler)
    {
        var y = new Yigin { Orientation = yon, Aralik = aralik };
        foreach (var o in ogeler) if (o != null) y.Children.Add(o);
        return y;
    }

    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double aralik, double minGenislik)
    {
        var g = new UniformGrid { Columns = Math.Max(1, sutun) };
        foreach (var o in ogeler)
        {
            if (o is FrameworkElement fe) { fe.Margin = new Thickness(aralik / 2); fe.MinWidth = minGenislik; }
            g.Children.Add(o);
        }
        return g;
    }

    /// <summary>Izgara; sütun sayısı öğe sayısını geçmez.</summary>
    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, double aralik = 16, double minGenislik = 200)
    {
        var liste = ogeler.ToList();
        return Izgara(liste, Math.Min(sutun, Math.Max(1, liste.Count)), aralik, minGenislik);
    }

    /// <summary>
    /// The ikon argument is not drawn in this stub, while the host draws it from its icon set; the
    /// card holds only the title, the value in the given colour and the optional sub-line.
    /// </summary>
    public static UIElement Istatistik(string baslik, string deger, string ikon, string renk = "mavi", string? alt = null) => Kart(Dikey(2,
        Yazi(baslik, true, 12),
        new TextBlock { Text = deger, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Firca(renk) },
        alt is null ? null : Yazi(alt, true, 11.5)));

    public static UIElement Uyari(string metin, string tur = "uyari") => new Border
    {
        Background = AcikFirca(tur switch { "hata" => "kirmizi", "bilgi" => "mavi", _ => "sari" }), Padding = new Thickness(10, 6, 10, 6),
        Child = Yazi(metin),
    };

    public static UIElement Baglanti(string metin, Action tikla)
    {
        var h = new Hyperlink(new Run(metin));
        h.Click += (_, _) => tikla();
        return new TextBlock(h) { VerticalAlignment = VerticalAlignment.Center };
    }

    public static UIElement Kalin(string metin) => Yazi(metin, kalin: true);

    public static UIElement Ipucu(string metin) => Yazi(metin, true, 12);

    public static UIElement UstBaslik(string metin) => Yazi(metin, boyut: 14, kalin: true);

    /// <summary>İki satırlı hücre; altFirca bir kaynak anahtarıdır (ör. "WarnBrush").</summary>
    public static UIElement IkiSatir(string ust, string alt, bool sagaYasli = true, string? altFirca = null)
    {
        var a = Yazi(alt, true, 11.5);
        if (altFirca != null) a.SetResourceReference(TextBlock.ForegroundProperty, altFirca);
        var y = Dikey(0, Yazi(ust), a);
        y.HorizontalAlignment = sagaYasli ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        return y;
    }

    public static UIElement Kart(UIElement icerik, string? baslik = null, UIElement? action = null)
    {
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (action != null) { DockPanel.SetDock(action, Dock.Right); ust.Children.Add(action); }
        ust.Children.Add(UstBaslik(baslik ?? string.Empty));
        return new Border
        {
            BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(12),
            Child = baslik is null && action is null ? icerik : Dikey(0, ust, icerik),
        };
    }

    /// <summary>
    /// As in Istatistik, ikon is not drawn in this stub, while the host uses its icon set; the
    /// empty state is only the faded message and the optional action, centred.
    /// </summary>
    public static UIElement Bos(string metin, string ikon, UIElement? eylem = null)
    {
        var y = Dikey(10, Yazi(metin, true), eylem);
        y.HorizontalAlignment = HorizontalAlignment.Center;
        y.Margin = new Thickness(20);
        return y;
    }

    public static UIElement GenisTablo(TabloGorunumu tablo, double minGenislik)
    {
        tablo.MinWidth = minGenislik;
        return new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = tablo };
    }

    /// <summary>Etiket/değer listesi; değer metin ya da öğe.</summary>
    public static UIElement TanimListesi(params (string Etiket, object? Deger)[] satirlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < satirlar.Length; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var etiket = Yazi(satirlar[i].Etiket, true);
            etiket.Margin = new Thickness(0, 3, 16, 3);
            var deger = satirlar[i].Deger as UIElement ?? Yazi(Cevir.Metin(satirlar[i].Deger));
            if (deger is FrameworkElement fe) { fe.Margin = new Thickness(0, 3, 0, 3); fe.HorizontalAlignment = HorizontalAlignment.Left; }
            Grid.SetRow(etiket, i); Grid.SetRow(deger, i); Grid.SetColumn(deger, 1);
            g.Children.Add(etiket); g.Children.Add(deger);
        }
        return g;
    }

    /// <summary>Seçenek değerinin şemadaki etiketiyle rozeti (şemada renk yok: gri).</summary>
    public static UIElement SecimRozeti(Uygulama app, string tablo, string alan, object? deger) => Rozet(app.Goster(tablo, alan, deger), "gri", true);

    /// <summary>Parçalar: metin ya da (metin, kalın) çifti.</summary>
    public static UIElement ZenginYazi(params object[] parcalar)
    {
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap };
        foreach (var p in parcalar)
            t.Inlines.Add(p is ValueTuple<string, bool> (var metin, var kalin)
                ? new Run(metin) { FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal }
                : new Run(Cevir.Metin(p)));
        return t;
    }

    /// <summary>Sütun grafiği; bicim "para" iki ondalık, diğerleri tam sayı.</summary>
    public static UIElement CubukGrafik(IEnumerable<(string Etiket, double Deger)> veriler, string bicim, double yukseklik, string renk)
    {
        var liste = veriler.ToList();
        double enBuyuk = liste.Count == 0 ? 0 : liste.Max(v => v.Deger);
        var g = new UniformGrid { Rows = 1 };
        foreach (var (etiket, deger) in liste)
        {
            var cubuk = new Border { Background = Firca(renk), Width = 24, VerticalAlignment = VerticalAlignment.Bottom,
                Height = enBuyuk > 0 ? Math.Max(0, deger) / enBuyuk * yukseklik : 0 };
            g.Children.Add(new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Children =
                {
                    new TextBlock { Text = deger.ToString(bicim == "para" ? "#,0.00" : "#,0", TrKultur), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center },
                    cubuk,
                    new TextBlock { Text = etiket, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center },
                },
            });
        }
        return g;
    }

    /// <summary>Sekme şeridi: seçili sekme kalın, tıklanınca eylemi çalışır.</summary>
    public static UIElement Segment(params IEnumerable<(string Etiket, bool Secili, Action Tikla)> sekmeler)
    {
        var y = Yatay(4);
        foreach (var (etiket, secili, tikla) in sekmeler) y.Children.Add(Buton(etiket, secili ? "ana" : "hayalet", null, tikla));
        return y;
    }

    /// <summary>İki sütunlu form: yarım alan bir sütun, tam alan bütün satır.</summary>
    public static UIElement Form(params (UIElement Girdi, AlanGenisligi Genislik)[] alanlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition());
        int satir = -1, sutun = 2;
        foreach (var (girdi, genislik) in alanlar)
        {
            bool tam = genislik == AlanGenisligi.Tam;
            if (sutun > 1 || tam) { g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); satir++; sutun = 0; }
            if (girdi is FrameworkElement fe) fe.Margin = new Thickness(0, 4, 12, 4);
            Grid.SetRow(girdi, satir); Grid.SetColumn(girdi, sutun);
            if (tam) Grid.SetColumnSpan(girdi, 2);
            g.Children.Add(girdi);
            sutun = tam ? 2 : sutun + 1;
        }
        return g;
    }

    /// <summary>Alan türüne göre girdi: fk ve enum seçim, flag onay kutusu, sayı, tarih, metin.</summary>
    public static AlanKontrolu AlanGirdisi(Uygulama app, AlanTanimi alan, object? deger)
    {
        string? secili = Cevir.Bos(deger) ? null : Cevir.Metin(deger);
        switch (alan.Tur)
        {
            case "fk":
            case "enum":
                // fk:kullanici: the host's user table, which is not a sector table.
                var ogeler = alan.Tur == "enum" ? alan.Secenekler.Select(s => new SecimOgesi(s.Key, s.Value))
                    : alan.Tablo == "kullanici" ? app.Db.Kolon("SELECT `id` FROM `kullanici` ORDER BY `id`").Select(id => new SecimOgesi(Cevir.Metin(id), app.KullaniciAdi(Cevir.Tam(id))))
                    : app.Listele(alan.Tablo!, new Kosul()).Select(k => new SecimOgesi(Cevir.Metin(k.Id), app.GorunumAdi(alan.Tablo!, k.Id)));
                var s = Secim(alan.Etiket, ogeler.ToList(), secili, "—");
                return new AlanKontrolu(s, alan, () => alan.Tur == "fk" ? Cevir.TamVeyaNull(s.SeciliDeger) : s.SeciliDeger);
            case "flag":
                var c = new CheckBox { Content = alan.Etiket, IsChecked = Cevir.Tam(deger) != 0, VerticalAlignment = VerticalAlignment.Bottom };
                return new AlanKontrolu(c, alan, () => c.IsChecked == true ? 1L : 0L);
            case "int" or "dec" or "year":
                var n = Sayi(alan.Etiket, Cevir.SayisalMi(deger) ? Cevir.Ondalik(deger) : null);
                return new AlanKontrolu(n, alan, () => n.Deger is not decimal d ? null
                    : alan.Tur == "dec" ? d : (long)Math.Round(d, MidpointRounding.AwayFromZero));
            case "date":
                var t = Tarih(alan.Etiket, Cevir.Tarih(deger));
                return new AlanKontrolu(t, alan, () => t.Deger?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            default:
                var m = Metin(alan.Etiket, secili);
                return new AlanKontrolu(m, alan, () => string.IsNullOrWhiteSpace(m.Deger) ? null : m.Deger.Trim());
        }
    }

    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null, string? placeholder = null) =>
        new(etiket, ogeler, secili, placeholder);

    public static MetinAlani Metin(string? etiket, string? deger = null, string? placeholder = null, bool cokSatir = false,
        string? ipucu = null, string? sonek = null, int? maxLength = null) => new(etiket, deger, placeholder, cokSatir, ipucu, sonek, maxLength);

    public static SayiAlani Sayi(string? etiket, decimal? deger = null, string? suffix = null, bool sade = false) => new(etiket, deger, suffix, sade);

    public static TarihAlani Tarih(string? etiket, DateTime? deger) => new(etiket, deger);

    /// <summary>
    /// Tablo. secimDegisince satır sırasıyla çağrılır; vurgu satırları dönüşümlü boyar; yukseklik verilirse
    /// tablo kaydırılır; sira satır numarası sütunu ekler.
    /// </summary>
    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, object?[]? alt = null,
        Action<int>? secimDegisince = null, string? boşMetin = null, bool vurgu = false, double? yukseklik = null, bool sira = false) =>
        new(sutunlar.ToList(), satirlar.ToList(), alt, secimDegisince, boşMetin, vurgu, yukseklik, sira);
}
