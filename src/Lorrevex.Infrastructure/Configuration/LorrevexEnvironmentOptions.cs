/*
 * Holds the client's settings for one profile: API endpoints, per-profile OAuth client IDs, local
 * storage paths and a default workspace ID. ApplyDefaults is meant to run once after the values
 * are set. It trims the origin and fills blank storage paths from DataRootPath and blank endpoint
 * URLs from ApiOrigin or the profile's web origin. The getter methods then build sign-in, GraphQL
 * and WebSocket addresses from Profile and ApiOrigin. An empty string in most properties means
 * "derive this value" rather than "off".
 */
using Lorrevex.Domain.Enums;

namespace Lorrevex.Infrastructure.Configuration;

public sealed class LorrevexEnvironmentOptions
{
    /// <summary>
    /// Name of the configuration section that the IConfiguration overload of
    /// AddLorrevexInfrastructure binds.
    /// </summary>
    public const string SectionName = "LorrevexEnvironment";
    /// <summary>
    /// ApplyDefaults restores this value whenever DefaultWorkspaceId is blank.
    /// </summary>
    public const string DefaultWorkspaceIdValue = "2b7f6b0d-5a5e-4f35-9f5d-8e7b4a0c6f21";

    public string ApplicationName { get; set; } = "Voicenotes";
    public AppEnvironment Profile { get; set; } = AppEnvironment.Prod;
    public string ApiOrigin { get; set; } = "https://api.voicenotes.example";
    /// <summary>
    /// When left empty, ApplyDefaults sets it to ApiOrigin followed by "/api".
    /// </summary>
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string GraphqlUrl { get; set; } = string.Empty;
    /// <summary>
    /// Shared Google client ID. A non-blank profile-specific ID below takes precedence over it in
    /// GetEffectiveGoogleClientId.
    /// </summary>
    public string GoogleClientId { get; set; } = string.Empty;
    public string GoogleClientIdLocal { get; set; } = string.Empty;
    public string GoogleClientIdDev { get; set; } = string.Empty;
    public string GoogleClientIdProd { get; set; } = string.Empty;
    public string MicrosoftClientId { get; set; } = string.Empty;
    public string MicrosoftClientIdLocal { get; set; } = string.Empty;
    public string MicrosoftClientIdDev { get; set; } = string.Empty;
    public string MicrosoftClientIdProd { get; set; } = string.Empty;
    public string MicrosoftRedirectUri { get; set; } = "https://login.microsoftonline.com/common/oauth2/nativeclient";
    /// <summary>
    /// ApplyDefaults resets a blank value to this same literal.
    /// </summary>
    public string AppleClientId { get; set; } = "YOUR_APPLE_CLIENT_ID";
    public string AppleRedirectUri { get; set; } = string.Empty;
    /// <summary>
    /// Root folder for the storage paths below. If left blank, it becomes Lorrevex\WindowsClient
    /// under the user's local application data folder.
    /// </summary>
    public string DataRootPath { get; set; } = string.Empty;
    public string LogsDirectoryPath { get; set; } = string.Empty;
    public string RecordingsDirectoryPath { get; set; } = string.Empty;
    public string DatabasePath { get; set; } = string.Empty;
    public string AuthCookiesPath { get; set; } = string.Empty;
    public string AuthStatePath { get; set; } = string.Empty;
    public string DefaultWorkspaceId { get; set; } = DefaultWorkspaceIdValue;

