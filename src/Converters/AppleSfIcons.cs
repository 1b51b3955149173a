/*
 * Chooses the app font and the optional icon dictionary, and exposes flags that bindings and code
 * read afterwards. MergeInto switches to SF Pro Text when its regular face is bundled and merges
 * the icon styles, setting IsSfFontActive and IsActive. ApplyDefaultFont only acts once MergeInto
 * has set IsSfFontActive.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;

namespace TalriRia.Converters;

/// <summary>
/// Подключает иконки из AppleSfIcons.axaml и шрифт SF Pro Text, если он доступен.
/// </summary>
public static class AppleSfIcons
{
    public static readonly bool Enabled = true;
    public static bool IsActive { get; private set; }
    private const string InterFont = "fonts:Inter#Inter";
    private const string SfFontFolder = "avares://TalriRia/Assets/Fonts/SF";

    /// <summary>
    /// Sizes scale by 1.4 when the icon dictionary loaded: 18 becomes 25.2 and 48 becomes 67.2.
    /// </summary>
    public static double FaqListIconSize => IsActive ? 25.2 : 18;
    public static double FaqAnswerIconSize => IsActive ? 67.2 : 48;

    public static FontFamily AppFont { get; private set; } = new("fonts:Inter#Inter");
    public static bool IsSfFontActive { get; private set; }

    /// <summary>Применяет SF Pro Text как дефолтный шрифт для всех TopLevel-контекстов.</summary>
    public static void ApplyDefaultFont(Styles styles)
    {
        if (!IsSfFontActive) return;
        styles.Add(new Style(x => x.Is<Avalonia.Controls.TopLevel>())
        {
            Setters = { new Setter(Avalonia.Controls.Documents.TextElement.FontFamilyProperty, AppFont) }
        });
    }

    /// <summary>Подключает AppleSfIcons.axaml и регистрирует AppFont как ресурс.</summary>
    public static void MergeInto(IResourceDictionary resources)
    {
        // When off, both flags stay false and AppFont keeps the Inter default.
        if (!Enabled) return;
        try
        {
            if (AssetLoader.Exists(new Uri("avares://TalriRia/Assets/Fonts/SF/SF-Pro-Text-Regular.otf")))
            {
                AppFont = new FontFamily(SfFontFolder + "#SF Pro Text");
                resources["AppFont"] = AppFont;
                IsSfFontActive = true;
            }
        }
        catch (Exception)
        {
            // If probing the asset throws, revert to Inter; a merely absent file leaves AppFont at
            // its initial Inter value and registers no AppFont resource.
            AppFont = new FontFamily(InterFont);
            IsSfFontActive = false;
        }

        try
        {
            resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://TalriRia/"))
            {
                Source = new Uri("avares://TalriRia/Styles/AppleSfIcons.axaml")
            });

            // Looks up a key inside the try so that a failure while resolving the merged
            // dictionary is caught here rather than later.
            resources.TryGetResource("FaqQuestionIconGeometry", null, out _);

            IsActive = true;
        }
        catch (Exception)
        {
            // Fallback - удаляем если добавлен, ставим флаг false
            var dicts = resources.MergedDictionaries;
            // Removes the last merged dictionary only if it is this include, so other dictionaries
            // stay untouched.
            if (dicts.Count > 0
                && dicts[^1] is ResourceInclude ri
                && ri.Source?.OriginalString.EndsWith("AppleSfIcons.axaml") == true)
            {
                dicts.RemoveAt(dicts.Count - 1);
            }
            IsActive = false;
        }
    }
}
