using System.Globalization;

namespace LosslessExtract.Services;

/// <summary>
/// The app's user-interface texts by key, English only; {0}-style placeholders take the arguments.
/// A key with no text reads as itself, so a missing entry shows up plainly instead of failing.
/// </summary>
public static class AppText
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["common.ok"] = "OK",
        ["common.cancel"] = "Cancel",
        ["mainview.console_log_suggestion"] = "console log",
        ["mainview.no_mail_app_title"] = "No Mail App Found",
        ["mainview.console_log_saved_to_desktop"] = "The console log was saved to your Desktop as {0}. Please attach it to an email to support.",
        ["mainview.jpeg_image"] = "JPEG Image",
        ["mainview.png_image"] = "PNG Image",
        ["mainview.artwork_saved"] = "🎨 Artwork saved to {0}\n",
        ["mainview.artwork_save_failed"] = "⚠️ Could not save artwork: {0}\n",
        ["mainview.license_required"] = "License Required",
        ["mainview.ineligible_version_body"] = "Your license does not cover this version. Renew your update plan to use it, or reinstall your last eligible version.",
        ["mainview.renew_ellipsis"] = "Renew…",
        ["mainview.invalid_license_trial_expired"] = "Your trial has expired. Enter a license key to keep using Lossless Extract.",
        ["mainview.invalid_license_unlicensed"] = "This feature needs a license. Enter a license key to continue.",
        ["mainview.enter_license_key"] = "Enter License Key…",
    };

    public static string Get(string key, params object?[] args)
    {
        var text = Texts.TryGetValue(key, out var found) ? found : key;
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }
}