    public void ApplyDefaults()
    {
        ApiOrigin = ApiOrigin.TrimEnd('/');

        // DataRootPath has to be settled before the per-file paths below, because they are
        // combined under it. Paths that were set explicitly are kept as given, even when they lie
        // outside the root.
        if (string.IsNullOrWhiteSpace(DataRootPath))
        {
            var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            DataRootPath = Path.Combine(localApplicationData, "Lorrevex", "WindowsClient");
        }

        if (string.IsNullOrWhiteSpace(LogsDirectoryPath))
        {
            LogsDirectoryPath = Path.Combine(DataRootPath, "logs");
        }

        if (string.IsNullOrWhiteSpace(RecordingsDirectoryPath))
        {
            RecordingsDirectoryPath = Path.Combine(DataRootPath, "recordings");
        }

        if (string.IsNullOrWhiteSpace(DatabasePath))
        {
            DatabasePath = Path.Combine(DataRootPath, "lorrevex.db");
        }

        if (string.IsNullOrWhiteSpace(AuthCookiesPath))
        {
            AuthCookiesPath = Path.Combine(DataRootPath, "auth-cookies.bin");
        }

        if (string.IsNullOrWhiteSpace(AuthStatePath))
        {
            AuthStatePath = Path.Combine(DataRootPath, "auth-state.bin");
        }

        // A blank ID restores the constant. A non-blank ID is only trimmed and is not checked for
        // format.
        if (string.IsNullOrWhiteSpace(DefaultWorkspaceId))
        {
            DefaultWorkspaceId = DefaultWorkspaceIdValue;
        }
        else
        {
            DefaultWorkspaceId = DefaultWorkspaceId.Trim();
        }

        if (string.IsNullOrWhiteSpace(ApiBaseUrl))
        {
            ApiBaseUrl = CombineUrl(ApiOrigin, "api");
        }

        if (string.IsNullOrWhiteSpace(GraphqlUrl))
        {
            GraphqlUrl = CombineUrl(ApiOrigin, "graphql");
        }

        MicrosoftRedirectUri = MicrosoftRedirectUri.Trim();

        if (string.IsNullOrWhiteSpace(AppleRedirectUri))
        {
            AppleRedirectUri = CombineUrl(GetWebAppOrigin(), "apple-auth-callback");
        }
        else
        {
            AppleRedirectUri = AppleRedirectUri.Trim();
        }

        AppleClientId = string.IsNullOrWhiteSpace(AppleClientId) ? "YOUR_APPLE_CLIENT_ID" : AppleClientId.Trim();
    }

    public string GetEffectiveGoogleClientId()
    {
        // A non-blank profile-specific ID wins; otherwise the shared GoogleClientId is used, and
        // both are trimmed. For example, with Profile Dev and GoogleClientIdDev blank, the result
        // is GoogleClientId, which may be an empty string.
        var environmentSpecific = Profile switch
        {
            AppEnvironment.Local => GoogleClientIdLocal,
            AppEnvironment.Dev => GoogleClientIdDev,
            AppEnvironment.Prod => GoogleClientIdProd,
            _ => string.Empty,
        };

        return !string.IsNullOrWhiteSpace(environmentSpecific)
            ? environmentSpecific.Trim()
            : GoogleClientId.Trim();
    }

    public string GetWebAppOrigin()
    {
        // Dev and Prod share one web origin. Only Local points at a localhost port.
        return Profile switch
        {
            AppEnvironment.Local => "http://localhost:5173",
            AppEnvironment.Dev => "https://app.voicenotes.example",
            AppEnvironment.Prod => "https://app.voicenotes.example",
            _ => "https://app.voicenotes.example",
        };
    }

    public string GetWebLoginUrl()
    {
        return CombineUrl(GetWebAppOrigin(), "login");
    }

    public string GetGoogleDesktopStartUrl(string state)
    {
        // CombineUrl drops the path's leading slash, so exactly one slash follows the origin. The
        // state value is escaped, and prompt=select_account is appended in every case.
        return CombineUrl(ApiOrigin, "/api/auth/google/desktop/start") +
               "?state=" + Uri.EscapeDataString(state) +
               "&prompt=select_account";
    }

    public string GetGoogleDesktopStartUrl(string state, string redirectUri)
    {
        // Adds the escaped redirect_uri after the prompt parameter that the one-argument overload
        // has already appended.
        return GetGoogleDesktopStartUrl(state) + "&redirect_uri=" + Uri.EscapeDataString(redirectUri);
    }

