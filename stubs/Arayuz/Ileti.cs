// Stand-in for the host: dialogs and opening addresses in the Windows shell.
using System.Diagnostics;

namespace CY.Arayuz;

public static class Ileti
{
    /// <summary>Adresi (ya da dosyayı) Windows kabuğunda açar; başka sistemde bir şey yapmaz.</summary>
    public static void Baglanti(string adres)
    {
        if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
    }

    public static bool Sor(string soru, string baslik, string evet, string hayir) => Pencereler.Sor(soru, baslik, evet, hayir);
}
