// Stand-in for the host: running a record job with its error shown, and the "table changed" notice.
using CY.Veri;

namespace CY.Arayuz;

public static class KayitIslemleri
{
    /// <summary>Bir tablo değişti (<see cref="Duyur"/>); açık liste pencereleri dinler.</summary>
    public static event Action<string>? Degisti;

    /// <summary>İşi çalıştırır; hata olursa mesajını bildirir ve false döner.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try { islem(); return true; }
        catch (Exception ex) { app.Bildir("hata", ex.Message); return false; }
    }

    public static void Duyur(string tablo) => Degisti?.Invoke(tablo);
}
