/*
 * Translates the studio's Turkish interface text into English when English is the active language,
 * and stores which language is chosen. Lang works out the language once, from a saved text file
 * under Plugin.DataDir or else from the system UI culture, and caches it in _lang. Its setter
 * normalises the value and writes it back to that file. T checks En on every call, so the first
 * translation can trigger the file read. Translation tries an exact dictionary match, then a match
 * of the trimmed text that keeps the original surrounding whitespace, and last a pass of phrase
 * substitutions ordered longest first.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FM27StadiumMod;

/// Studio UI language, TR and EN. 'Loc.T' maps a Turkish string to English.
/// Strings without an entry show as they are.
internal static class Loc
{
    /// <summary>
    /// Cached language code, null until Lang is first read or set. After Lang returns or its setter
    /// runs, it holds only "tr" or "en", because both paths normalise before they finish.
    /// </summary>
    private static string? _lang;
    /// <summary>
    /// The path is rebuilt from Plugin.DataDir on every use, so the getter's read and the setter's
    /// write always target the same ui_language.txt in that folder.
    /// </summary>
    private static string LanguageFile => Path.Combine(Plugin.DataDir, "ui_language.txt");

    /// <summary>
    /// Public language code. Reading it can only yield "tr" or "en". The first read resolves and
    /// caches the value, and writing it both caches and saves the new value.
    /// </summary>
    public static string Lang
    {
        get
        {
            // Once resolved, the cached value wins. Later edits to the file are not picked up, and
            // only the setter changes the language afterwards.
            if (_lang != null) return _lang;
            // The saved text is trimmed and lowercased, so a file holding "EN" plus a newline
            // reads as "en". Any exception from the existence check or the read is swallowed,
            // which leaves _lang null so the culture fallback below decides.
            try { if (File.Exists(LanguageFile)) _lang = File.ReadAllText(LanguageFile).Trim().ToLowerInvariant(); } catch { }
            // Anything but exactly "tr" or "en" falls back to the system UI culture. That covers a
            // missing file, a failed read, or text such as "english". A Turkish UI culture gives
            // "tr" and every other culture gives "en". This fallback is only cached and never
            // written, so the file stays absent until the setter runs.
            if (_lang != "tr" && _lang != "en")
                _lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr" ? "tr" : "en";
            return _lang;
        }
        // Setting the language updates the cache at once, so T switches language on its next call,
        // and then tries to persist the choice.
        set
        {
            // Only the exact, case-sensitive "tr" selects Turkish. "TR", null or any other value
            // becomes "en", unlike the read path, which lowercases the file text first.
            _lang = value == "tr" ? "tr" : "en";
            // The folder is created first so that the write does not fail when it is missing.
            // Failures of either step are swallowed. The in-memory choice still holds for this
            // run, but a later fresh read would find the old file or fall back to the culture.
            try { Directory.CreateDirectory(Plugin.DataDir); File.WriteAllText(LanguageFile, _lang); } catch { }
        }
    }

    /// <summary>
    /// Because Lang only yields "tr" or "en", a false value here always means Turkish.
    /// </summary>
    public static bool En => Lang == "en";

    /// Whole strings first, then the trimmed string, then phrase pieces (longest first).
    public static string T(string s)
    {
        // In Turkish mode, and for null or empty text, the input comes back untouched, so neither
        // table is consulted unless English is active. Reading En here is what triggers the first
        // Lang resolution if nothing has read it yet.
        if (!En || string.IsNullOrEmpty(s)) return s;
        // The lookup is ordinal, so case, inner spacing and line breaks must match a key exactly.
        // For example, "Sil" becomes "Delete", while "sil" or "Sil." misses and goes on to the
        // next steps. A hit returns at once and skips the phrase pass.
        if (Exact.TryGetValue(s, out string? whole)) return whole;
        // Trimming removes leading and trailing whitespace so that padded labels can still match a
        // key stored without padding.
        string bare = s.Trim();
        // This runs only when trimming changed something. The trimmed core is swapped for its
        // English value inside the original text, so the padding survives: "  Sil " gives bare
        // "Sil" and returns "  Delete ". Keys stored with their own padding, such as "   Her arada
        // göster (sabit sponsor)", were already caught by the exact lookup above. A hit here also
        // skips the phrase pass.
        if (bare != s && Exact.TryGetValue(bare, out string? wholeBare)) return s.Replace(bare, wholeBare);
        // The pairs in Phrases are sorted by descending Turkish length. OrderByDescending keeps
        // listed order for equal lengths. Each pair is applied in turn to the text as already
        // rewritten, and every occurrence is replaced. Trace for "Mevcut kapasite 20000 kişi":
        // "Mevcut kapasite" (15 characters) comes before " kişi" (5), giving "Current capacity
        // 20000 kişi" and then "Current capacity 20000 seats". Longer pairs go first so that a
        // shorter phrase, such as "Kapasite ", cannot rewrite part of a longer phrase before the
        // longer one is matched.
        foreach (var (tr, en) in Phrases)
            if (s.Contains(tr, System.StringComparison.Ordinal)) s = s.Replace(tr, en);
        // Parts of the text that no phrase covers come back as they were, so mixed text can keep
        // Turkish words next to translated pieces.
        return s;
    }

    /// <summary>
    /// The exact-match table, built with an ordinal comparer so that Turkish letters such as "İ"
    /// and "ı" are compared as written, with no culture-specific case folding. Entries are added
    /// through the indexer, so a key listed twice keeps its last value rather than throwing. For
    /// example, "Kale arkaları" is listed as "Ends" and later as "Both ends", so it translates to
    /// "Both ends". Keys carry their exact spacing and line breaks, as in "Çık  (Esc)" with two
    /// spaces.
    /// </summary>
    private static readonly Dictionary<string, string> Exact = new(System.StringComparer.Ordinal)
    {
        // section buttons
        ["STADYUM STÜDYOSU"] = "STADIUM STUDIO",
        ["KAMERA"] = "CAMERA",
        ["Döner"] = "Orbit", ["Kuşbakışı"] = "Top", ["Tribün"] = "Stand",
        ["Saha"] = "Pitch", ["Tribünleri yeniden kur"] = "Rebuild stands",
        ["Gol animasyonu"] = "Goal animation", ["Varsayılana dön"] = "Reset to default",
        ["Çık  (Esc)"] = "Close  (Esc)",
        ["Stadyum Stüdyosu (F9)"] = "Stadium Studio (F9)",
        // buttons
        ["Takım ara"] = "Search team", ["Müzik klasörünü aç"] = "Open music folder",
        // page headings
        ["STADYUM"] = "STADIUM", ["SAHA"] = "PITCH", ["TRİBÜN"] = "STANDS", ["ZEMİN"] = "SURFACE",
        ["ÇATI & IŞIK"] = "ROOF & LIGHTS", ["LED PANOLAR"] = "LED BOARDS", ["YAZILAR"] = "TEXTS",
        ["LOGOLAR"] = "LOGOS", ["GOL ANI"] = "GOAL", ["YEDEK KULÜBESİ"] = "DUGOUTS", ["KULÜBE"] = "DUGOUTS",
        // page descriptions
        ["Stadyum ölçeği · tribün modelleri"] = "Stadium size · stand models",
        ["Çim biçme deseni ve yönü. Maçta canlı değişir."] = "Mowing pattern and direction. Changes live in the match.",
        ["Tribün düzeni, dönemi, kapasite ve koltuk renkleri. Düzen bir sonraki maçta kurulur."] = "Stand layout, era, capacity and seat colours. The layout is built at the next match.",
        ["Zemin tipi, aşınma, çim tonu ve saha çizgileri."] = "Surface type, wear, grass tone and pitch lines.",
        ["Çatı rengi, çatı yazısı, projektör tonu ve parlaklığı."] = "Roof colour, roof text, floodlight tone and brightness.",
        ["Saha kenarı ve tribün panolarının nasıl döneceği."] = "How the pitch-side and stand boards rotate.",
        ["Panolarda dönecek yazılar. Her satır bir yazı."] = "Texts shown on the boards. One per line.",
        ["Panolarda dönecek logolar. Bir logoyu seçince büyük önizlemede düzenlersin."] = "Logos shown on the boards. Select one to edit it in the large preview.",
        ["Ev sahibi gol attığında panolarda oynayan animasyon."] = "Animation on the boards when the home side scores.",
        ["Kulübe koltukları, gövde rengi ve arka duvar logosu."] = "Dugout seats, body colour and back wall logo.",
        // labels
        ["Stadyum"] = "Stadium", ["Desen"] = "Pattern",
        ["Oyun"] = "Game", ["Düz"] = "Plain", ["Şerit"] = "Stripes", ["Kare"] = "Checks", ["Çapraz"] = "Diagonal", ["Daire"] = "Circles",
        ["Şerit yönü"] = "Stripe direction", ["Enine"] = "Across", ["Boyuna"] = "Lengthwise",
        ["Şerit / kare sayısı"] = "Stripes / squares", ["Belirginlik"] = "Contrast", ["Çim yatıklığı"] = "Grass lean",
        ["Takım renklerini uygula"] = "Apply team colours",
        ["Koltuk rengi"] = "Seat colour", ["Korkuluk ve süsler"] = "Railings and trims",
        ["yeniden kur ile"] = "on rebuild", ["canlı"] = "live", ["Düzen  ·  yeniden kur ile"] = "Layout  ·  on rebuild",
        // dropdown values
        ["Normal"] = "Normal", ["Kale arkası boş"] = "No ends", ["İki tribün"] = "Two stands", ["Üç tribün"] = "Three stands", ["Tek tribün"] = "One stand",
        ["Ana tribün dönemi"] = "Main stand era", ["Diğer tribünlerin dönemi"] = "Other stands' era",
        ["1990 öncesi"] = "Pre-1990", ["Modern"] = "Modern",
        ["Köşeleri kapat"] = "Fill the corners", ["Karşı tribüne çatı"] = "Roof on the opposite stand",
        ["5 bin"] = "5k", ["10 bin"] = "10k", ["20 bin"] = "20k", ["30 bin"] = "30k", ["40 bin"] = "40k",
        ["50 bin"] = "50k", ["75 bin"] = "75k", ["90 bin"] = "90k", ["110 bin"] = "110k", ["140 bin"] = "140k",
        ["Zemin tipi"] = "Surface", ["Doğal çim"] = "Natural grass", ["Hibrit"] = "Hybrid", ["Suni çim"] = "Artificial",
        ["Alttan ısıtma (kar/don yok, çıplak alan az)"] = "Undersoil heating (no snow/frost, fewer bare patches)",
        ["Aşınma %"] = "Wear %", ["Çim tonu"] = "Grass tint", ["Çizgi rengi"] = "Line colour", ["Çizgi kalınlığı %"] = "Line width %",
        ["Tüm tribünlere çatı"] = "Roof on every stand", ["Çatı rengi"] = "Roof colour",
        ["Çatı yazısı (ör. stad adı)"] = "Roof text (e.g. stadium name)", ["Stad adını kullan"] = "Use stadium name", ["Çatı önüne (Old Trafford)"] = "Roof front (Old Trafford)", ["Çatının üstüne"] = "On the roof",
        ["Yazının olacağı tribün"] = "Stand with the text", ["Ana tribün"] = "Main stand", ["Karşı tribün"] = "Opposite stand", ["İkisi"] = "Both", ["Kale arkaları"] = "Ends",
        ["Yazı rengi"] = "Text colour",
        ["Işıklandırma (maçta)"] = "Lighting (in matches)", ["Projektör ışık tonu (sahaya vuran beyaz ışık)"] = "Floodlight tone (white light on the pitch)",
        ["Sıcak 3000K"] = "Warm 3000K", ["Doğal 4200K"] = "Natural 4200K", ["Gün ışığı 5600K"] = "Daylight 5600K", ["Soğuk 6500K"] = "Cool 6500K", ["Buz 8000K"] = "Ice 8000K",
        ["Projektör parlaklığı %"] = "Floodlight brightness %", ["Güneş / gökyüzü %"] = "Sun / sky %",
        ["LED panolar"] = "LED boards", ["Saha kenarı"] = "Pitch side", ["Tribün arası tabelalar"] = "Stand hoardings", ["LED nokta görünümü"] = "LED dot look",
        ["Sonraki maç bilgisi"] = "Next match info",
        ["Oyunun reklamları (kulüp sponsorları, UCL/UEL panoları)"] = "Game adverts (club sponsors, UCL/UEL boards)",
        ["Otomatik"] = "Automatic", ["Sadece kupalarda"] = "Cups only", ["Her zaman karışık"] = "Always mixed", ["Hiç"] = "Never",
        ["Panolar"] = "Boards", ["Hepsi senkron"] = "All in sync", ["2 grup"] = "2 groups", ["4 grup"] = "4 groups",
        ["Geçiş animasyonu"] = "Transition", ["Karışık"] = "Mixed", ["Yukarıdan"] = "From top", ["Aşağıdan"] = "From bottom", ["Sağdan"] = "From right", ["Soldan"] = "From left", ["Solma"] = "Fade", ["Yok"] = "None",
        ["İçerik süresi (sn)"] = "Item time (s)",
        ["Yazılar  ·  her satır bir içerik, sınırsız"] = "Texts  ·  one item per line, unlimited",
        ["Font"] = "Font", ["Spor"] = "Sport", ["Dar"] = "Condensed", ["Kalın"] = "Heavy", ["Klasik LED"] = "Classic LED",
        ["Pano arka planı"] = "Board background",
        ["Her logo: arka plan, boyut · 'Her arada' = sabit sponsor"] = "Each logo: background, size · 'Every break' = fixed sponsor",
        ["Panoda yan yana logo"] = "Logos side by side", ["Beyaz"] = "White", ["Siyah"] = "Black", ["Takım"] = "Team",
        ["Konumla"] = "Position", ["✓ Konumlanıyor"] = "✓ Positioning", ["Ortala"] = "Centre", ["Sil"] = "Delete", ["Boyut %"] = "Size %",
        ["   Her arada göster (sabit sponsor)"] = "   Every break (fixed sponsor)", ["+  Logo ekle…"] = "+  Add logo…",
        ["Kendi logoların"] = "Your logos",
        ["Kulüp sponsorları (oyundan, otomatik)"] = "Club adverts (from the game, automatic)",
        ["Bu stadın sponsorları, statta oynanan ilk maçta otomatik eklenir."] = "This stadium's adverts are added automatically at the first match played there.",
        ["Logo kütüphanesi · tüm kulüpler (ads/library)"] = "Logo library · all clubs (ads/library)",
        ["Klasörü aç"] = "Open folder", ["Kütüphane boş. Logo paketlerini bu klasöre koy; dosya adı sponsor adı olsun."] = "The library is empty. Put logo packs into this folder, named after the sponsor.",
        ["Sponsorlar Wikidata'da aranıyor…"] = "Looking up sponsors in Wikidata…",
        // preview
        ["PANO ÖNİZLEME"] = "BOARD PREVIEW", ["Durdur"] = "Pause", ["Oynat"] = "Play",
        ["Gol"] = "Goal", ["Kadro"] = "Line-up", ["Değişiklik"] = "Substitution", ["Uzatma"] = "Added time", ["Sonraki maç"] = "Next match",
        ["Golde panolarda animasyon"] = "Goal animation on the boards", ["Süre (sn)"] = "Duration (s)",
        ["Slogan · ev sahibi golünün sonunda takım renklerinde"] = "Slogan · end of a home goal, in team colours",
        ["Maç önü kadro (numara + isim)"] = "Pre-match line-up (number + name)", ["Oyuncu değişiklikleri"] = "Substitutions",
        ["Koltuk rengi 1"] = "Seat colour 1", ["Koltuk rengi 2"] = "Seat colour 2",
        ["Kulübe gövdesi"] = "Dugout body", ["Kulübe arka duvarı"] = "Dugout back wall", ["Kulüp arması"] = "Club badge",
        // status lines
        ["Takım renkleri uygulandı."] = "Team colours applied.",
        ["Test golü oynatılıyor."] = "Playing a test goal.",
        ["Önizleme yeniden kuruldu. Maçta bu stadyum bu ayarlarla kurulacak."] = "Preview rebuilt. The stadium is built with these settings in the match.",
        ["Kaydedildi. Tribün düzeni ve koltuklar bir sonraki maçta kurulur (maç içinde yeniden kurma oyunu çökertiyordu)."] = "Saved. Stand layout and seats are built at the next match (rebuilding inside a match crashed the game).",
        ["Değişiklikler canlı uygulanır. Koltuk rengi ve tribün düzeni için 'Tribünleri yeniden kur'. Sürükle: döndür · Tekerlek: yakınlaş."] = "Changes apply live. Seat colour and stand layout: 'Rebuild stands'. Drag: rotate · Wheel: zoom.",
        ["Genel ayar silindi."] = "General settings deleted.", ["Konumlama bitti."] = "Positioning done.", ["Dosya seçici zaten açık."] = "The file picker is already open.",
        ["LED için logo seç"] = "Choose a logo for the LEDs",
        ["Stadyum yüklü değil.\nMaç önü ekranında (ör. Takım Haberleri) açarsan stadyumu burada canlı görürsün.\nAyarları yine de kaydedebilirsin."] = "No stadium loaded.\nOpen it on a pre-match screen to see the stadium live here.\nYou can still save settings.",
        // club picker
        ["Tüm stadyumlar"] = "All stadiums", ["Bu maç"] = "This match", ["Kulübüm"] = "My club", ["Kendi ligim"] = "My league",
        ["KENDİ STADIN"] = "YOUR STADIUM",
        ["● Bu maçın stadı: değişiklikler canlı"] = "● This match's stadium: changes are live",
        ["○ Değişiklikler bu stadın bir sonraki maçında uygulanır"] = "○ Changes apply at this stadium's next match",
        ["Düzenlemek istediğin logonun önizlemesine tıkla."] = "Click a logo's preview to edit it.",
        ["Önizleme · panoda göründüğü gibi (arka plan ve boyut)"] = "Preview · as on the board (background and size)",
        ["Önizlemeyi güncelle"] = "Update preview",
        ["Arka plan"] = "Background",
        ["Her arada göster (sabit sponsor)"] = "Show between every item (pinned sponsor)",
        ["Düzenlediğin stadı seç. Tüm ayarlar seçili stada kaydedilir."] = "Pick the stadium to edit. All settings are saved to it.",
        ["Müzik klasörünü aç"] = "Open music folder",
        ["Işık şovuna müzik: mod klasöründeki music klasörüne bir .ogg, .wav ya da .mp3 koy. Işıklar müziğe göre yanar."] = "Music for the light show: put an .ogg, .wav or .mp3 into the music folder. The lights follow the music.",
        ["Koltuklarla yazı · her tribüne ayrı (boş = yazı yok)"] = "Text in the seats · per stand (empty = none)",
        ["Ana tribün (kulübeler önünde, yayında görünen)"] = "Main stand (dugout side, seen on TV)",
        ["Karşı tribün (kamera tarafı)"] = "Opposite stand (camera side)",
        ["Ortadaki sabit pano (yayın tarafı)"] = "Fixed centre board (TV side)",
        ["Lig adı (mod)"] = "League name (mod)",
        ["Oyunun panosu"] = "Game's board",
        ["Benim bayraklarım"] = "My flags",
        ["Takım bayrağı"] = "Team flag",
        ["Takım bayrağı (ters)"] = "Team flag (reversed)",
        ["Çatıya bu sırayla asılır. Çıkarmak için bayrağa tıkla."] = "Hung on the roof in this order. Click a flag to remove it.",
        ["çıkarmak için tıkla"] = "click to remove", ["eklemek için tıkla"] = "click to add", ["Liste boş."] = "The list is empty.",
        ["+ Türk bayrağı"] = "+ Turkish flag",
        ["+ Takım bayrağı"] = "+ Team flag",
        ["+ Ülke ekle…"] = "+ Add country…",
        ["Ülke listesini kapat"] = "Close country list",
        ["Listeyi temizle"] = "Clear list",
        ["Merdiven ve beton rengi"] = "Stairs and concrete colour",
        ["Çatıdan sarkan bayraklar"] = "Flags hung from the roof", ["Ülke bayrakları"] = "National flags", ["Türk bayrağı"] = "Turkish flag",
        ["Takım renkleri"] = "Team colours", ["Karışık"] = "Mixed",
        ["Çatıda bayrak direkleri"] = "Flag poles on the roof",
        ["Stadın dışında büyük bayrak direği"] = "Big flag pole outside the stadium",
        ["Skorboard"] = "Scoreboard",
        ["Sol kale arkası"] = "Left end", ["Sağ kale arkası"] = "Right end", ["İki kale arkası"] = "Both ends",
        ["Köşe direği"] = "Corner mast",
        ["LED ekran"] = "LED screen", ["Klasik"] = "Classic",
        ["Saha kenarı (saha ile tribün arası)"] = "Pitch surround",
        ["Koşu pisti"] = "Running track", ["Kırmızı tartan"] = "Red tartan", ["Mavi tartan"] = "Blue tartan", ["Beton"] = "Concrete", ["Koyu yeşil"] = "Dark green",
        ["Kulübe tipi"] = "Dugout type", ["Oyunun kulübesi"] = "Game's dugout", ["Modern kavisli"] = "Modern curved", ["Kapalı kulübe"] = "Closed shelter",
        ["Golde konfeti (ev sahibi)"] = "Confetti on home goals",
        ["Maç öncesi ışık şovu"] = "Pre-match light show",
        ["Galibiyette havai fişek (şampiyonlukta iki kat)"] = "Fireworks after a win (double for a title)",
        ["Havai fişeği dene (maçta)"] = "Try fireworks (in a match)",
        ["Dev yazı (kuşbakışı)"] = "Giant text (bird's-eye)",
        ["Logo yok"] = "No logo",
        ["Dev yazının önündeki logo"] = "Logo before the giant text",
        ["Yazının koltuk rengi"] = "Seat colour of the text",
        ["boş = koltuk rengi 2"] = "empty = seat colour 2",
        ["Koltuklarla yazı (tribün koltuklarının üstünde)"] = "Text in the seats (on the seat tiers)",
        ["Koltuklarla yazı (deneysel) · koltuk rengi 2 ile"] = "Text in the seats (experimental) · seat colour 2",
        ["Kale arkaları"] = "Both ends", ["Hepsi"] = "All",
        ["Tamamen koltuklu (ayakta tribün yok)"] = "All-seater (no standing terraces)",
        ["Pano düzeni"] = "Board layout",
        ["Tam pano"] = "Full board", ["Bölünmüş"] = "Split", ["İkisi sırayla"] = "Both in turn",
        ["Bölünmüşte yan yana logo sayısı Logolar sayfasından seçilir. Önizleme seçtiğin düzeni gösterir."] = "In split mode the number of logos per board is set on the Logos page. The preview shows the chosen layout.",
        ["Pano sırası"] = "Board order",
        ["Panoda henüz içerik yok."] = "No board content yet.",
        ["Listeyi yenile"] = "Refresh list",
        ["Çim"] = "Grass", ["Hibrit çim"] = "Hybrid grass",
        ["Seyrek çim"] = "Sparse grass", ["Köy sahası"] = "Village pitch",
        ["Toprak"] = "Dirt", ["Çizgi stili"] = "Line style",
        ["Keskin"] = "Sharp", ["Normal"] = "Normal", ["Tebeşir (silik)"] = "Chalk (faded)",
        ["Toplam kapasite"] = "Total capacity", ["  kişi (elle, 1.000 - 140.000)"] = "  seats (typed, 1,000 - 140,000)",
        ["Tribünler tek tek"] = "Each stand",
        ["Ana tribün"] = "Main stand", ["Karşı tribün"] = "Opposite stand", ["Sol kale arkası"] = "Left end", ["Sağ kale arkası"] = "Right end", ["Köşeler"] = "Corners",
        ["Stil (dönem)"] = "Style (era)", ["Klasik (1990 öncesi)"] = "Classic (pre-1990)",
        ["Çatı"] = "Roof", ["Çatılı"] = "Covered", ["Açık"] = "Open",
        ["Koltuk sayısı (boş = otomatik, 0 = tribün yok)"] = "Seats (empty = automatic, 0 = no stand)",
        ["İnşaat halinde göster"] = "Show as construction site",
        ["Stadyum"] = "Stadium", ["Tribünler"] = "Stands", ["Saha deseni"] = "Pitch pattern", ["Zemin"] = "Surface",
        ["Yedek kulübesi"] = "Dugouts", ["LED panolar"] = "LED boards", ["Logolar"] = "Logos", ["Yazılar"] = "Texts", ["Gol anı"] = "Goal moment",
        // tooltips
        ["Kapat  (Esc)"] = "Close  (Esc)",
        ["Kayıtlı sponsor yok."] = "No sponsors on record.",
        ["Kütüphane boş."] = "The library is empty.",
        ["İlk maçtan sonra otomatik eklenir."] = "Added automatically after the first match.",
        ["Kaydedildi. Tribün düzeni bir sonraki maçta kurulur."] = "Saved. The stand layout is built at the next match.",
        ["3D önizlemedeki tribünleri yeni ayarlarla yeniden kurar."] = "Rebuilds the stands in the 3D preview with the new settings.",
        ["Bu stadın tüm ayarlarını siler; oyunun kendi görünümü geri gelir."] = "Deletes all settings of this stadium; the game's own look returns.",
        ["Stüdyoyu kapatır. Ayarlar otomatik kaydedilir."] = "Closes the studio. Settings are saved automatically.",
        ["Pano akışını durdurur; logoyu sabit görüp konumlamak için."] = "Pauses the board so you can place a logo.",
        ["Panoda gol animasyonunu oynatır."] = "Plays the goal animation on the board.",
        ["Maç önü ilk 11 gösterimini oynatır."] = "Plays the pre-match starting XI.",
        ["Oyuncu değişikliği kartlarını oynatır."] = "Plays the substitution cards.",
        ["Uzatma süresi kartını oynatır."] = "Plays the added-time card.",
        ["85. dakikadaki sonraki maç kartını oynatır."] = "Plays the next-match card shown at 85'.",
        ["Emin misin? Tekrar tıkla"] = "Sure? Click again",

        ["Eşleşen takım yok."] = "No matching team.",
        ["Oyunun veritabanında aranıyor…"] = "Searching the game database…",
        ["Lig takımları oyundan okunuyor…"] = "Reading league clubs from the game…",
        ["Başka bir takım için yukarıdaki kutuya adını yaz."] = "For another team, type its name in the box above.",
        ["Oyundan liste gelmedi."] = "The game sent no list.",
        ["Yeniden dene"] = "Try again",
        ["Eşleşen takım yok. Ülke ve lig listesinden de seçebilirsin."] = "No matching team. You can also pick from the nation and league lists.",
        ["Ülkeler"] = "Nations",
        ["Ülkeler oyundan okunuyor…"] = "Reading nations from the game…",
        ["Ülke listesi alınamadı."] = "Could not read the nation list.",
        ["Ligler oyundan okunuyor…"] = "Reading leagues from the game…",
        ["Bu ülke için lig bulunamadı."] = "No league found for this nation.",
        ["Takımlar oyundan okunuyor…"] = "Reading teams from the game…",
        ["Bu ligde takım bulunamadı."] = "No team found in this league.",
        ["Kendi ayarı olmayan tüm stadyumlara uygulanır."] = "Applies to every stadium without its own settings.",
        ["VAR KONTROLÜ"] = "VAR CHECK",
        ["VAR KARARI"] = "VAR DECISION",
        ["GOL Mİ?"] = "GOAL?",
        ["OFSAYT MI?"] = "OFFSIDE?",
        ["PENALTI MI?"] = "PENALTY?",
        ["EL VAR MI?"] = "HANDBALL?",
        ["KART RENGİ"] = "CARD COLOUR",
        ["FAUL MÜ?"] = "FOUL?",
        ["GOL GEÇERLİ"] = "GOAL STANDS",
        ["GOL YOK - FAUL"] = "NO GOAL - FOUL",
        ["GOL YOK - OFSAYT"] = "NO GOAL - OFFSIDE",
        ["PENALTI"] = "PENALTY",
        ["PENALTI YOK"] = "NO PENALTY",
        ["FAUL - CEZA SAHASI DIŞI"] = "FOUL - OUTSIDE THE BOX",
        ["KIRMIZI KART"] = "RED CARD",
        ["SARI KART"] = "YELLOW CARD",
        ["KART YOK"] = "NO CARD",
        ["OYUN DEVAM"] = "PLAY ON",
        ["ILK 11"] = "STARTING XI",
        ["SONRAKİ MAÇ"] = "NEXT MATCH",
        ["ÇIKAN OYUNCU"] = "PLAYER OFF",
        ["GİREN OYUNCU"] = "PLAYER ON",
        ["EV SAHİBİ - DEPLASMAN"] = "HOME - AWAY",
        ["KALECI"] = "GOALKEEPER",
        ["STOPER"] = "DEFENDER",
        ["ORTA SAHA"] = "MIDFIELDER",
        ["FORVET UZUN ISIMLI"] = "STRIKER WITH A LONG NAME",
        ["9 OYUNCU"] = "9 PLAYER",
    };

    /// Longest first, so a longer phrase is replaced before a shorter one it contains.
    private static readonly (string tr, string en)[] Phrases = new (string tr, string en)[]
    {
        ("Kayıtlı sponsor bulunamadı. ads/library/clubs.txt içine", "No sponsors found. Add a line to ads/library/clubs.txt:"),
        ("yazarak ekleyebilirsin.", ""),
        ("Logo için kütüphaneye sponsor adıyla bir PNG koy", "For a logo, put a PNG named after the sponsor into the library"),
        ("Mod içinde sabit sponsor", "Built-in sponsors"),
        ("(maçta 3 kez)", "(3 times per match)"),
        ("Kulübün sponsorları", "Club sponsors"),
        ("(logo yok: yazı olarak)", "(no logo: shown as text)"),
        ("Mevcut kapasite", "Current capacity"),
        ("  →  yeni ", "  →  new "),
        ("Kapasite ", "Capacity "),
        ("Gol yazısı · otomatik:", "Goal word · automatic:"),
        ("ülke okunuyor", "reading nation"),
        ("önizlemede sürükleyerek yerini ayarla, bitince tekrar 'Konumla'.", "drag it on the preview, then press 'Position' again."),
        ("kaldırıldı (ads/silinen klasörüne taşındı).", "removed (moved to ads/silinen)."),
        ("ortalandı.", "centred."), ("ayarı silindi.", "settings deleted."),
        ("Kaynak:", "Source:"), ("mod listesi", "mod list"), ("örn.", "e.g."),
        ("Logo eklendi:", "Logo added:"), ("Logo kopyalanamadı:", "Could not copy the logo:"), ("Silinemedi:", "Could not delete:"),
        ("Klasör açılamadı:", "Could not open the folder:"), ("Kaydedilemedi:", "Could not save:"),
        (" kişi", " seats"), (" yıllık", " years old"), ("DK UZATMA", "MIN ADDED"),
        ("Stadyum ", "Stadium "), ("Sponsor ", "Sponsor "),
    }.OrderByDescending(p => p.tr.Length).ToArray();
}
