/*
 * Translates English UI text into a chosen language and keeps live Avalonia controls in step with
 * it. The language code comes from a preference file or, when that is set to automatic, from the
 * Linux locale environment. Per-language JSON dictionaries are loaded lazily and cached, and every
 * key becomes known English. TrackTree walks a control tree and records each control whose text is
 * known English; RefreshTracked rewrites those texts on the UI thread whenever the selection
 * changes. The applying flag stops the TextBlock change handler from reacting to the class's own
 * writes.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace pl.elmetix.MyDeskViewerL;

internal static class LinuxLocalization
{
    /// <summary>
    /// Sentinel preference value; Normalize also maps empty input, "default" and unsupported codes
    /// to it.
    /// </summary>
    public const string Automatic = "system";

    public sealed record LanguageOption(string Code, string Name)
    {
        /// <summary>
        /// The automatic entry is itself passed through Translate, so pickers show it in the
        /// current language.
        /// </summary>
        public override string ToString() => Code == Automatic ? Translate("System language (automatic)") : Name + " (" + Code + ")";
    }

    static readonly string[] LanguageCodes =
    {
        "en","cs","da","de","es","fr","ga","is","it","pl","pt","sk","fi","tr",
        "ar","he","ja","ru","uk","zh","ro","hi","bn","vi","id","ko","th","el",
        "ka","hy","af","sq","am","eu","bg","nl","fil","fa","km","ta"
    };
    static readonly (string Code, string Name)[] LanguageNames =
    {
        ("en","English"), ("cs","Čeština"), ("da","Dansk"), ("de","Deutsch"), ("es","Español"),
        ("fr","Français"), ("ga","Gaeilge"), ("is","Íslenska"), ("it","Italiano"), ("pl","Polski"),
        ("pt","Português"), ("sk","Slovenčina"), ("fi","Suomi"), ("tr","Türkçe"),
        ("ar","العربية"), ("he","עברית"), ("ja","日本語"), ("ru","Русский"), ("uk","Українська"),
        ("zh","简体中文"), ("ro","Română"), ("hi","हिन्दी"), ("bn","বাংলা"), ("vi","Tiếng Việt"),
        ("id","Bahasa Indonesia"), ("ko","한국어"), ("th","ไทย"), ("el","Ελληνικά"),
        ("ka","ქართული"), ("hy","Հայերեն"), ("af","Afrikaans"), ("sq","Shqip"),
        ("am","አማርኛ"), ("eu","Euskara"), ("bg","Български"), ("nl","Nederlands"),
        ("fil","Filipino"), ("fa","فارسی"), ("km","ខ្មែរ"), ("ta","தமிழ்")
    };

    /// <summary>
    /// Cache keyed by language code with case-insensitive lookup; DictionaryFor fills it.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string,string>> Dictionaries =
        new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each control, by reference, to its English source and the text last written;
    /// RefreshTracked compares against both to spot outside edits.
    /// </summary>
    static readonly Dictionary<object, (string English, string Rendered)> Tracked = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// TextBlocks that already carry a change handler, so walking a tree again attaches no second
    /// one.
    /// </summary>
    static readonly HashSet<TextBlock> Observed = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Union of keys from all loaded dictionaries; text is translatable only if it matches one
    /// exactly or as a template.
    /// </summary>
    static readonly HashSet<string> KnownEnglish = new(System.StringComparer.Ordinal);
    static string preference = ReadPreference();
    static bool applying;

    public static string SelectedPreference => preference;
    /// <summary>
    /// With the automatic preference, the environment is read again on each access.
    /// </summary>
    public static string CurrentCode => preference == Automatic ? DetectSystemCode() : preference;
    /// <summary>
    /// Builds a fresh list on each access: the automatic entry first, then LanguageNames in order.
    /// </summary>
    public static IReadOnlyList<LanguageOption> LanguageOptions =>
        new List<LanguageOption> { new(Automatic, "System language (automatic)") }.Concat(LanguageNames.Select(x => new LanguageOption(x.Code,x.Name))).ToImmutableArray();
    static string PreferencePath => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),".config","elmetix.pl","MyDeskViewerL","language.txt");

    static string Normalize(string value)
    {
        // Example: "pt_BR.UTF-8" becomes "pt-br" here, after the codeset and any "@" modifier are
        // cut.
        var raw=(value??"").Trim().ToLowerInvariant().Replace('_','-').Split('.')[0].Split('@')[0];
        if(raw is ""or Automatic or "default") return Automatic;
        // Drops the region, so "pt-br" becomes "pt".
        raw=raw.Split('-')[0];
        // An unsupported code falls back to Automatic rather than failing.
        return LanguageCodes.Contains(raw)?raw:Automatic;
    }
    // LANGUAGE is GNU gettext's highest-precedence variable; its first entry
    // is used before the ordinary locale fallback chain.
    static string DetectSystemCode()
    {
        // "de:en" yields "de"; a value made only of colons yields null, so LC_ALL is read next.
        var gettextLanguage=System.Environment.GetEnvironmentVariable("LANGUAGE")?.Split(':',System.StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        var envLocale=gettextLanguage??System.Environment.GetEnvironmentVariable("LC_ALL");
        if(string.IsNullOrWhiteSpace(envLocale)) envLocale=System.Environment.GetEnvironmentVariable("LC_MESSAGES");
        if(string.IsNullOrWhiteSpace(envLocale)) envLocale=System.Environment.GetEnvironmentVariable("LANG");
        if(string.IsNullOrWhiteSpace(envLocale)) envLocale=System.Globalization.CultureInfo.CurrentUICulture.Name;
        var locale=(envLocale??"").Trim().Replace('_','-').ToLowerInvariant();
        // Traditional Chinese locales get English rather than "zh", whose LanguageNames entry is
        // labelled simplified Chinese.
        if(locale.StartsWith("zh-tw")||locale.StartsWith("zh-hk")||locale.StartsWith("zh-mo")||locale.StartsWith("zh-hant")) return "en";
        var code=Normalize(envLocale);
        // Locales such as "C" normalize to Automatic and end up as English.
        return code==Automatic?"en":code;
    }
    /// <summary>
    /// A missing or unreadable file gives Automatic, and so does unknown file content after
    /// normalization.
    /// </summary>
    static string ReadPreference() { try { return File.Exists(PreferencePath)?Normalize(File.ReadAllText(PreferencePath)):Automatic; } catch { return Automatic; } }
    public static bool Select(string code,out string error)
    {
        error=""; var normalized=Normalize(code);
        if(normalized==preference) return true;
        // Writes a .tmp sibling and then moves it over the target, so the file is replaced in one
        // step. The in-memory preference changes only after the move succeeds.
        try { Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!); var tmp=PreferencePath+".tmp"; File.WriteAllText(tmp,normalized+System.Environment.NewLine); File.Move(tmp,PreferencePath,true); preference=normalized; RefreshTracked(); return true; }
        catch(System.Exception x){error=x.Message;return false;}
    }
    static Dictionary<string,string> DictionaryFor(string code)
    {
        if(Dictionaries.TryGetValue(code,out var cached)) return cached;
        var dictionary=new Dictionary<string,string>(System.StringComparer.Ordinal);
        // A missing or malformed file is swallowed and leaves an empty dictionary. Keys are
        // English source text and values are translations.
        try { var path=Path.Combine(System.AppContext.BaseDirectory,"Languages",code+".json"); if(File.Exists(path)) dictionary=JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(path))??dictionary; } catch {}
        // QrLabels entries override JSON entries that have the same key.
        foreach(var label in QrLabels.For(code)) dictionary[label.Key]=label.Value;
        Dictionaries[code]=dictionary;
        // Keys from every language go into KnownEnglish, even if the current language lacks a
        // translation for them.
        foreach(var key in dictionary.Keys) KnownEnglish.Add(key);
        return dictionary;
    }
    /// <summary>
    /// Loads every language so KnownEnglish is complete before trees are walked; later calls only
    /// hit the cache.
    /// </summary>
    public static void Initialize() { foreach(var code in LanguageCodes) DictionaryFor(code); }
    static bool TryMatchTemplate(string text,string template,out string dynamicValue)
    {
        // Example: template "Files: {0}" with text "Files: 12" yields "12".
        dynamicValue=""; var index=template.IndexOf("{0}",System.StringComparison.Ordinal);
        // Rejects templates whose {0} sits in the first three characters, appears twice, or comes
        // with {1}.
        if(index<3 || template.IndexOf("{1}",System.StringComparison.Ordinal)>=0 || template.LastIndexOf("{0}",System.StringComparison.Ordinal)!=index) return false;
        var prefix=template[..index]; var suffix=template[(index+3)..];
        // The length check stops overlapping matches: template "abc{0}c" against text "abc" passes
        // both affix tests, but 3 < 4.
        if(!text.StartsWith(prefix,System.StringComparison.Ordinal) || !text.EndsWith(suffix,System.StringComparison.Ordinal) || text.Length<prefix.Length+suffix.Length) return false;
        dynamicValue=text[prefix.Length..(text.Length-suffix.Length)]; return true;
    }
    static bool IsKnownEnglish(string text)
    {
        if(KnownEnglish.Contains(text)) return true;
        // Falls back to a linear template scan over every key on each call.
        return KnownEnglish.Any(key => TryMatchTemplate(text,key,out _));
    }
    public static string Translate(string english)
    {
        // Null becomes an empty string; whitespace and English-mode text are returned unchanged.
        if(string.IsNullOrWhiteSpace(english) || CurrentCode=="en") return english ?? "";
        var dictionary=DictionaryFor(CurrentCode);
        // An empty translation counts as missing.
        if(dictionary.TryGetValue(english,out var value) && !string.IsNullOrWhiteSpace(value)) return value;
        // Colon-terminated labels fall back to the entry without the colon.
        if(english.EndsWith(':') && dictionary.TryGetValue(english[..^1],out var withoutColon) && !string.IsNullOrWhiteSpace(withoutColon)) return withoutColon.TrimEnd(':')+":";
        // If a translated template fails to format, the loop moves on to the next key.
        foreach(var key in KnownEnglish)
            if(TryMatchTemplate(english,key,out var dynamicValue) && dictionary.TryGetValue(key,out var template) && template.Contains("{0}",System.StringComparison.Ordinal))
                try { return string.Format(System.Globalization.CultureInfo.CurrentCulture,template,dynamicValue); } catch (System.FormatException) {}
        return english;
    }
    public static void TrackTree(Control root)
    {
        // Ensures KnownEnglish is complete before any text is tested against it.
        Initialize();
        Walk(root);
        // For a Window root, closing it drops its subtree from Tracked and Observed.
        if(root is Window window)window.Closed += (_,_)=>ForgetTree(window);
        RefreshTracked();
    }
    static void ForgetTree(Control root)
    {
        // Follows the same child paths as Walk so that the same controls are removed.
        Tracked.Remove(root);
        if(root is TextBlock text)Observed.Remove(text);
        if(root is Panel panel)foreach(var child in panel.Children)ForgetTree(child);
        else if(root is Decorator{Child:{} child})ForgetTree(child);
        else if(root is ContentControl{Content:Control content})ForgetTree(content);
        else if(root is ScrollViewer{Content:Control scroll})ForgetTree(scroll);
    }
    public static void RefreshTracked()
    {
        // When called off the UI thread, for example from Select, it re-posts itself there.
        if(!Dispatcher.UIThread.CheckAccess()) {Dispatcher.UIThread.Post(RefreshTracked);return;}
        // Iterates over a copy because the loop writes back into Tracked.
        foreach(var (control,state) in Tracked.ToArray())
        {
            var current=GetText(control);
            // Controls whose text was changed elsewhere are left alone.
            if(current!=state.Rendered && current!=state.English)continue;
            // Always translates from the stored English, so switching languages never translates a
            // translation.
            var desired=Translate(state.English);
            if(current!=desired) SetText(control,desired);
            Tracked[control]=(state.English,desired);
            // Keep the label's flow direction in step with the current language.
            if(control is TextBlock label) SetLabelTextDirection(label);
        }
    }
    static void Walk(Control root)
    {
        switch(root)
        {
            // Window and Expander are ContentControls, so they must be matched before the
            // string-content case.
            case Window window: Track(window,window.Title); break;
            case Expander expander: if(expander.Header is string header) Track(expander,header); break;
            case TextBlock text: Track(text,text.Text);
                // Picks up text that code assigns later, as long as it is known English; writes
                // made by SetText are ignored through applying.
                if(Observed.Add(text)) text.PropertyChanged+=(_,changed)=>{
                    if(applying || changed.Property!=TextBlock.TextProperty) return;
                    var value=text.Text;
                    // Unknown new text leaves the old entry in place, and RefreshTracked then
                    // skips this control because its text matches neither stored value.
                    if(!string.IsNullOrWhiteSpace(value) && IsKnownEnglish(value))
                    {
                        var rendered=Translate(value);
                        Tracked[text]=(value,rendered);
                        if(rendered!=value) SetText(text,rendered);
                    }
                }; break;
            case TextBox textBox: if(textBox.Watermark is {} watermark) Track(textBox,watermark); break;
            // Only string content is tracked; control content is descended into below.
            case ContentControl content when content.Content is string contentText: Track(content,contentText); break;
        }
        if(root is Panel panel) foreach(var child in panel.Children) Walk(child);
        else if(root is Decorator{Child:{} child}) Walk(child);
        else if(root is ContentControl{Content:Control content}) Walk(content);
        else if(root is ScrollViewer{Content:Control scroll}) Walk(scroll);
    }
    /// <summary>
    /// Sets FlowDirection through reflection, and only when it is a writable enum. Arabic, Hebrew
    /// and Persian get right-to-left; any error is ignored.
    /// </summary>
    static void SetLabelTextDirection(TextBlock label)
    {
        try
        {
            var property=label.GetType().GetProperty("FlowDirection");
            if(property?.CanWrite!=true || !property.PropertyType.IsEnum) return;
            var value=CurrentCode is "ar" or "he" or "fa"?"RightToLeft":"LeftToRight";
            property.SetValue(label,System.Enum.Parse(property.PropertyType,value));
        }
        catch {}
    }
    static void Track(object control, string english)
    {
        // Blank or unknown text is never tracked.
        if(string.IsNullOrWhiteSpace(english) || !IsKnownEnglish(english)) return;
        // Controls already tracked keep their recorded state.
        if(!Tracked.ContainsKey(control)) Tracked[control]=(english,english);
    }
    /// <summary>
    /// Non-string headers and contents give null, which RefreshTracked treats as an outside edit
    /// and skips.
    /// </summary>
    static string? GetText(object obj)=>obj switch{
        Window w=>w.Title,TextBlock t=>t.Text,TextBox t=>t.Watermark,Expander e=>e.Header as string,ContentControl c=>c.Content as string,_=>null};
    static void SetText(object obj,string value)
    {
        // The finally block clears the flag even if a setter throws.
        applying=true;
        try{
            switch(obj)
            {
                case Window w:w.Title=value;break;
                case TextBlock t:t.Text=value;break;
                case TextBox t:t.Watermark=value;break;
                case Expander e:e.Header=value;break;
                case ContentControl c:c.Content=value;break;
            }
        }
        finally{applying=false;}
    }
}