    public string GetAppleDesktopStartUrl(string state, string redirectUri)
    {
        return $"{CombineUrl(ApiOrigin, "/api/auth/apple/desktop/start")}?state={Uri.EscapeDataString(state)}&redirect_uri={Uri.EscapeDataString(redirectUri)}";
    }

    public string GetEffectiveMicrosoftClientId()
    {
        // Uses the same precedence as GetEffectiveGoogleClientId: the trimmed profile-specific ID
        // if it is non-blank, otherwise the shared MicrosoftClientId.
        var environmentSpecific = Profile switch
        {
            AppEnvironment.Local => MicrosoftClientIdLocal,
            AppEnvironment.Dev => MicrosoftClientIdDev,
            AppEnvironment.Prod => MicrosoftClientIdProd,
            _ => string.Empty,
        };

        return !string.IsNullOrWhiteSpace(environmentSpecific)
            ? environmentSpecific.Trim()
            : MicrosoftClientId.Trim();
    }

    public Uri GetGraphqlUri()
    {
        // Throws UriFormatException if GraphqlUrl is empty or relative, so this relies on
        // ApplyDefaults having filled it.
        return new Uri(GraphqlUrl, UriKind.Absolute);
    }

    public Uri GetSttLiveWebSocketUri(string inputLanguage = "en")
    {
        return BuildWebSocketUri(
            "/api/stt/deepgram/live",
            BuildSttLiveQuery(inputLanguage));
    }

    public Uri GetTranslationLiveWebSocketUri()
    {
        return BuildWebSocketUri("/api/ai/translation/live");
    }

    public string GetDeepseekChatCompletionsUrl()
    {
        return CombineUrl(ApiOrigin, "/api/ai/deepseek/chat/completions");
    }

    private Uri BuildWebSocketUri(string path, string query = "")
    {
        // ApiOrigin must be an absolute URI here. Any path it carries is discarded, because Path
        // below replaces it.
        var baseUri = new Uri(ApiOrigin, UriKind.Absolute);
        var builder = new UriBuilder(baseUri)
        {
            Scheme = baseUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws",
            Port = baseUri.IsDefaultPort ? -1 : baseUri.Port,
            Path = path,
            Query = query.TrimStart('?'),
        };

        return builder.Uri;
    }

    private static string BuildSttLiveQuery(string inputLanguage)
    {
        var normalizedLanguage = NormalizeSttLanguage(inputLanguage);
        // Fixed streaming parameters describe mono linear16 audio at 16000 Hz. Only the language
        // value varies between calls.
        var parameters = new Dictionary<string, string>
        {
            ["channels"] = "1",
            ["diarize"] = "false",
            ["encoding"] = "linear16",
            ["endpointing"] = "500",
            ["interim_results"] = "true",
            ["language"] = normalizedLanguage,
            ["model"] = "nova-3",
            ["punctuate"] = "true",
            ["sample_rate"] = "16000",
            ["smart_format"] = "true",
            ["utterance_end_ms"] = "1000",
            ["utterances"] = "true",
            ["vad_events"] = "true",
        };

        return string.Join(
            "&",
            parameters.Select(parameter =>
                Uri.EscapeDataString(parameter.Key) + "=" + Uri.EscapeDataString(parameter.Value)));
    }

    private static string NormalizeSttLanguage(string inputLanguage)
    {
        // Blank input becomes "en". After trimming and lowercasing, any code other than de, en,
        // es, fr or ru also becomes "en"; for example, "de-DE" becomes "de-de", which does not
        // match and yields "en".
        var normalized = string.IsNullOrWhiteSpace(inputLanguage)
            ? "en"
            : inputLanguage.Trim().ToLowerInvariant();

        return normalized switch
        {
            "de" => "de",
            "en" => "en",
            "es" => "es",
            "fr" => "fr",
            "ru" => "ru",
            _ => "en",
        };
    }

    private static string CombineUrl(string root, string segment)
    {
        return root.TrimEnd('/') + "/" + segment.TrimStart('/');
    }
}
