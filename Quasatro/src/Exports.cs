/*
 * Renders album spreads through SpreadRenderer and writes them out as a print PDF, separate JPEG
 * or TIFF files, an HTML proof page for the client, an HTML slideshow and social-media crops. The
 * PDF path encodes each spread as JPEG and streams it into PdfWriter. PdfWriter writes the catalog
 * and page tree first, so the page count must be known when it is created, and exactly that many
 * AddPage calls must happen before Dispose. The proof page and the slideshow both use
 * WriteWebImages, and their file names and labels reach the HTML templates as JavaScript literals
 * built by Js. Each export loop reports progress as (done, total) and forces a garbage collection
 * after every rendered spread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Media.Imaging;

namespace Quasatro
{
    public static class Exporters
    {
        /// <summary>
        /// Resolution used for every print export, for both the PDF and the separate image files.
        /// </summary>
        public const double PrintDpi = 300;

        /// <summary>
        /// The encoder is chosen from the extension, compared case-insensitively: .tif and .tiff
        /// get LZW TIFF, and any other extension, including none, gets JPEG at quality 92.
        /// </summary>
        public static void SaveImage(BitmapSource bmp, string path)
        {
            BitmapEncoder enc;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".tif" || ext == ".tiff")
                enc = new TiffBitmapEncoder { Compression = TiffCompressOption.Lzw };
            else
                enc = new JpegBitmapEncoder { QualityLevel = 92 };
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create replaces an existing file at the same path.
            using (var fs = File.Create(path)) enc.Save(fs);
        }

        /// <summary>
        /// Encodes into memory. The PDF pages, the web images and the social crops all use this,
        /// and quality is passed to the encoder unchecked.
        /// </summary>
        public static byte[] JpegBytes(BitmapSource bmp, int quality)
        {
            var enc = new JpegBitmapEncoder { QualityLevel = quality };
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var ms = new MemoryStream()) { enc.Save(ms); return ms.ToArray(); }
        }

        /// <summary>Esporta gli spread indicati in un PDF unico o in JPG/TIFF separati.</summary>
        public static void ExportSpreads(AlbumProject p, IList<int> indexes, string path, bool numbered,
                                         Action<int, int> progress)
        {
            // Height including bleed on top and bottom, which is the same for every spread; only
            // the width varies, through WidthFor. Example: a 300 mm page with 3 mm bleed gives 306
            // mm.
            double h = p.PageHeightMm + 2 * p.BleedMm;
            if (Path.GetExtension(path).ToLowerInvariant() == ".pdf")
            {
                try
                {
                    // The writer needs indexes.Count up front because its page tree lists the
                    // object numbers of every page before any page is written.
                    using (var pdf = new PdfWriter(path, indexes.Count))
                        for (int n = 0; n < indexes.Count; n++)
                        {
                            var sp = p.Spreads[indexes[n]];
                            var bmp = SpreadRenderer.RenderBitmap(p, sp, PrintDpi);
                            // The full size including bleed is passed; PdfWriter then insets the
                            // TrimBox by the bleed.
                            pdf.AddPage(JpegBytes(bmp, 92), bmp.PixelWidth, bmp.PixelHeight,
                                        p.WidthFor(sp) + 2 * p.BleedMm, h, p.BleedMm);
                            if (progress != null) progress(n + 1, indexes.Count);
                            // Frees the large 300 DPI bitmap before the next spread is rendered.
                            GC.Collect();
                        }
                }
                catch { try { File.Delete(path); } catch { } throw; }
                return;
            }

            // Image branch: one file per spread, written next to path.
            string dir = Path.GetDirectoryName(path);
            string baseName = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int n = 0; n < indexes.Count; n++)
            {
                int idx = indexes[n];
                var sp = p.Spreads[idx];
                var bmp = SpreadRenderer.RenderBitmap(p, sp, PrintDpi);
                // The cover gets a fixed suffix, and other spreads get their two-digit inner
                // number. Example: for spreads [cover, A, B], index 2 gives "02", so the file is
                // name_02.jpg.
                string num = sp.IsCover ? "copertina" : InnerNumber(p, idx).ToString("00");
                // When numbered is false every spread is saved to path itself, so each later
                // spread replaces the file of the one before.
                SaveImage(bmp, numbered ? Path.Combine(dir, $"{baseName}_{num}{ext}") : path);
                if (progress != null) progress(n + 1, indexes.Count);
                GC.Collect();
            }
        }

        /// <summary>Renderizza tutti gli spread in JPEG per le pagine web e restituisce
        /// i nomi dei file con le relative etichette.</summary>
        private static List<Tuple<string, string>> WriteWebImages(AlbumProject p, string imgDir, string prefix,
                                                                  double widthPx, Action<int, int> progress)
        {
            // Leaves an existing folder and its files in place; images with the same names are
            // overwritten.
            Directory.CreateDirectory(imgDir);
            var result = new List<Tuple<string, string>>();
            for (int i = 0; i < p.Spreads.Count; i++)
            {
                var sp = p.Spreads[i];
                double widthMm = p.WidthFor(sp) + 2 * p.BleedMm;
                // The DPI is chosen so the rendered width equals widthPx. Example: 2000 px over a
                // 606 mm spread (23.86 in) gives about 83.8 DPI.
                double dpi = widthPx / (widthMm / 25.4);
                var bmp = SpreadRenderer.RenderBitmap(p, sp, dpi);
                // Numbered from 01 in spread order, cover included, for example spread_01.jpg.
                string file = $"{prefix}_{i + 1:00}.jpg";
                File.WriteAllBytes(Path.Combine(imgDir, file), JpegBytes(bmp, 85));
                // Pairs the bare file name with the spread's label; callers add the folder prefix.
                result.Add(Tuple.Create(file, p.LabelFor(i)));
                if (progress != null) progress(i + 1, p.Spreads.Count);
                GC.Collect();
            }
            return result;
        }

        /// <summary>
        /// Builds a double-quoted JavaScript string literal, and null becomes an empty string.
        /// Backslashes are doubled first so the escapes added later are not doubled again, carriage
        /// returns are dropped, and "&lt;/" becomes "&lt;\/" so the value cannot close the script
        /// element. Example: a"b becomes "a\"b".
        /// </summary>
        private static string Js(string s)
        {
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")
                .Replace("\n", "\\n").Replace("\r", "").Replace("</", "<\\/") + "\"";
        }

        /// <summary>Numero di pagina interna della pagina con indice dato (copertina esclusa).</summary>
        public static int InnerNumber(AlbumProject p, int index)
        {
            // Counts the non-cover spreads from 0 through index inclusive, so the first inner
            // spread is 1. Example: for [cover, A, B], index 0 gives 0 and index 2 gives 2.
            int n = 0;
            for (int i = 0; i <= index; i++) if (!p.Spreads[i].IsCover) n++;
            return n;
        }

        /// <summary>
        /// WriteProof replaces %TITLE%, %DATA%, %NAME%, %EMAIL% and %STAMP%. Only %TITLE% is HTML
        /// text; the others must already be JavaScript literals. The page script keeps an {ok,
        /// note} record per page in localStorage, under a key built from the album name and the
        /// stamp. It rebuilds the thumbnail strip and the counters on every change and sends the
        /// summary through a mailto link or the clipboard.
        /// </summary>
        const string ProofTemplate = @"<!doctype html><html lang=""it""><head><meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1""><title>%TITLE% – bozza</title>
<style>
:root{--bg:#18191b;--panel:#232427;--text:#e8e6e1;--muted:#9a978f;--ok:#4caf6a;--accent:#c9a46a}
*{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--text);font-family:'Segoe UI',Arial,sans-serif}
header{padding:20px 16px 8px;text-align:center}h1{margin:0;font-weight:300;letter-spacing:.18em;text-transform:uppercase;font-size:22px}
header p{color:var(--muted);margin:6px 0 0;font-size:14px}
main{max-width:1500px;margin:0 auto;padding:12px 16px}
.stage{position:relative;display:flex;align-items:center;gap:8px}
.stage img{width:100%;max-height:70vh;object-fit:contain;box-shadow:0 10px 40px #000c;background:#fff}
.nav{background:var(--panel);border:0;color:var(--text);font-size:28px;width:48px;height:80px;border-radius:8px;cursor:pointer;flex:none}
.bar{display:flex;flex-wrap:wrap;gap:12px;align-items:center;justify-content:space-between;margin:14px 0}
.label{font-size:18px;letter-spacing:.06em}.pos{color:var(--muted);font-size:14px}
.ok{background:var(--panel);color:var(--text);border:1px solid #444;padding:10px 16px;border-radius:999px;cursor:pointer;font-size:15px}
.ok.on{background:var(--ok);border-color:var(--ok);color:#fff}
textarea{width:100%;min-height:70px;background:var(--panel);color:var(--text);border:1px solid #444;border-radius:8px;padding:10px;font:inherit}
.thumbs{display:flex;gap:8px;overflow-x:auto;padding:12px 0}
.thumbs button{flex:none;border:2px solid transparent;padding:0;background:none;cursor:pointer;position:relative;border-radius:4px}
.thumbs img{height:64px;display:block;border-radius:3px}.thumbs .cur{border-color:var(--accent)}
.thumbs .badge{position:absolute;right:3px;top:3px;font-size:11px;background:var(--ok);color:#fff;border-radius:9px;padding:0 5px}
.thumbs .badge.c{background:var(--accent)}
.send{margin:20px 0 40px;padding:16px;background:var(--panel);border-radius:10px}
.send button{background:var(--accent);color:#1a1a1a;border:0;padding:12px 18px;border-radius:8px;font-size:15px;cursor:pointer;margin:8px 8px 0 0}
</style></head><body>
<header><h1>%TITLE%</h1><p>Sfoglia l'album, approva le pagine che ti piacciono e scrivi cosa vorresti cambiare.</p></header>
<main>
<div class=""stage""><button class=""nav"" id=""prev"" aria-label=""Precedente"">‹</button><img id=""img"" alt=""""><button class=""nav"" id=""next"" aria-label=""Successiva"">›</button></div>
<div class=""bar""><div><div class=""label"" id=""label""></div><div class=""pos"" id=""pos""></div></div>
<button class=""ok"" id=""ok"">✓ Approvo questa pagina</button></div>
<textarea id=""note"" placeholder=""Modifiche per questa pagina (es. cambiare una foto, togliere il testo)…""></textarea>
<div class=""thumbs"" id=""thumbs""></div>
<div class=""send""><strong>Hai finito?</strong> <span class=""pos"" id=""summaryInfo""></span><br>
<button id=""mail"">Invia le mie scelte al fotografo</button><button id=""copy"">Copia il riepilogo</button></div>
</main>
<script>
var pages=%DATA%, album=%NAME%, email=%EMAIL%, key='bozza:'+album+':'+%STAMP%, i=0;
var st={}; try{st=JSON.parse(localStorage.getItem(key))||{};}catch(e){}
function save(){try{localStorage.setItem(key,JSON.stringify(st));}catch(e){}}
function s(n){return st[n]||(st[n]={ok:false,note:''});}
function show(n){i=(n+pages.length)%pages.length;var p=pages[i],d=s(i);
document.getElementById('img').src=p.src;document.getElementById('label').textContent=p.label;
document.getElementById('pos').textContent=(i+1)+' di '+pages.length;
var ok=document.getElementById('ok');ok.className='ok'+(d.ok?' on':'');ok.textContent=d.ok?'✓ Approvata':'✓ Approvo questa pagina';
document.getElementById('note').value=d.note;thumbs();}
function thumbs(){var t=document.getElementById('thumbs');t.innerHTML='';var a=0,c=0;
pages.forEach(function(p,n){var d=s(n);if(d.ok)a++;if(d.note)c++;var b=document.createElement('button');b.className=n==i?'cur':'';
b.innerHTML='<img src=""'+p.src+'"" alt="""">'+(d.ok?'<span class=""badge"">✓</span>':d.note?'<span class=""badge c"">✎</span>':'');
b.onclick=function(){show(n)};t.appendChild(b);});
document.getElementById('summaryInfo').textContent=a+' pagine approvate, '+c+' con modifiche, '+(pages.length-a)+' da approvare.';}
function summary(){var l=['Album: '+album,''];pages.forEach(function(p,n){var d=s(n);
l.push(p.label+': '+(d.ok?'APPROVATA':'da rivedere')+(d.note?' — '+d.note:''));});return l.join('\n');}
document.getElementById('prev').onclick=function(){show(i-1)};document.getElementById('next').onclick=function(){show(i+1)};
document.getElementById('ok').onclick=function(){var d=s(i);d.ok=!d.ok;save();show(i)};
document.getElementById('note').oninput=function(e){s(i).note=e.target.value;save();thumbs()};
document.onkeydown=function(e){if(e.target.tagName=='TEXTAREA')return;if(e.key=='ArrowLeft')show(i-1);if(e.key=='ArrowRight')show(i+1);};
document.getElementById('mail').onclick=function(){location.href='mailto:'+encodeURIComponent(email)+'?subject='+encodeURIComponent('Bozza album '+album)+'&body='+encodeURIComponent(summary());};
document.getElementById('copy').onclick=function(){var t=summary();if(navigator.clipboard)navigator.clipboard.writeText(t).then(function(){alert('Riepilogo copiato: incollalo in un messaggio al fotografo.')},function(){prompt('Copia il riepilogo:',t)});else prompt('Copia il riepilogo:',t);};
show(0);
</script></body></html>";

        /// <summary>Crea una pagina web di bozza in cui il cliente sfoglia l'album,
        /// approva le pagine e annota le modifiche da inviare al fotografo.</summary>
        public static void WriteProof(AlbumProject p, string htmlPath, Action<int, int> progress)
        {
            // Images go into bozza_img beside the HTML file, so the page refers to them by
            // relative paths.
            string dir = Path.GetDirectoryName(htmlPath);
            // Proof images are 2000 px wide.
            var imgs = WriteWebImages(p, Path.Combine(dir, "bozza_img"), "spread", 2000, progress);
            var js = new StringBuilder("[");
            foreach (var im in imgs)
                js.AppendFormat("{{src:{0},label:{1}}},", Js("bozza_img/" + im.Item1), Js(im.Item2));
            js.Append("]");
            // The title goes into markup, so it is HTML-encoded; the name is used inside the
            // script, so it goes through Js.
            var html = ProofTemplate.Replace("%TITLE%", WebUtility.HtmlEncode(p.Name))
                .Replace("%DATA%", js.ToString()).Replace("%NAME%", Js(p.Name))
                .Replace("%EMAIL%", Js(p.PhotographerEmail ?? ""))
                .Replace("%STAMP%", Js(DateTime.Now.ToString("yyyyMMddHHmmss")));
            // UTF-8 without a byte order mark, which matches the charset declared in the template.
            File.WriteAllText(htmlPath, html, new UTF8Encoding(false));
        }

        /// <summary>
        /// WriteSlideshow replaces %DATA% with an array of image paths, %MUSIC% with a path or an
        /// empty string, and %SECONDS% with the time per slide. An empty music string is falsy in
        /// the script, so no audio plays. The zoom variable --d is set to the slide time plus the
        /// 1.4 s fade. After the last slide the intro comes back with a replay button, and the
        /// music fades by 0.05 every 120 ms.
        /// </summary>
        const string SlideshowTemplate = @"<!doctype html><html lang=""it""><head><meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1""><title>%TITLE%</title>
<style>
html,body{margin:0;height:100%;background:#000;overflow:hidden;font-family:Georgia,'Palatino Linotype',serif;color:#f2ede4}
.slide{position:absolute;inset:0;display:flex;align-items:center;justify-content:center;opacity:0;transition:opacity 1.4s ease}
.slide.on{opacity:1}.slide img{max-width:94vw;max-height:90vh;box-shadow:0 20px 60px #000}
.slide.on img{animation:kb var(--d) linear forwards}@keyframes kb{from{transform:scale(1)}to{transform:scale(1.06)}}
#intro{position:absolute;inset:0;display:flex;flex-direction:column;align-items:center;justify-content:center;gap:28px;z-index:2;background:#000}
#intro h1{font-weight:400;letter-spacing:.3em;text-transform:uppercase;font-size:clamp(22px,4vw,44px);margin:0;text-align:center}
#intro button{background:none;border:1px solid #c9a46a;color:#c9a46a;padding:14px 34px;font-size:16px;letter-spacing:.2em;cursor:pointer}
#end{display:none}
</style></head><body>
<div id=""intro""><h1>%TITLE%</h1><button id=""start"">▶ AVVIA</button></div>
<audio id=""music"" preload=""auto""></audio>
<script>
var slides=%DATA%, music=%MUSIC%, sec=%SECONDS%, els=[], i=-1, timer;
document.documentElement.style.setProperty('--d',(sec+1.4)+'s');
slides.forEach(function(src){var d=document.createElement('div');d.className='slide';d.innerHTML='<img alt="""" src=""'+src+'"">';document.body.appendChild(d);els.push(d);});
var a=document.getElementById('music');if(music)a.src=music;
function next(){if(i>=0)els[i].classList.remove('on');i++;
if(i>=els.length){clearInterval(timer);var it=document.getElementById('intro');it.style.display='flex';
document.getElementById('start').textContent='↻ RIVEDI';i=-1;fade();return;}
void els[i].offsetWidth;els[i].classList.add('on');}
function fade(){if(!music)return;var v=a.volume,f=setInterval(function(){v-=0.05;if(v<=0){clearInterval(f);a.pause();a.volume=1;}else a.volume=v;},120);}
document.getElementById('start').onclick=function(){document.getElementById('intro').style.display='none';
if(document.documentElement.requestFullscreen)document.documentElement.requestFullscreen().catch(function(){});
if(music){a.currentTime=0;a.play().catch(function(){});}
next();timer=setInterval(next,sec*1000);};
document.onkeydown=function(e){if(e.key=='ArrowRight'&&i>=0){clearInterval(timer);next();if(i>=0)timer=setInterval(next,sec*1000);}};
</script></body></html>";

        /// <summary>Crea una presentazione automatica HTML delle pagine, con musica di sottofondo.</summary>
        public static void WriteSlideshow(AlbumProject p, string htmlPath, string musicPath,
                                          double secondsPerSlide, Action<int, int> progress)
        {
            string dir = Path.GetDirectoryName(htmlPath);
            // Slideshow images are 2400 px wide.
            var imgs = WriteWebImages(p, Path.Combine(dir, "slideshow_img"), "slide", 2400, progress);
            string music = "";
            // Music is copied only when a path is given and the file exists; otherwise music stays
            // empty and the show is silent.
            if (!string.IsNullOrEmpty(musicPath) && File.Exists(musicPath))
            {
                // The copy gets a fixed name plus the lower-cased original extension, inside the
                // image folder.
                music = "slideshow_img/musica" + Path.GetExtension(musicPath).ToLowerInvariant();
                // The URL-style slash becomes a Windows separator for the file-system path, and an
                // existing copy is overwritten.
                File.Copy(musicPath, Path.Combine(dir, music.Replace('/', '\\')), true);
            }
            var js = new StringBuilder("[");
            foreach (var im in imgs) js.Append(Js("slideshow_img/" + im.Item1)).Append(",");
            js.Append("]");
            var html = SlideshowTemplate.Replace("%TITLE%", WebUtility.HtmlEncode(p.Name))
                .Replace("%DATA%", js.ToString()).Replace("%MUSIC%", Js(music))
                .Replace("%SECONDS%", Math.Max(1.5, secondsPerSlide).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            // Same encoding as the proof page.
            File.WriteAllText(htmlPath, html, new UTF8Encoding(false));
        }

        /// <summary>Esporta i pezzi per i social: una foto per ogni pagina e storie 9:16.</summary>
        public static void ExportSocial(AlbumProject p, string folder, Action<int, int> progress)
        {
            Directory.CreateDirectory(folder);
            var inner = new List<int>();
            // Only non-cover spreads are exported, so the numbering below restarts at 01 on the
            // first inner spread.
            for (int i = 0; i < p.Spreads.Count; i++) if (!p.Spreads[i].IsCover) inner.Add(i);
            // The DPI is chosen so one page width renders to 1080 px. Example: a 300 mm page
            // (11.81 in) gives about 91.4 DPI.
            double dpi = 1080 / (p.PageWidthMm / 25.4);
            for (int n = 0; n < inner.Count; n++)
            {
                var sp = p.Spreads[inner[n]];
                var bmp = SpreadRenderer.RenderBitmap(p, sp, dpi);
                // Pixels per millimetre at this DPI.
                double px = dpi / 25.4;
                // Bleed in pixels, skipped on the left and top when cropping.
                int off = (int)Math.Round(p.BleedMm * px);
                int pw = (int)Math.Round(p.PageWidthMm * px), ph = (int)Math.Round(p.PageHeightMm * px);
                // Limits the page size so two pages plus the bleed on both sides fit inside the
                // rendered bitmap, even when rounding makes the computed sizes one pixel too
                // large.
                pw = Math.Min(pw, (bmp.PixelWidth - 2 * off) / 2); ph = Math.Min(ph, bmp.PixelHeight - 2 * off);
                string num = (n + 1).ToString("00");
                // due foto, una per pagina
                for (int k = 0; k < 2; k++)
                {
                    // k = 0 crops the left page, and k = 1 crops the right page, shifted by one
                    // page width.
                    var crop = new CroppedBitmap(bmp,
                        new System.Windows.Int32Rect(off + k * pw, off, pw, ph));
                    File.WriteAllBytes(Path.Combine(folder, $"carosello_{num}_{(k == 0 ? "a" : "b")}.jpg"), JpegBytes(crop, 92));
                }
                // storia 9:16 con la doppia pagina sul fondo dello spread
                var spreadCrop = new CroppedBitmap(bmp,
                    new System.Windows.Int32Rect(off, off, pw * 2, ph));
                // The story uses the two pages without bleed, drawn on the spread's own background
                // colour.
                File.WriteAllBytes(Path.Combine(folder, $"storia_{num}.jpg"),
                    JpegBytes(Story(spreadCrop, sp.Background, p.Name), 92));
                if (progress != null) progress(n + 1, inner.Count);
                // Frees the rendered spread before the next one.
                GC.Collect();
            }
        }

        /// <summary>
        /// Draws onto a 1080×1920 canvas at 96 DPI, so drawing units equal pixels. The spread is
        /// scaled to 1000 px wide, keeps its aspect ratio and is centred. A faint shadow at alpha
        /// 40, offset 6 and 10 px, is drawn before it, and the upper-case title sits 60 px below
        /// it. Example: a 2160×1531 crop becomes about 1000×708.8, placed at y≈605.6.
        /// </summary>
        static BitmapSource Story(BitmapSource spread, string background, string title)
        {
            var dv = new System.Windows.Media.DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(SpreadRenderer.ParseBrush(background), null, new System.Windows.Rect(0, 0, 1080, 1920));
                double w = 1000, h = w * spread.PixelHeight / spread.PixelWidth;
                var r = new System.Windows.Rect((1080 - w) / 2, (1920 - h) / 2, w, h);
                dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 0, 0, 0)), null,
                                 new System.Windows.Rect(r.X + 6, r.Y + 10, r.Width, r.Height));
                dc.DrawImage(spread, r);
                var ft = new System.Windows.Media.FormattedText((title ?? "").ToUpperInvariant(),
                    System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                    new System.Windows.Media.Typeface("Palatino Linotype"), 34,
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(176, 141, 87)));
                dc.DrawText(ft, new System.Windows.Point((1080 - ft.Width) / 2, r.Bottom + 60));
            }
            var bmp = new RenderTargetBitmap(1080, 1920, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(dv);
            // Alpha is dropped before JPEG encoding, and freezing makes the result immutable.
            var conv = new FormatConvertedBitmap(bmp, System.Windows.Media.PixelFormats.Bgr24, null, 0);
            conv.Freeze();
            return conv;
        }
    }

    /// <summary>Scrive direttamente un PDF con immagini JPEG embedded (niente librerie esterne).</summary>
    public sealed class PdfWriter : IDisposable
    {
        /// <summary>
        /// offsets holds the byte position of each object at index number − 1, for the
        /// cross-reference table.
        /// </summary>
        readonly Stream fs;
        readonly List<long> offsets = new List<long>();
        readonly int pageCount;
        int pagesWritten;

        /// <summary>
        /// Object 1 is the catalog and object 2 is the page tree, and each page then takes three
        /// numbers: page, content and image. Example: with 2 pages the kids are 3 0 R and 6 0 R,
        /// and the last object is 8.
        /// </summary>
        public PdfWriter(string path, int pageCount)
        {
            this.pageCount = pageCount;
            fs = File.Create(path);
            Write("%PDF-1.4\n");
            WriteBytes(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });
            BeginObject(1); Write("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            BeginObject(2);
            var kids = new StringBuilder();
            for (int i = 0; i < pageCount; i++) kids.AppendFormat("{0} 0 R ", 3 + i * 3);
            Write($"<< /Type /Pages /Kids [{kids}] /Count {pageCount} >>\nendobj\n");
        }

        public void AddPage(byte[] jpeg, int pixelW, int pixelH, double widthMm, double heightMm, double bleedMm)
        {
            // Adding more pages than announced would create objects that the page tree does not
            // list.
            if (pagesWritten >= pageCount) throw new InvalidOperationException("Troppe pagine");
            // Example: the second page (pagesWritten = 1) uses objects 6, 7 and 8.
            int page = 3 + pagesWritten * 3, content = page + 1, image = page + 2;
            // Millimetres to PDF points at 72 per inch. Example: 306 mm is about 867.4 pt, and 3
            // mm is about 8.5 pt.
            double wPt = Pt(widthMm), hPt = Pt(heightMm), bPt = Pt(bleedMm);
            BeginObject(page);
            // MediaBox and BleedBox cover the whole size including bleed, and TrimBox is inset by
            // the bleed on every side. Invariant formatting keeps dots as decimal points.
            Write(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.###} {1:0.###}] "
                + "/BleedBox [0 0 {0:0.###} {1:0.###}] /TrimBox [{2:0.###} {2:0.###} {3:0.###} {4:0.###}] "
                + "/Resources << /XObject << /Im0 {5} 0 R >> >> /Contents {6} 0 R >>\nendobj\n",
                wPt, hPt, bPt, wPt - bPt, hPt - bPt, image, content));
            // Scales the unit-square image to fill the whole page.
            string stream = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "q {0:0.###} 0 0 {1:0.###} 0 0 cm /Im0 Do Q", wPt, hPt);
            BeginObject(content);
            // The stream text is ASCII, so its character count equals its byte length.
            Write($"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream\nendobj\n");
            BeginObject(image);
            // DCTDecode embeds the JPEG bytes unchanged, with no re-encoding.
            Write($"<< /Type /XObject /Subtype /Image /Width {pixelW} /Height {pixelH} /ColorSpace /DeviceRGB "
                + $"/BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n");
            WriteBytes(jpeg);
            Write("\nendstream\nendobj\n");
            pagesWritten++;
        }

        static double Pt(double mm) { return mm * 72 / 25.4; }

        /// <summary>
        /// Pads offsets with zeros so index number − 1 exists, then records the current position,
        /// so objects can be written in any order.
        /// </summary>
        void BeginObject(int number)
        {
            while (offsets.Count < number) offsets.Add(0);
            offsets[number - 1] = fs.Position;
            Write(number + " 0 obj\n");
        }

        void Write(string s) { WriteBytes(Encoding.ASCII.GetBytes(s)); }
        void WriteBytes(byte[] b) { fs.Write(b, 0, b.Length); }

        public void Dispose()
        {
            // The cross-reference table and trailer are written only when every announced page was
            // added. Otherwise the file ends without them, and ExportSpreads then deletes it. The
            // count is offsets.Count + 1 to include the free object 0, and each entry has a
            // 10-digit offset followed by its generation and flag.
            if (pagesWritten == pageCount)
            {
                long xref = fs.Position;
                Write("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long o in offsets) Write(o.ToString("0000000000") + " 00000 n \n");
                Write("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            }
            // Closes the file in both cases.
            fs.Dispose();
        }
    }
}
