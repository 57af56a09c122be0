// The example host: opens the stand-in app on a SQLite file, loads the sector and, on a new database, its demo;
// the Windows build then opens the stand-in's main window.
using CY.Veri;
using OcakBasiPro;

var dosya = args.Length > 0 ? args[0] : "ocakbasi.db";
var app = Uygulama.Ac(dosya, new OcakBasiProSektoru());
var marka = app.Sektor.Marka;
Console.WriteLine($"{marka.Ad} {marka.Surum} — {marka.Slogan}");
if (app.Yeni)
{
    app.DemoYukle();
    Console.WriteLine("Yeni veritabanı: demo verisi yüklendi.");
}
else Console.WriteLine("Veritabanı mevcut: demo yeniden yüklenmedi.");
foreach (var tablo in app.Tablolar)
    Console.WriteLine($"  {tablo,-20}{app.Say(tablo, new Kosul()),8}");
#if WINDOWS
CY.Arayuz.Gezgin.Kabuk();
#endif
