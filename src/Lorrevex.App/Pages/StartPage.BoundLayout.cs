/*
 * Creates the start page's controls in code and ties each one's text, visibility, enabled state,
 * padding or colour to a property of the page itself through Bind. Every binding uses the page as
 * its source and is one-way, except the three toggle switches, which are two-way so that flipping
 * them writes back into the page's setting properties. InitializeBoundLayout has to run before any
 * of these fields are read, because until then they are null. Paths are given with nameof, so each
 * one names a page member that exists at compile time. Updates reach the controls through the
 * page's property change notifications.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace Lorrevex.App.Pages
{
    /// <summary>
    /// Main interface for starting Lorrevex.
    /// </summary>
    public sealed partial class StartPage : Page
    {
        /// <summary>
        /// Confirmation dialog shown for a saved recording; its title and both button captions are
        /// bound, and its body holds the two wrapped text blocks below.
        /// </summary>
        private ContentDialog SaveAudioDialog;
        private TextBlock SaveAudioBodyTextBlock;
        private TextBlock SaveAudioHintTextBlock;

        private TextBlock PrimaryActionTextBlock;
        private TextBlock CancelTextBlock;

        /// <summary>
        /// Toggles bound two-way, one per setting (translation, WAV recording, microphone at
        /// start), each paired with a title and subtitle text block.
        /// </summary>
        private ToggleSwitch TranslationToggle;
        private ComboBox TranslationTargetComboBox;
        private TextBlock LiveTranslationTextBlock;
        private TextBlock LiveTranslationSubtitleTextBlock;

        private ToggleSwitch RecordingToggle;
        private TextBlock SaveWavRecordingTextBlock;
        private TextBlock SaveWavRecordingSubtitleTextBlock;

        private ToggleSwitch StartWithMicrophoneToggle;
        private TextBlock MicrophoneMixInTextBlock;
        private TextBlock MicrophoneMixInSubtitleTextBlock;

        private TextBlock ListeningLanguageTextBlock;
        private TextBlock ListeningLanguageSubtitleTextBlock;
        private TextBlock StartSessionTitleTextBlock;
        private TextBlock StartSessionSubtitleTextBlock;
        private TextBlock FocusModeTextBlock;

        /// <summary>
        /// Borders whose visibility or padding follows the page, used to switch focus chrome, show
        /// the error area and resize the translation and transcript cards.
        /// </summary>
        private Border FocusChromeBorder;
        private Border ErrorBorder;
        private Border TranslationCardBorder;
        private Border TranscriptCardBorder;
        private Border TranslationTextBorder;
        private Border TranscriptTextBorder;

        private TextBlock TranslationPanelTitleTextBlock;
        private Button CopyTranslationButton;
        private ProgressRing TranslationDraftProgressRing;
        private Button TranslationSummarizeButton;
        private TextBlock TranslationSummarizeTextBlock;

        private TextBlock LiveTranscriptTitleTextBlock;
        private Button CopyTranscriptButton;
        private ProgressRing TranscriptDraftProgressRing;
        private Button TranscriptSummarizeButton;
        private TextBlock TranscriptSummarizeTextBlock;

        private TextBlock ErrorTextBlock;

        private Button StartListeningButton;
        private TextBlock FocusModeButtonTextBlock;
        private TextBlock AudioSourceTextBlock;


        /// <summary>
        /// Brushes for the start button's pointer-over and pressed states; their Color is bound so
        /// those states follow the page's colours instead of the theme's.
        /// </summary>
        private SolidColorBrush PrimaryActionHoverBrush;
        private SolidColorBrush PrimaryActionPressedBrush;
        private SolidColorBrush PrimaryActionHoverForegroundBrush;
        private SolidColorBrush PrimaryActionPressedForegroundBrush;
        private TextBlock StartListeningTextBlock;


        /// <summary>
        /// Builds every control in this group and wires its bindings; constructing a control before
        /// binding it means each Bind call receives a real target.
        /// </summary>
        private void InitializeBoundLayout()
        {
            // Only the title of this dialog is bound here; its body and buttons are set up
            // elsewhere in the page.
            SessionStartChoiceDialog = new ContentDialog();
            Bind(SessionStartChoiceDialog, ContentDialog.TitleProperty, nameof(SessionStartChoiceTitleText));

            SaveAudioBodyTextBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Bind(SaveAudioBodyTextBlock, TextBlock.TextProperty, nameof(SaveAudioBodyText));
            SaveAudioHintTextBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Bind(SaveAudioHintTextBlock, TextBlock.TextProperty, nameof(SaveAudioHintText));

            // The StackPanel's spacing of 8 separates the body and hint texts; both wrap so long
            // messages stay inside the dialog width.
            SaveAudioDialog = new ContentDialog
            {
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children = { SaveAudioBodyTextBlock, SaveAudioHintTextBlock }
                }
            };
            Bind(SaveAudioDialog, ContentDialog.TitleProperty, nameof(SaveAudioTitleText));
            Bind(SaveAudioDialog, ContentDialog.PrimaryButtonTextProperty, nameof(SaveAudioPrimaryText));
            Bind(SaveAudioDialog, ContentDialog.SecondaryButtonTextProperty, nameof(DeleteRecordingText));

            PrimaryActionTextBlock = new TextBlock();
            Bind(PrimaryActionTextBlock, TextBlock.TextProperty, nameof(PrimaryActionText));
            CancelTextBlock = new TextBlock();
            Bind(CancelTextBlock, TextBlock.TextProperty, nameof(CancelText));

            TranslationToggle = new ToggleSwitch();
            // TwoWay lets a user toggle write the new value into TranslationEnabledSetting, so
            // that property needs a public setter as well as change notification.
            Bind(TranslationToggle, ToggleSwitch.IsOnProperty, nameof(TranslationEnabledSetting), BindingMode.TwoWay);
            TranslationTargetComboBox = new ComboBox();
            // Only visibility is bound, letting the page hide the target-language picker, for
            // example while translation is off.
            Bind(TranslationTargetComboBox, UIElement.VisibilityProperty, nameof(TranslationTargetVisibility));
            LiveTranslationTextBlock = new TextBlock();
            Bind(LiveTranslationTextBlock, TextBlock.TextProperty, nameof(LiveTranslationText));
            LiveTranslationSubtitleTextBlock = new TextBlock();
            Bind(LiveTranslationSubtitleTextBlock, TextBlock.TextProperty, nameof(LiveTranslationSubtitleText));

            RecordingToggle = new ToggleSwitch();
            Bind(RecordingToggle, ToggleSwitch.IsOnProperty, nameof(RecordingEnabledSetting), BindingMode.TwoWay);
            SaveWavRecordingTextBlock = new TextBlock();
            Bind(SaveWavRecordingTextBlock, TextBlock.TextProperty, nameof(SaveWavRecordingText));
            SaveWavRecordingSubtitleTextBlock = new TextBlock();
            Bind(SaveWavRecordingSubtitleTextBlock, TextBlock.TextProperty, nameof(SaveWavRecordingSubtitleText));

            StartWithMicrophoneToggle = new ToggleSwitch();
            Bind(StartWithMicrophoneToggle, ToggleSwitch.IsOnProperty, nameof(StartWithMicrophoneSetting), BindingMode.TwoWay);
            MicrophoneMixInTextBlock = new TextBlock();
            Bind(MicrophoneMixInTextBlock, TextBlock.TextProperty, nameof(MicrophoneMixInText));
            MicrophoneMixInSubtitleTextBlock = new TextBlock();
            Bind(MicrophoneMixInSubtitleTextBlock, TextBlock.TextProperty, nameof(MicrophoneMixInSubtitleText));

            ListeningLanguageTextBlock = new TextBlock();
            Bind(ListeningLanguageTextBlock, TextBlock.TextProperty, nameof(ListeningLanguageText));
            ListeningLanguageSubtitleTextBlock = new TextBlock();
            Bind(ListeningLanguageSubtitleTextBlock, TextBlock.TextProperty, nameof(ListeningLanguageSubtitleText));
            StartSessionTitleTextBlock = new TextBlock();
            Bind(StartSessionTitleTextBlock, TextBlock.TextProperty, nameof(StartSessionTitleText));
            StartSessionSubtitleTextBlock = new TextBlock();
            Bind(StartSessionSubtitleTextBlock, TextBlock.TextProperty, nameof(StartSessionSubtitleText));
            FocusModeTextBlock = new TextBlock();
            // FocusModeTextBlock and FocusModeButtonTextBlock both bind FocusModeButtonText, so
            // they always show the same label.
            Bind(FocusModeTextBlock, TextBlock.TextProperty, nameof(FocusModeButtonText));

            FocusChromeBorder = new Border();
            Bind(FocusChromeBorder, UIElement.VisibilityProperty, nameof(FocusChromeVisibility));

            ErrorTextBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Bind(ErrorTextBlock, TextBlock.TextProperty, nameof(ErrorText));
            // The error text lives inside ErrorBorder, so collapsing the border through
            // ErrorVisibility hides the message without clearing ErrorText.
            ErrorBorder = new Border { Child = ErrorTextBlock };
            Bind(ErrorBorder, UIElement.VisibilityProperty, nameof(ErrorVisibility));

            // The two card borders share FocusCardPadding and the two text borders share
            // FocusTextPadding, so one property change resizes both panels together.
            TranslationCardBorder = new Border();
            Bind(TranslationCardBorder, Border.PaddingProperty, nameof(FocusCardPadding));
            TranscriptCardBorder = new Border();
            Bind(TranscriptCardBorder, Border.PaddingProperty, nameof(FocusCardPadding));
            TranslationTextBorder = new Border();
            Bind(TranslationTextBorder, Border.PaddingProperty, nameof(FocusTextPadding));
            TranscriptTextBorder = new Border();
            Bind(TranscriptTextBorder, Border.PaddingProperty, nameof(FocusTextPadding));

            TranslationPanelTitleTextBlock = new TextBlock();
            Bind(TranslationPanelTitleTextBlock, TextBlock.TextProperty, nameof(TranslationPanelTitle));
            CopyTranslationButton = new Button();
            Bind(CopyTranslationButton, Control.IsEnabledProperty, nameof(CanCopyTranslation));
            // ToolTipService.ToolTip is an attached property, so it can be bound in the same way
            // as an ordinary property; both copy buttons reuse CopyToClipboardText.
            Bind(CopyTranslationButton, ToolTipService.ToolTipProperty, nameof(CopyToClipboardText));
            TranslationDraftProgressRing = new ProgressRing();
            // IsActive and Visibility are bound separately: IsActive starts or stops the spinning
            // and Visibility decides whether the ring takes space. Both rings read the same two
            // properties, so they change together.
            Bind(TranslationDraftProgressRing, ProgressRing.IsActiveProperty, nameof(IsGeneratingDraft));
            Bind(TranslationDraftProgressRing, UIElement.VisibilityProperty, nameof(DraftProgressVisibility));
            TranslationSummarizeTextBlock = new TextBlock();
            Bind(TranslationSummarizeTextBlock, TextBlock.TextProperty, nameof(SummarizeText));
            // The summarize buttons on the two panels share SummarizeText and CanUseDraftActions,
            // so enabling draft actions affects both at once.
            TranslationSummarizeButton = new Button { Content = TranslationSummarizeTextBlock };
            Bind(TranslationSummarizeButton, Control.IsEnabledProperty, nameof(CanUseDraftActions));

            LiveTranscriptTitleTextBlock = new TextBlock();
            Bind(LiveTranscriptTitleTextBlock, TextBlock.TextProperty, nameof(LiveTranscriptTitle));
            CopyTranscriptButton = new Button();
            Bind(CopyTranscriptButton, Control.IsEnabledProperty, nameof(CanCopyTranscript));
            Bind(CopyTranscriptButton, ToolTipService.ToolTipProperty, nameof(CopyToClipboardText));
            TranscriptDraftProgressRing = new ProgressRing();
            Bind(TranscriptDraftProgressRing, ProgressRing.IsActiveProperty, nameof(IsGeneratingDraft));
            Bind(TranscriptDraftProgressRing, UIElement.VisibilityProperty, nameof(DraftProgressVisibility));
            TranscriptSummarizeTextBlock = new TextBlock();
            Bind(TranscriptSummarizeTextBlock, TextBlock.TextProperty, nameof(SummarizeText));
            TranscriptSummarizeButton = new Button { Content = TranscriptSummarizeTextBlock };
            Bind(TranscriptSummarizeButton, Control.IsEnabledProperty, nameof(CanUseDraftActions));

            PrimaryActionHoverBrush = new SolidColorBrush();
            Bind(PrimaryActionHoverBrush, SolidColorBrush.ColorProperty, nameof(PrimaryActionHoverColor));
            PrimaryActionPressedBrush = new SolidColorBrush();
            Bind(PrimaryActionPressedBrush, SolidColorBrush.ColorProperty, nameof(PrimaryActionPressedColor));
            PrimaryActionHoverForegroundBrush = new SolidColorBrush();
            // The hover and pressed foreground brushes bind the same PrimaryActionForegroundColor,
            // so the text colour is the same in both states; only the backgrounds differ.
            Bind(PrimaryActionHoverForegroundBrush, SolidColorBrush.ColorProperty, nameof(PrimaryActionForegroundColor));
            PrimaryActionPressedForegroundBrush = new SolidColorBrush();
            Bind(PrimaryActionPressedForegroundBrush, SolidColorBrush.ColorProperty, nameof(PrimaryActionForegroundColor));

            StartListeningTextBlock = new TextBlock();
            // This block binds the same PrimaryActionText as PrimaryActionTextBlock, so the start
            // button's caption matches the primary action label.
            Bind(StartListeningTextBlock, TextBlock.TextProperty, nameof(PrimaryActionText));

            StartListeningButton = new Button { Content = StartListeningTextBlock };
            // These keys are the theme resource names a WinUI Button looks up for its pointer-over
            // and pressed visuals. Placing them in this button's own Resources overrides them for
            // this button only, and because the brushes are bound, later colour changes still show
            // up.
            StartListeningButton.Resources["ButtonBackgroundPointerOver"] = PrimaryActionHoverBrush;
            StartListeningButton.Resources["ButtonBackgroundPressed"] = PrimaryActionPressedBrush;
            StartListeningButton.Resources["ButtonForegroundPointerOver"] = PrimaryActionHoverForegroundBrush;
            StartListeningButton.Resources["ButtonForegroundPressed"] = PrimaryActionPressedForegroundBrush;
            // Background and Foreground cover the resting state; the resource overrides above
            // cover hover and press, so a colour scheme change needs both sets of page properties
            // updated.
            Bind(StartListeningButton, Control.BackgroundProperty, nameof(PrimaryActionBackground));
            Bind(StartListeningButton, Control.ForegroundProperty, nameof(PrimaryActionForeground));
            // CanToggleListening gates the start/stop button, for example while a session is
            // switching state.
            Bind(StartListeningButton, Control.IsEnabledProperty, nameof(CanToggleListening));

            // The microphone button binds five properties, so its colours, enabled state and
            // visibility all follow the page and nothing here sets them directly.
            MicrophoneButton = new Button();
            Bind(MicrophoneButton, Control.BackgroundProperty, nameof(MicrophoneButtonBackground));
            Bind(MicrophoneButton, Control.BorderBrushProperty, nameof(MicrophoneButtonBorderBrush));
            Bind(MicrophoneButton, Control.ForegroundProperty, nameof(MicrophoneButtonForeground));
            Bind(MicrophoneButton, Control.IsEnabledProperty, nameof(CanChangeAudioSource));
            Bind(MicrophoneButton, UIElement.VisibilityProperty, nameof(MicrophoneButtonVisibility));

            NewSessionButton = new Button();
            Bind(NewSessionButton, Control.IsEnabledProperty, nameof(CanStartNewSession));
            Bind(NewSessionButton, ToolTipService.ToolTipProperty, nameof(NewSessionText));
            // Visibility and enabled state are bound separately, so the new-session button can be
            // shown yet disabled.
            Bind(NewSessionButton, UIElement.VisibilityProperty, nameof(NewSessionButtonVisibility));

            FocusModeButtonTextBlock = new TextBlock();
            Bind(FocusModeButtonTextBlock, TextBlock.TextProperty, nameof(FocusModeButtonText));
            FocusModeButton = new Button { Content = FocusModeButtonTextBlock };
            Bind(FocusModeButton, Control.IsEnabledProperty, nameof(CanToggleFocusMode));

            AudioSourceTextBlock = new TextBlock();
            Bind(AudioSourceTextBlock, TextBlock.TextProperty, nameof(AudioSourceText));

            // Three segments per level meter, each with its own brush property, let the page light
            // one, two or all three to show signal strength for the microphone.
            MicrophoneLevelOne = new Border();
            Bind(MicrophoneLevelOne, Border.BackgroundProperty, nameof(MicrophoneLevelOneBrush));
            MicrophoneLevelTwo = new Border();
            Bind(MicrophoneLevelTwo, Border.BackgroundProperty, nameof(MicrophoneLevelTwoBrush));
            MicrophoneLevelThree = new Border();
            Bind(MicrophoneLevelThree, Border.BackgroundProperty, nameof(MicrophoneLevelThreeBrush));

            // The same three-segment meter for the system audio level, driven by its own brush
            // properties.
            SystemLevelOne = new Border();
            Bind(SystemLevelOne, Border.BackgroundProperty, nameof(SystemLevelOneBrush));
            SystemLevelTwo = new Border();
            Bind(SystemLevelTwo, Border.BackgroundProperty, nameof(SystemLevelTwoBrush));
            SystemLevelThree = new Border();
            Bind(SystemLevelThree, Border.BackgroundProperty, nameof(SystemLevelThreeBrush));
        }

        /// <summary>
        /// Creates a fresh Binding for each call and attaches it to the given property. Source is
        /// set to the page itself, so the result does not depend on any DataContext further up the
        /// tree. The default mode is OneWay; pass TwoWay only where user input must flow back into
        /// the page. Each call adds exactly one binding, so a second call for the same target and
        /// property replaces the earlier one.
        /// </summary>
        private void Bind(DependencyObject target, DependencyProperty property, string path, BindingMode mode = BindingMode.OneWay)
        {
            BindingOperations.SetBinding(target, property, new Binding
            {
                Source = this,
                Path = new PropertyPath(path),
                Mode = mode
            });
        }
    }
}
