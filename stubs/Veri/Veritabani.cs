// Stand-in for the host: raw SQL over SQLite with positional ? parameters.
namespace CY.Veri;

public class Veritabani
{
    public long DegerTam(string sql, params object?[] p) => throw new NotImplementedException();
    public decimal DegerOndalik(string sql, params object?[] p) => throw new NotImplementedException();
    public string? DegerMetin(string sql, params object?[] p) => throw new NotImplementedException();
    public IEnumerable<Kayit> Satirlar(string sql, params object?[] p) => throw new NotImplementedException();
    public Kayit? Satir(string sql, params object?[] p) => throw new NotImplementedException();
    public List<object> Kolon(string sql, params object?[] p) => throw new NotImplementedException();
    public int Sorgu(string sql, params object?[] p) => throw new NotImplementedException();
    public void Guncelle(string tablo, Kayit degerler, long id) => throw new NotImplementedException();
    public string AyIfadesi(string kolonSql) => "substr(" + kolonSql + ", 1, 7)";
    public void Islem(Action @is) => throw new NotImplementedException();
    public T Islem<T>(Func<T> @is) => throw new NotImplementedException();
}
