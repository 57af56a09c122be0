// Stand-in for the host: the widget classes (stacks, table, input fields, page result).
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Aralıklı yığın: her yeni öğe bir öncekinden <see cref="Aralik"/> kadar uzakta durur.</summary>
public class Yigin : StackPanel
{
    public double Aralik { get; init; }

    protected override void OnVisualChildrenChanged(DependencyObject eklenen, DependencyObject cikan)
    {
        base.OnVisualChildrenChanged(eklenen, cikan);
        if (eklenen is FrameworkElement fe && Children.Count > 1)
            fe.Margin = Orientation == Orientation.Horizontal ? new Thickness(Aralik, 0, 0, 0) : new Thickness(0, Aralik, 0, 0);
    }
}

/// <summary>Sütun: Genis "Auto", "*", "2*", "1.4*" ya da piksel ("34").</summary>
public record TabloSutunu(string Baslik, bool Sag = false, string Genis = "Auto", double MinGenislik = 0, bool Wrap = false);

public record SecimOgesi(string Deger, string Etiket);

public enum AlanGenisligi { Tam, Yarim }

/// <summary>Tablo: başlık, satırlar, toplam satırı; hücre metin, öğe ya da null (boş).</summary>
public class TabloGorunumu : UserControl
{
    internal TabloGorunumu(IReadOnlyList<TabloSutunu> sutunlar, IReadOnlyList<object?[]> satirlar, object?[]? alt, Action<int>? secimDegisince,
        string? bosMetin, bool vurgu, double? yukseklik, bool sira, IReadOnlyList<string?>? renkler = null)
    {
        var izgara = new Grid();
        if (sira) izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        foreach (var s in sutunlar) izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = Genislik(s.Genis), MinWidth = s.MinGenislik });
        int ilk = sira ? 1 : 0, satir = 0;

        void SatirEkle(object?[] hucreler, Brush? zemin, bool kalin, Action? tikla)
        {
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var arka = new Border { Background = zemin ?? Brushes.Transparent, BorderBrush = Brushes.Gainsboro, BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid.SetRow(arka, satir); Grid.SetColumnSpan(arka, izgara.ColumnDefinitions.Count);
            izgara.Children.Add(arka);
            var ogeler = new List<UIElement> { arka };
            for (int j = 0; j < hucreler.Length && j < izgara.ColumnDefinitions.Count; j++)
            {
                var sutun = j >= ilk ? sutunlar[j - ilk] : null;
                UIElement? hucre = hucreler[j] switch
                {
                    null => null,
                    UIElement e => e,
                    var x => new TextBlock { Text = Cevir.Metin(x), FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal,
                        TextWrapping = sutun?.Wrap == true ? TextWrapping.Wrap : TextWrapping.NoWrap },
                };
                if (hucre is null) continue;
                if (hucre is FrameworkElement fe)
                {
                    fe.Margin = new Thickness(6, 4, 6, 4);
                    fe.VerticalAlignment = VerticalAlignment.Center;
                    if (sutun?.Sag == true) fe.HorizontalAlignment = HorizontalAlignment.Right;
                }
                Grid.SetRow(hucre, satir); Grid.SetColumn(hucre, j);
                izgara.Children.Add(hucre);
                ogeler.Add(hucre);
            }
            if (tikla != null)
                foreach (var o in ogeler) { o.MouseLeftButtonUp += (_, _) => tikla(); if (o is FrameworkElement f) f.Cursor = Cursors.Hand; }
            satir++;
        }

        SatirEkle((sira ? new object?[] { "#" } : []).Concat(sutunlar.Select(s => (object?)s.Baslik)).ToArray(), Brushes.WhiteSmoke, true, null);
        for (int i = 0; i < satirlar.Count; i++)
        {
            int n = i;
            var zemin = renkler?[i] is { } r ? Ui.AcikFirca(r) : vurgu && i % 2 == 1 ? Brushes.WhiteSmoke : null;
            SatirEkle(sira ? [(i + 1).ToString(CultureInfo.InvariantCulture), .. satirlar[i]] : satirlar[i], zemin, false,
                secimDegisince is null ? null : () => secimDegisince(n));
        }
        if (satirlar.Count == 0 && bosMetin != null)
        {
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var bos = Ui.Yazi(bosMetin, true);
            bos.Margin = new Thickness(6, 10, 6, 10);
            Grid.SetRow(bos, satir++); Grid.SetColumnSpan(bos, izgara.ColumnDefinitions.Count);
            izgara.Children.Add(bos);
        }
        if (alt != null) SatirEkle(sira ? [null, .. alt] : alt, Brushes.WhiteSmoke, true, null);
        Content = yukseklik is double h ? new ScrollViewer { MaxHeight = h, Content = izgara } : izgara;
    }

    static GridLength Genislik(string g) =>
        g == "Auto" ? GridLength.Auto
        : g.EndsWith('*') ? new GridLength(g.Length == 1 ? 1 : double.Parse(g[..^1], CultureInfo.InvariantCulture), GridUnitType.Star)
        : new GridLength(double.Parse(g, CultureInfo.InvariantCulture));
}

