// Stand-in for the host: records, filters, errors, save options and the clock.
using System.Globalization;

namespace CY.Veri;

/// <summary>Bir kayıt (satır): alan adı → değer. Olmayan alan null okunur.</summary>
public class Kayit : Dictionary<string, object?>
{
    public Kayit() { }
    public Kayit(IDictionary<string, object?> kaynak) : base(kaynak) { }

    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var v) ? v : null;
        set => base[alan] = value;
    }

    public long Id => Tam("id");
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public long? TamVeyaNull(string alan) => Cevir.TamVeyaNull(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => this[alan] is null ? null : Cevir.Metin(this[alan]);
    public bool Bos(string alan) => Cevir.Bos(this[alan]);
    public Kayit Kopya() => new(this);

    public Kayit Birlestir(Kayit ek)
    {
        foreach (var (k, v) in ek) this[k] = v;
        return this;
    }
}

/// <summary>Listele/Say süzgeci: "kolon" eşitlik, "kolon op" karşılaştırma; anahtarlar VE ile bağlanır.</summary>
public class Kosul : Dictionary<string, object?>
{
    public static Kosul Birlestir(Kosul a, Kosul b)
    {
        var k = new Kosul();
        foreach (var (x, v) in a) k[x] = v;
        foreach (var (x, v) in b) k[x] = v;
        return k;
    }
}

/// <summary>Kullanıcıya gösterilen doğrulama hatası.</summary>
public class Hata(string mesaj) : Exception(mesaj);

public class KaydetSecenek
{
    public bool Sessiz { get; set; }
    public bool Denetim { get; set; } = true;
    public static KaydetSecenek SessizSecenek => new() { Sessiz = true };
}

public static class Saat
{
    public static DateTime Simdi => DateTime.Now;
    public static DateTime Bugun => DateTime.Today;
}
