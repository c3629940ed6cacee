/*
 * Supplies the three QR-related UI labels in about forty languages, keyed by language code, with
 * English as the fallback. Each inner table maps the English label text to its translation. The
 * "en" table maps each key to itself, so a caller gets readable text whichever table it receives.
 */
using System;
using System.Collections.Generic;

namespace pl.elmetix.MyDeskViewerL;

/// <summary>
/// Only three keys exist in each table: "Share QR", "Scan QR" and "Save QR as PNG". Reading any
/// other key from a returned table finds nothing.
/// </summary>
internal static class QrLabels
{
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["af"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Deel QR", ["Scan QR"] = "Skandeer QR", ["Save QR as PNG"] = "Stoor QR as PNG" },
        ["am"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "QR አጋራ", ["Scan QR"] = "QR ቃኝ", ["Save QR as PNG"] = "QR እንደ PNG አስቀምጥ" },
        ["ar"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "مشاركة QR", ["Scan QR"] = "مسح QR", ["Save QR as PNG"] = "حفظ QR بصيغة PNG" },
        ["bg"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Сподели QR", ["Scan QR"] = "Сканирай QR", ["Save QR as PNG"] = "Запази QR като PNG" },
        ["bn"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "QR শেয়ার করুন", ["Scan QR"] = "QR স্ক্যান করুন", ["Save QR as PNG"] = "QR PNG হিসেবে সংরক্ষণ করুন" },
        ["cs"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Sdílet QR", ["Scan QR"] = "Skenovat QR", ["Save QR as PNG"] = "Uložit QR jako PNG" },
        ["da"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Del QR", ["Scan QR"] = "Scan QR", ["Save QR as PNG"] = "Gem QR som PNG" },
        ["de"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "QR teilen", ["Scan QR"] = "QR scannen", ["Save QR as PNG"] = "QR als PNG speichern" },
        ["el"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Κοινοποίηση QR", ["Scan QR"] = "Σάρωση QR", ["Save QR as PNG"] = "Αποθήκευση QR ως PNG" },
        ["en"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Share QR", ["Scan QR"] = "Scan QR", ["Save QR as PNG"] = "Save QR as PNG" },
        ["es"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Compartir QR", ["Scan QR"] = "Escanear QR", ["Save QR as PNG"] = "Guardar QR como PNG" },
        ["eu"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Partekatu QR", ["Scan QR"] = "Eskaneatu QR", ["Save QR as PNG"] = "Gorde QR PNG gisa" },
        ["fa"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "اشتراک QR", ["Scan QR"] = "اسکن QR", ["Save QR as PNG"] = "ذخیره QR به\u200Cصورت PNG" },
        ["fi"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Jaa QR", ["Scan QR"] = "Skannaa QR", ["Save QR as PNG"] = "Tallenna QR PNG-tiedostona" },
        ["fil"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Ibahagi ang QR", ["Scan QR"] = "I-scan ang QR", ["Save QR as PNG"] = "I-save ang QR bilang PNG" },
        ["fr"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Partager le QR", ["Scan QR"] = "Scanner le QR", ["Save QR as PNG"] = "Enregistrer le QR en PNG" },
        ["ga"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Comhroinn QR", ["Scan QR"] = "Scan QR", ["Save QR as PNG"] = "Sábháil QR mar PNG" },
        ["he"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "שיתוף QR", ["Scan QR"] = "סריקת QR", ["Save QR as PNG"] = "שמירת QR כ-PNG" },
        ["hi"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "QR साझा करें", ["Scan QR"] = "QR स्कैन करें", ["Save QR as PNG"] = "QR को PNG में सहेजें" },
        ["hy"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Կիսվել QR-ով", ["Scan QR"] = "Սկանավորել QR", ["Save QR as PNG"] = "Պահել QR-ը որպես PNG" },
        ["id"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Bagikan QR", ["Scan QR"] = "Pindai QR", ["Save QR as PNG"] = "Simpan QR sebagai PNG" },
        ["is"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Deila QR", ["Scan QR"] = "Skanna QR", ["Save QR as PNG"] = "Vista QR sem PNG" },
        ["it"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Condividi QR", ["Scan QR"] = "Scansiona QR", ["Save QR as PNG"] = "Salva QR come PNG" },
        ["ja"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "QRを共有", ["Scan QR"] = "QRをスキャン", ["Save QR as PNG"] = "QRをPNGで保存" },
        ["ka"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "QR-ის გაზიარება", ["Scan QR"] = "QR-ის სკანირება", ["Save QR as PNG"] = "QR-ის PNG-ად შენახვა" },
        ["km"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "ចែករំលែក QR", ["Scan QR"] = "ស្កេន QR", ["Save QR as PNG"] = "រក្សាទុក QR ជា PNG" },
        ["ko"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "QR 공유", ["Scan QR"] = "QR 스캔", ["Save QR as PNG"] = "QR을 PNG로 저장" },
        ["nl"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "QR delen", ["Scan QR"] = "QR scannen", ["Save QR as PNG"] = "QR opslaan als PNG" },
        ["pl"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Udostępnij QR", ["Scan QR"] = "Skanuj QR", ["Save QR as PNG"] = "Zapisz QR jako PNG" },
        ["pt"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Partilhar QR", ["Scan QR"] = "Ler QR", ["Save QR as PNG"] = "Guardar QR como PNG" },
        ["ro"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Partajează QR", ["Scan QR"] = "Scanează QR", ["Save QR as PNG"] = "Salvează QR ca PNG" },
        ["ru"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Поделиться QR", ["Scan QR"] = "Сканировать QR", ["Save QR as PNG"] = "Сохранить QR как PNG" },
        ["sk"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Zdieľať QR", ["Scan QR"] = "Skenovať QR", ["Save QR as PNG"] = "Uložiť QR ako PNG" },
        ["sq"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Ndaj QR", ["Scan QR"] = "Skano QR", ["Save QR as PNG"] = "Ruaj QR si PNG" },
        ["ta"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "QR பகிர்", ["Scan QR"] = "QR ஸ்கேன் செய்", ["Save QR as PNG"] = "QR ஐ PNG ஆக சேமி" },
        ["th"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "แชร์ QR", ["Scan QR"] = "สแกน QR", ["Save QR as PNG"] = "บันทึก QR เป็น PNG" },
        ["tr"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "QR paylaş", ["Scan QR"] = "QR tara", ["Save QR as PNG"] = "QR'ı PNG olarak kaydet" },
        ["uk"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Поділитися QR", ["Scan QR"] = "Сканувати QR", ["Save QR as PNG"] = "Зберегти QR як PNG" },
        ["vi"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "Chia sẻ QR", ["Scan QR"] = "Quét QR", ["Save QR as PNG"] = "Lưu QR dưới dạng PNG" },
        ["zh"] = new Dictionary<string, string>(StringComparer.Ordinal) { ["Share QR"] = "共享二维码", ["Scan QR"] = "扫描二维码", ["Save QR as PNG"] = "将二维码保存为 PNG" },
    };

    /// <summary>
    /// Matching is on the whole code, so a region-tagged code such as "pt-BR" or "zh-Hans" finds no
    /// entry and falls back to English; callers wanting the base language must strip the suffix
    /// first. A null code throws ArgumentNullException from TryGetValue rather than falling back.
    /// The same table instances are handed out on every call.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> For(string code) => Labels.TryGetValue(code, out IReadOnlyDictionary<string, string>? labels) ? labels : Labels["en"];
}