public class SecimAlani : UserControl
{
    public ComboBox Kutu { get; } = new() { DisplayMemberPath = nameof(SecimOgesi.Etiket) };

    /// <summary>Seçili öğenin değeri; hiçbiri ya da yer tutucu seçiliyse null.</summary>
    public string? SeciliDeger => Kutu.SelectedItem is SecimOgesi { Deger.Length: > 0 } o ? o.Deger : null;

    internal SecimAlani(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? placeholder)
    {
        // Yer tutucu boş değerli ilk öğedir: seçilince süzgeç kalkar ("Tüm müşteriler").
        var liste = (placeholder is null ? [] : new List<SecimOgesi> { new(string.Empty, placeholder) }).Concat(ogeler).ToList();
        Kutu.ItemsSource = liste;
        Kutu.SelectedItem = liste.FirstOrDefault(o => secili != null && o.Deger == secili) ?? (placeholder is null ? null : liste[0]);
        Content = Ui.Etiketle(etiket, Kutu);
    }
}

public class MetinAlani : UserControl
{
    public TextBox Kutu { get; } = new();
    public string? Deger => Kutu.Text;

    internal MetinAlani(string? etiket, string? deger, string? placeholder, bool cokSatir, string? ipucu, string? sonek, int? maxLength)
    {
        Kutu.Text = deger ?? string.Empty;
        Kutu.ToolTip = placeholder;
        if (cokSatir) { Kutu.AcceptsReturn = true; Kutu.TextWrapping = TextWrapping.Wrap; Kutu.MinHeight = 60; }
        if (maxLength is int m) Kutu.MaxLength = m;
        var ic = Ui.Etiketle(etiket, Ui.Sonekle(Kutu, sonek));
        Content = ipucu is null ? ic : Ui.Dikey(2, ic, Ui.Ipucu(ipucu));
    }
}

public class SayiAlani : UserControl
{
    static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");
    public TextBox Kutu { get; } = new() { TextAlignment = TextAlignment.Right };

    /// <summary>Kullanıcı yazınca (ve kod değer atayınca) tetiklenir.</summary>
    public event EventHandler? Degisti;

    /// <summary>Türkçe yazımla okunur: "24.350" = 24350, "12,5" = 12.5; boş ya da okunamazsa null.</summary>
    public decimal? Deger
    {
        get => decimal.TryParse(Kutu.Text.Trim(), NumberStyles.Number, TrKultur, out var d) ? d : null;
        set => Kutu.Text = value?.ToString("0.####", TrKultur) ?? string.Empty;
    }

    // sade: the host's spinner-free look; the stand-in has no spinner either way.
    internal SayiAlani(string? etiket, decimal? deger, string? suffix, bool sade)
    {
        Deger = deger;
        Kutu.TextChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Content = Ui.Etiketle(etiket, Ui.Sonekle(Kutu, suffix));
    }
}

public class TarihAlani : UserControl
{
    readonly DatePicker kutu = new();
    public DateTime? Deger => kutu.SelectedDate;

    internal TarihAlani(string? etiket, DateTime? deger)
    {
        kutu.SelectedDate = deger;
        Content = Ui.Etiketle(etiket, kutu);
    }
}

/// <summary>Şemadan kurulan alan girdisi (<see cref="Ui.AlanGirdisi"/>).</summary>
public class AlanKontrolu(UIElement girdi, AlanTanimi alan, Func<object?> hesap)
{
    public UIElement Girdi { get; } = girdi;
    public AlanTanimi Alan { get; } = alan;
    public string Anahtar => Alan.Ad;

    /// <summary>Kaydedilecek değer: sayılar decimal/long, fk ve enum seçili değer, boş null.</summary>
    public object? HesapDegeri() => hesap();
}

public static class AlanGirdisi
{
    public static AlanGenisligi Genislik(AlanTanimi alan) => AlanGenisligi.Yarim;
}

/// <summary>Sayfa sonucu: içerik ve başlıktaki eylem düğmeleri.</summary>
public class SayfaIcerigi(UIElement icerik)
{
    public UIElement Icerik { get; } = icerik;
    public List<UIElement> Aksiyonlar { get; } = new();
}

public static class Alan
{
    static readonly string[] Bicimler = ["yyyy-MM-dd", "d.M.yyyy", "yyyy-MM-dd HH:mm:ss"];

    /// <summary>Kullanıcı ya da sayfa tarihini (dd.MM.yyyy, d.M.yyyy, yyyy-MM-dd) yyyy-MM-dd yapar; boş ya da okunamazsa null.</summary>
    public static string? TarihCoz(string? metin) =>
        DateTime.TryParseExact(metin?.Trim(), Bicimler, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
}
