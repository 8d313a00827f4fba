/*
 * Keeps the user's preferences (theme, recognition language, mini window, close-to-tray) in a JSON
 * file under the per-user local application data folder, and serves UI text from a fixed Russian
 * string table. The constructor creates the folder, loads the file and falls back to defaults on
 * any read or parse failure, then pins the culture to ru-RU so later formatting follows Russian
 * conventions. Each setter normalizes its input and returns early when nothing changes. Otherwise
 * it replaces the immutable record with a `with` copy, writes the whole record back to disk and
 * raises SettingsChanged, except in the recognition-language setter. Text looks keys up in the
 * table, and Format fills placeholders with the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using Microsoft.UI.Xaml;

namespace Lorrevex.App.Services;

/// <summary>
/// Callers read Current and change it only through the Set methods, which keep the in-memory record
/// and the file in step.
/// </summary>
public sealed class AppSettingsService
{
    /// <summary>
    /// Indented output keeps the saved file readable by hand. Loading uses default options, so the
    /// property names stay in the record's own casing on both sides.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Text reads the "ru" table directly by that key. Both the outer and inner dictionaries use
    /// ordinal comparison, so keys are case-sensitive: "navworkspace" would miss and come back
    /// unchanged. Entries holding {0} or {1} are meant for Format; passed to Text they return the
    /// raw placeholders.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> LocalizedText =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["ru"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["NavWorkspace"] = "Рабочая область",
                ["NavHistory"] = "История",
                ["NavProfile"] = "Профиль",
                ["NavSettings"] = "Настройки",
                ["NavPartners"] = "Партнёры",
                ["NavUpdateAvailable"] = "Обновить",
                ["NavUpdateAvailableTooltip"] = "Установить доступное обновление",
                ["NavUpdateDownloading"] = "{0}%",
                ["NavUpdateRestart"] = "Перезапустить",
                ["MenuFile"] = "Файл",
                ["MenuEdit"] = "Правка",
                ["MenuHelp"] = "Справка",
                ["MenuSettings"] = "Настройки",
                ["MenuExit"] = "Выход",
                ["MenuCopy"] = "Копировать",
                ["MenuPaste"] = "Вставить",
                ["MenuSelectAll"] = "Выбрать всё",
                ["MenuAbout"] = "О ZALVEVIO",
                ["TrayPreparing"] = "ZALVEVIO - подготовка сессии",
                ["TrayListening"] = "ZALVEVIO - идёт прослушивание",
                ["TrayReady"] = "ZALVEVIO - готово к прослушиванию",
                ["TrayOpen"] = "Открыть ZALVEVIO",
                ["TrayQuit"] = "Выйти",
                ["MeetingDetected"] = "Обнаружена встреча",
                ["MeetingEnded"] = "Встреча завершилась?",
                ["MeetingAudioActive"] = "Аудио встречи активно.",
                ["MeetingCanStart"] = "ZALVEVIO может начать прослушивание.",
                ["MeetingStillListening"] = "ZALVEVIO продолжает прослушивание.",
                ["KeepListening"] = "Продолжить слушать",
                ["AboutTitle"] = "О ZALVEVIO",
                ["AboutBody"] = "Windows-клиент ZALVEVIO.",
                ["Close"] = "Закрыть",
                ["Ok"] = "OK",
                ["StartListening"] = "Начать слушать",
                ["StopListening"] = "Остановить",
                ["Working"] = "Выполняется...",
                ["SystemAudio"] = "системный звук",
                ["SystemAudioFocus"] = "системный звук - фокус",
                ["NewSession"] = "Новая сессия",
                ["NewSessionConfirmTitle"] = "Начать новую сессию?",
                ["NewSessionConfirmBody"] = "Текущая сессия будет завершена. Все её данные будут сохранены в истории как отдельная встреча.",
                ["NewSessionConfirmAction"] = "Начать новую сессию",
                ["FocusMode"] = "Фокус",
                ["FocusOn"] = "Фокус вкл.",
                ["LiveTranscriptPreview"] = "Предпросмотр транскрипта",
                ["LiveTranscript"] = "Транскрипт",
                ["TranslationPanel"] = "Перевод",
                ["Summarize"] = "Саммари",
                ["Protocol"] = "Протокол",
                ["SuggestAnswer"] = "Ответ",
                ["CopyAll"] = "Копировать",
                ["CopyToClipboard"] = "Копировать в буфер",
                ["CopiedToClipboard"] = "Скопировано в буфер.",
                ["StartSessionTitle"] = "Запуск сессии",
                ["StartSessionSubtitle"] = "Выберите язык, микрофон, локальную запись и live-перевод.",
                ["ListeningLanguage"] = "Язык распознавания",
                ["ListeningLanguageSubtitle"] = "ZALVEVIO будет распознавать этот язык.",
                ["MicrophoneMixIn"] = "Микрофон",
                ["MicrophoneMixInSubtitle"] = "Добавить ваш голос с выбранного устройства.",
                ["SaveWavRecording"] = "Записывать аудио",
                ["SaveWavRecordingSubtitle"] = "После остановки предложить сохранить аудиозапись в формате WAV.",
                ["LiveTranslation"] = "Live-перевод",
                ["LiveTranslationSubtitle"] = "Переводить финальные фрагменты транскрипта.",
                ["Cancel"] = "Отмена",
                ["SaveAudioPrimary"] = "Сохранить аудио...",
                ["DeleteRecording"] = "Удалить запись",
                ["SaveAudioTitle"] = "Сохранить аудиозапись?",
                ["SaveAudioBody"] = "Выберите, куда сохранить WAV, или удалите запись.",
                ["SaveAudioHint"] = "Запись не останется в ZALVEVIO, если не выбрать место сохранения.",
                ["LanguageEnglish"] = "Английский",
                ["LanguageRussian"] = "Русский",
                ["LanguageGerman"] = "Немецкий",
                ["LanguageSpanish"] = "Испанский",
                ["LanguageFrench"] = "Французский",
                ["AudioLabel"] = "Аудио: {0}",
                ["MicrophoneOn"] = "Микрофон: включён",
                ["MicrophoneOff"] = "Микрофон: выключен",
                ["AudioMicrophoneOnly"] = "только микрофон",
                ["AudioSystemMicrophone"] = "системный звук + микрофон",
                ["AudioSystemOnly"] = "только системный звук",
                ["AudioToggleListening"] = "Нажмите, чтобы переключить во время прослушивания.",
                ["AudioSwitchBeforeStart"] = "Нажмите, чтобы выбрать режим перед запуском.",
                ["AudioPreparing"] = "Подготавливаем аудиорежим.",
                ["Elapsed"] = "прошло {0}",
                ["ListeningNow"] = "Идёт прослушивание - {0}",
                ["ReadyToListen"] = "Готово к прослушиванию",
                ["StartRequested"] = "Запуск запрошен в {0}.\nСоздаём сессию и подключаем аудио...",
                ["StartFailed"] = "Не удалось начать прослушивание:\n{0}",
                ["ActionFailed"] = "Не удалось выполнить «{0}»: {1}",
                ["SummaryUnavailable"] = "Остановите прослушивание и дождитесь хотя бы одного готового фрагмента транскрипта.",
                ["SummaryErrorTitle"] = "Ошибка: {0}",
                ["AudioModeChanged"] = "Аудиорежим изменён: {0}.",
                ["FocusEnabled"] = "Фокус-режим включён.",
                ["FocusDisabled"] = "Фокус-режим выключен.",
                ["NewSessionPrepared"] = "Новая сессия подготовлена. Нажмите «Начать».",
                ["SessionStartChoiceTitle"] = "Начать новую сессию?",
                ["ContinueCurrentSession"] = "Нет, продолжить старую",
                ["StartNewSession"] = "Да, начать новую",
                ["CurrentSessionSummary"] = "Текущая сессия: {0} реплик, {1} фрагментов перевода.",
                ["SettingsOpening"] = "Открываем настройки.",
                ["PlanPending"] = "Информация о тарифе появится после первой проверки.",
                ["PlanSummary"] = "Тариф: {0}; осталось: {1} сек.",
                ["SessionStoppedRecording"] = "Сессия остановлена. Выберите сохранение или удаление аудиозаписи в диалоге.",
                ["SessionStoppedAvailable"] = "Сессия остановлена. Транскрипт и созданные материалы остаются доступны.",
                ["SessionStoppedLastPhrase"] = "Сессия остановлена. Последняя распознанная фраза: {0}",
                ["ListeningPhrase"] = "Слушаем: {0}",
                ["RecognitionStopped"] = "Распознавание остановлено: {0}",
                ["RecordingSavedTo"] = "Запись сохранена: {0}.",
                ["RecordingSaved"] = "Аудиозапись сохранена.",
                ["RecordingDeleted"] = "Аудиозапись удалена.",
                ["RecordingActionFailed"] = "Не удалось завершить действие с аудиозаписью: {0}",
                ["NoneOption"] = "Нет",
                ["DefaultRecordingName"] = "Запись ZALVEVIO",
                ["DesktopSessionTitle"] = "Сессия {0}",
                ["WavAudio"] = "Аудио WAV",
                ["AudioRuntimeStopped"] = "Аудио остановлено: {0}",
                ["MicrophoneUnavailableSystemAudioContinues"] = "Микрофон не найден. Сессия продолжает слушать системный звук.",
                ["BillingMeteringFailed"] = "Не удалось обновить использование тарифа. Остановите и перезапустите сессию.",
                ["AutosaveFailed"] = "Автосохранение не удалось. Сессия продолжает работать локально.",
                ["LocalRecordingFailed"] = "Ошибка локальной записи при сохранении аудио.",
                ["AppleSignInTimeout"] = "Время ожидания входа через Apple истекло.",
                ["GoogleSignInTimeout"] = "Время ожидания входа через Google истекло.",
                ["SignInFailed"] = "Не удалось выполнить вход: {0}",
                ["InvalidEmailOrPassword"] = "Неверный логин или пароль.",
                ["MainWindowUnavailable"] = "Главное окно недоступно для входа.",
                ["CallbackStateMismatch"] = "Ответ входа не соответствует активному запросу.",
                ["OpenSignInFailed"] = "Не удалось открыть окно входа: {0}",
                ["CallbackMissingData"] = "В ответе входа отсутствуют необходимые данные.",
                ["AppleUnavailable"] = "Вход через Apple не настроен для Windows-клиента.",
                ["MicrosoftUnavailable"] = "Вход через Microsoft не настроен. Добавьте MicrosoftClientId в настройки.",
                ["ProfileTitle"] = "Профиль",
                ["Email"] = "Email",
                ["Password"] = "Пароль",
                ["SignInEmail"] = "Войти по email",
                ["ContinueApple"] = "Войти через Apple",
                ["ContinueMicrosoft"] = "Войти через Microsoft",
                ["ContinueGoogle"] = "Войти через Google",
                ["RestoreSession"] = "Восстановить сессию",
                ["CloseSignIn"] = "Закрыть окно входа",
                ["AccountAccess"] = "Доступ к аккаунту",
                ["AccountAccessSubtitle"] = "Войдите по email и паролю или восстановите предыдущую сессию.",
                ["ProfileSignedInSubtitle"] = "Профиль аккаунта и данные биллинга.",
                ["Account"] = "Аккаунт",
                ["AccountSubtitle"] = "Эти поля приходят из профиля авторизации.",
                ["Name"] = "Имя",
                ["Billing"] = "Биллинг",
                ["BillingSubtitle"] = "Тариф, период оплаты и использование live-транскрипции.",
                ["CurrentPlan"] = "Текущий тариф",
                ["SubscriptionStatus"] = "Статус подписки",
                ["TranscriptionAccess"] = "Доступ к транскрипции",
                ["UsageThisPeriod"] = "Использование за период",
                ["SignOut"] = "Выйти",
                ["RefreshProfile"] = "Обновить профиль",
                ["SignedOutStatus"] = "Войдите по email и паролю или восстановите предыдущую сессию.",
                ["BrowserSummary"] = "Войдите по email или через выбранный сервис.",
                ["SignedInDesktop"] = "Выполнен вход в ZALVEVIO Desktop.",
                ["Unknown"] = "Неизвестно",
                ["TranscriptionUnavailableValue"] = "Live-транскрипция недоступна",
                ["TranscriptionAvailableValue"] = "Live-транскрипция доступна",
                ["PlanUsagePending"] = "Использование тарифа появится после загрузки биллинга.",
                ["MinutesRemainingPeriod"] = "Осталось {0} мин. в текущем расчётном периоде.",
                ["MinutesRemaining"] = "Осталось {0} мин.",
                ["SignInUnavailable"] = "Вход недоступен для этого окружения.",
                ["CompleteSignInSeparate"] = "Завершите вход в отдельном окне.",
                ["SignInCanceled"] = "Вход отменён.",
                ["SignInAttention"] = "Для входа требуется ваше внимание.",
                ["RestoringSession"] = "Восстанавливаем предыдущую сессию...",
                ["NoSavedSession"] = "Сохранённая сессия не найдена. Войдите снова.",
                ["SigningIn"] = "Выполняем вход...",
                ["SignInNotRestored"] = "Вход завершён, но сессия пока не восстановлена.",
                ["CurrentUser"] = "текущего пользователя",
                ["SessionRestoredFor"] = "Сессия восстановлена для {0}.",
                ["SignedInAs"] = "Выполнен вход: {0}.",
                ["BillingActive"] = "Активна",
                ["BillingExpired"] = "Истекла",
                ["BillingCanceled"] = "Отменена",
                ["BillingPaymentRequired"] = "Требуется оплата",
                ["BillingUnavailable"] = "Недоступна",
                ["ActiveUntil"] = "Активна до {0}",
                ["TrialUntil"] = "Пробный период до {0}",
                ["ExpiredOn"] = "Истекла {0}",
                ["CanceledOn"] = "Отменена {0}",
                ["ValidUntil"] = "Действует до {0}",
                ["HistoryTitle"] = "История",
                ["HistorySubtitle"] = "Здесь отображаются сохранённые сессии с кратким обзором.",
                ["HistorySearchPlaceholder"] = "Поиск по транскрипту, переводу или саммари",
                ["Open"] = "Открыть",
                ["PlayRecording"] = "Воспроизвести запись",
                ["HistorySessionCount"] = "Сессий: {0}",
                ["SelectSession"] = "Выберите сохранённую сессию, чтобы посмотреть транскрипт, перевод и саммари.",
                ["SessionDetails"] = "Детали сессии",
                ["LoadingSessions"] = "Загружаем сохранённые сессии...",
                ["LoadingDetails"] = "Загружаем детали сессии...",
                ["SessionDetailsLoadFailed"] = "Не удалось загрузить детали сессии.\n{0}\n\n{1}",
                ["NoSavedSessions"] = "Сохранённых сессий пока нет. Завершите live-сессию, и она появится здесь.",
                ["LoadedSessions"] = "Загружено сессий: {0}.",
                ["HistoryLoadFailed"] = "Не удалось загрузить историю: {0}",
                ["NoSummary"] = "Саммари пока нет.",
                ["NoProtocol"] = "Протокола пока нет.",
                ["NoSuggestedAnswer"] = "Предложенного ответа пока нет.",
                ["UntitledSession"] = "Сессия без названия",
                ["NoTranscriptSaved"] = "Сохранённого транскрипта пока нет.",
                ["ProtocolMissing"] = "Нет протокола",
                ["ProtocolReady"] = "Протокол готов",
                ["RecordingSavedBadge"] = "Запись сохранена",
                ["RecordingUnavailable"] = "Запись недоступна",
                ["RecordingOff"] = "Запись выключена",
                ["SummaryMissing"] = "Нет саммари",
                ["SummaryReady"] = "Саммари готово",
                ["GenerateSummary"] = "Создать саммари",
                ["CopySummary"] = "Копировать саммари",
                ["GeneratingSummary"] = "Создаём саммари...",
                ["SummaryGenerated"] = "Саммари создано и сохранено.",
                ["SummaryNotSaved"] = "Саммари создано, но сервер не сохранил его в истории. Скопируйте текст, чтобы не потерять.",
                ["SummaryGenerationFailed"] = "Не удалось создать саммари: {0}",
                ["TranslationOn"] = "Перевод включён",
                ["TranslationOff"] = "Перевод выключен",
                ["NoContentSaved"] = "Сохранённого содержимого пока нет.",
                ["StatusDraft"] = "Черновик",
                ["StatusActive"] = "Активна",
                ["StatusCompleted"] = "Завершена",
                ["StatusFailed"] = "Ошибка",
                ["StatusCancelled"] = "Отменена",
                ["SettingsTitle"] = "Настройки",
                ["ThemeTitle"] = "Тема",
                ["MiniWindowTitle"] = "Мини-окно",
                ["MiniWindowSubtitle"] = "Показывать транскрипт и перевод, когда ZALVEVIO свёрнут или поверх полноэкранного приложения.",
                ["CloseToTrayTitle"] = "Оставлять ZALVEVIO в системном трее при закрытии окна",
                ["CloseToTraySubtitle"] = "Если включено, закрытие основного окна не закрывает программу, а оставляет её работать в фоновом режиме в трее (там, где часы и дата).",
                ["TrayHiddenTitle"] = "ZALVEVIO продолжает работать",
                ["TrayHiddenMessage"] = "Приложение свёрнуто в системный трей. Нажмите значок ZALVEVIO или запустите приложение снова, чтобы открыть окно.",
                ["ThemeSystem"] = "Системная",
                ["ThemeLight"] = "Светлая",
                ["ThemeDark"] = "Тёмная",
                ["UpdatesTitle"] = "Обновления",
                ["UpdatesAction"] = "Проверить обновления...",
                ["UpdatesCheckAction"] = "Проверить обновления",
                ["UpdatesInstallAction"] = "Обновить",
                ["UpdatesRestartAction"] = "Перезапустить",
                ["UpdatesSubtitle"] = "Текущая версия: {0}",
                ["UpdatesIdle"] = "",
                ["UpdatesChecking"] = "Проверяем обновления...",
                ["UpdatesNoUpdate"] = "Установлена последняя версия.",
                ["UpdatesAvailable"] = "Доступна новая версия.",
                ["UpdatesAvailableVersion"] = "Доступна новая версия: {0}",
                ["UpdatesDownloading"] = "Скачиваем обновление: {0}%",
                ["UpdatesReadyToRestart"] = "Обновление скачано и готово к установке.",
                ["UpdatesRestartTitle"] = "Обновление готово",
                ["UpdatesRestartPrompt"] = "Версия {0} скачана. Перезапустить ZALVEVIO сейчас, чтобы установить обновление?",
                ["UpdatesRestartLater"] = "Позже",
                ["UpdatesRestarting"] = "Перезапускаем ZALVEVIO для завершения обновления...",
                ["UpdatesUnavailable"] = "Обновления пока недоступны для этой сборки.",
                ["UpdatesFailed"] = "Не удалось установить обновление. Попробуйте позже.",
                ["SavedStatus"] = "Настройки сохранены.",
                ["RestartHint"] = "Некоторые старые экраны обновят подписи после повторного открытия."
            }
        };

    /// <summary>
    /// Full path of settings.json, fixed at construction; every load and save goes through it.
    /// </summary>
    private readonly string _settingsPath;

    /// <summary>
    /// Order matters here: the folder must exist before any later save can write the file, and
    /// Current is assigned before anything reads it. ApplyCulture runs on every construction, so
    /// creating another instance sets the culture again.
    /// </summary>
    public AppSettingsService()
    {
        var appDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lorrevex");
        // CreateDirectory does nothing when the folder already exists. If the folder can't be
        // created, the exception escapes the constructor, because it sits outside LoadSettings'
        // try block.
        Directory.CreateDirectory(appDirectory);
        _settingsPath = Path.Combine(appDirectory, "settings.json");
        // LoadSettings doesn't let exceptions out: a missing, empty, malformed or unreadable file
        // yields a default record.
        Current = LoadSettings();
        // Sets the default culture for threads that have none of their own, and also the calling
        // thread directly, so Format and date or number output use ru-RU right away.
        ApplyCulture();
    }

    /// <summary>
    /// Raised synchronously after a successful save for theme, mini-window and close-to-tray
    /// changes, but not for recognition language. EventArgs.Empty carries no data, so handlers read
    /// Current for the new values.
    /// </summary>
    public event EventHandler? SettingsChanged;

    /// <summary>
    /// Each setter replaces this record wholesale, so anyone holding an earlier reference keeps
    /// seeing the old values.
    /// </summary>
    public AppSettings Current
    {
        get;
        private set;
    }

    /// <summary>
    /// Normalizing again here covers a hand-edited file. For example, " Dark " becomes "dark" and
    /// maps to ElementTheme.Dark, while "blue" becomes "system" and maps to Default, which follows
    /// the system theme.
    /// </summary>
    public ElementTheme RequestedTheme =>
        NormalizeTheme(Current.Theme) switch
        {
            "light" => ElementTheme.Light,
            "dark" => ElementTheme.Dark,
            _ => ElementTheme.Default
        };

    /// <summary>
    /// Normalized on read because the loaded file may hold any string: "EN" gives "en", and "it" or
    /// a JSON null gives "ru".
    /// </summary>
    public string CurrentRecognitionLanguage => NormalizeRecognitionLanguage(Current.RecognitionLanguage);

    /// <summary>
    /// The comparison uses the normalized value, so SetTheme("Light") does nothing when "light" is
    /// stored. If the file held "Dark", then SetTheme("dark") differs by ordinal comparison, so it
    /// rewrites the file and raises the event even though the effective theme stays the same.
    /// </summary>
    public void SetTheme(string theme)
    {
        var normalized = NormalizeTheme(theme);
        if (string.Equals(Current.Theme, normalized, StringComparison.Ordinal))
        {
            return;
        }

        Current = Current with { Theme = normalized };
        // The save comes before the event, so handlers run only after the file is written. If the
        // write throws, Current has already changed in memory but the event is not raised.
        SaveSettings();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Unlike the other setters, this raises no SettingsChanged event; listeners only see the new
    /// language when they next read CurrentRecognitionLanguage. Unknown codes collapse to "ru", so
    /// SetRecognitionLanguage("it") stores "ru".
    /// </summary>
    public void SetRecognitionLanguage(string language)
    {
        var normalized = NormalizeRecognitionLanguage(language);
        if (string.Equals(Current.RecognitionLanguage, normalized, StringComparison.Ordinal))
        {
            return;
        }

        Current = Current with { RecognitionLanguage = normalized };
        SaveSettings();
    }

    /// <summary>
    /// Same pattern as the theme setter: skip on no change, then copy, save and notify.
    /// </summary>
    public void SetMiniWindowEnabled(bool enabled)
    {
        if (Current.MiniWindowEnabled == enabled)
        {
            return;
        }

        Current = Current with { MiniWindowEnabled = enabled };
        SaveSettings();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A plain boolean comparison, so a repeated call with the same value neither writes the file
    /// nor raises the event.
    /// </summary>
    public void SetCloseToTray(bool enabled)
    {
        if (Current.CloseToTray == enabled)
        {
            return;
        }

        Current = Current with { CloseToTray = enabled };
        SaveSettings();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only the Russian table is consulted. An unknown key comes back as itself, so Text("Missing")
    /// returns "Missing" and a typo shows on screen instead of throwing. A null key throws from the
    /// dictionary lookup.
    /// </summary>
    public string Text(string key)
    {
        return LocalizedText["ru"].TryGetValue(key, out var value) ? value : key;
    }

    /// <summary>
    /// Uses CurrentCulture, which ApplyCulture sets to ru-RU, so numeric arguments format the
    /// Russian way, e.g. 1.5 becomes "1,5". string.Format throws FormatException when the template
    /// uses more indexes than args supplies; "CurrentSessionSummary" needs two. For an unknown key,
    /// the key itself becomes the format string.
    /// </summary>
    public string Format(string key, params object[] args)
    {
        return string.Format(CultureInfo.CurrentCulture, Text(key), args);
    }

    /// <summary>
    /// The bare catch swallows I/O, access and JSON errors alike and returns defaults, so a corrupt
    /// file silently resets settings in memory and is overwritten on the next save. Properties
    /// absent from the JSON keep their initializer defaults because the record has a parameterless
    /// constructor.
    /// </summary>
    private AppSettings LoadSettings()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(_settingsPath);
            // Deserialize returns null for a file containing the JSON literal null, hence the
            // fallback. An empty file throws instead and ends up in the catch.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// Rewrites the whole file from Current on each change. There is no try block, so write errors
    /// propagate to whoever called the setter.
    /// </summary>
    private void SaveSettings()
    {
        var json = JsonSerializer.Serialize(Current, SerializerOptions);
        File.WriteAllText(_settingsPath, json);
    }

    /// <summary>
    /// The culture is fixed to ru-RU regardless of the stored settings or the operating system
    /// language.
    /// </summary>
    private void ApplyCulture()
    {
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
    }

    /// <summary>
    /// Null or whitespace gives "system". Otherwise the trimmed, lower-cased value must be exactly
    /// "light" or "dark", and anything else, such as "auto", maps to "system", so a setter only
    /// ever stores one of three values.
    /// </summary>
    private static string NormalizeTheme(string? theme)
    {
        return string.IsNullOrWhiteSpace(theme) ? "system" : theme.Trim().ToLowerInvariant() switch
        {
            "light" => "light",
            "dark" => "dark",
            _ => "system"
        };
    }
    /// <summary>
    /// The null-conditional sends null to the default arm, so null, empty and unknown codes all
    /// give "ru". Only the five two-letter codes survive; region forms like "en-US" also become
    /// "ru".
    /// </summary>
    private static string NormalizeRecognitionLanguage(string? language)
    {
        return language?.Trim().ToLowerInvariant() switch
        {
            "en" => "en",
            "de" => "de",
            "es" => "es",
            "fr" => "fr",
            _ => "ru"
        };
    }

}

/// <summary>
/// Init-only properties mean changes go through `with` copies. The initializers are the values used
/// for a new install, a missing or unreadable file, and any property absent from the JSON.
/// </summary>
public sealed record AppSettings
{
    public string Theme { get; init; } = "system";
    public string RecognitionLanguage { get; init; } = "ru";
    public bool MiniWindowEnabled { get; init; } = true;
    public bool CloseToTray { get; init; } = true;
}
