// Stand-in for the host: raw SQL over SQLite with positional ? parameters, nested transactions.
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

public class Veritabani
{
    readonly SqliteConnection baglanti;
    int derinlik;

    internal Veritabani(string dosya)
    {
        baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosya, Pooling = false }.ToString());
        baglanti.Open();
        Sorgu("PRAGMA synchronous = NORMAL");
    }

    /// <summary>? yer tutucularını (metin, tanımlayıcı ve yorum dışında) @p0, @p1… adlarına çevirir.</summary>
    SqliteCommand Komut(string sql, object?[] p)
    {
        var c = baglanti.CreateCommand();
        var s = new StringBuilder(sql.Length + 8);
        char? tirnak = null;
        var n = 0;
        foreach (var ch in sql)
        {
            if (tirnak != null) { if (ch == tirnak) tirnak = null; s.Append(ch); continue; }
            if (ch is '\'' or '"' or '`') tirnak = ch;
            if (ch == '?') { s.Append("@p").Append(n++); continue; }
            s.Append(ch);
        }
        if (n != p.Length) throw new ArgumentException($"SQL {n} parametre bekliyor, {p.Length} verildi: {sql}");
        c.CommandText = s.ToString();
        for (var i = 0; i < p.Length; i++) c.Parameters.AddWithValue("@p" + i, Deger(p[i]));
        return c;
    }

    internal static object Deger(object? x) => x switch
    {
        null => DBNull.Value,
        decimal d => (double)d,
        bool b => b ? 1L : 0L,
        int i => (long)i,
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        _ => x
    };

    static object? Oku(object? x) => x switch
    {
        null or DBNull => null,
        double d => (decimal)d,
        _ => x
    };

    object? Skaler(string sql, object?[] p)
    {
        using var c = Komut(sql, p);
        return Oku(c.ExecuteScalar());
    }

    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Skaler(sql, p));
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Skaler(sql, p));
    public string? DegerMetin(string sql, params object?[] p) => Skaler(sql, p) is { } v ? Cevir.Metin(v) : null;

    public IEnumerable<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var c = Komut(sql, p);
        using var r = c.ExecuteReader();
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var k = new Kayit();
            for (var i = 0; i < r.FieldCount; i++) k[r.GetName(i)] = Oku(r.GetValue(i));
            liste.Add(k);
        }
        return liste;
    }

    public Kayit? Satir(string sql, params object?[] p) => Satirlar(sql, p).FirstOrDefault();

    public List<object> Kolon(string sql, params object?[] p) =>
        Satirlar(sql, p).Select(k => k.Values.First()!).ToList();

    public int Sorgu(string sql, params object?[] p)
    {
        using var c = Komut(sql, p);
        return c.ExecuteNonQuery();
    }

    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        if (degerler.Count == 0) return;
        var p = degerler.Values.Append(id).ToArray();
        Sorgu($"UPDATE `{tablo}` SET {string.Join(", ", degerler.Keys.Select(k => $"`{k}` = ?"))} WHERE `id` = ?", p);
    }

    public string AyIfadesi(string kolonSql) => "substr(" + kolonSql + ", 1, 7)";

    public void Islem(Action @is) => Islem(() => { @is(); return 0; });

    /// <summary>Tek işlem: en dıştaki BEGIN/COMMIT, içtekiler SAVEPOINT; hata geri alır ve yeniden fırlatılır.</summary>
    public T Islem<T>(Func<T> @is)
    {
        var ad = "k" + derinlik;
        Sorgu(derinlik == 0 ? "BEGIN" : "SAVEPOINT " + ad);
        derinlik++;
        try
        {
            var sonuc = @is();
            derinlik--;
            Sorgu(derinlik == 0 ? "COMMIT" : "RELEASE " + ad);
            return sonuc;
        }
        catch
        {
            derinlik--;
            Sorgu(derinlik == 0 ? "ROLLBACK" : "ROLLBACK TO " + ad + "; RELEASE " + ad);
            throw;
        }
    }
}
