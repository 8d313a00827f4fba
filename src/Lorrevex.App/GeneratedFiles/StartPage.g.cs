using WinRT;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage;
using Windows.UI.Text;
using Lorrevex.Domain.Localization;
using Lorrevex.Domain.Settings;
using Lorrevex.Domain.Transcription;
using Lorrevex.App.Services;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using System.ComponentModel;

namespace Lorrevex.App.Pages;

public sealed partial class StartPage : Page, INotifyPropertyChanged
{
    private partial class StartPage_obj1_Bindings :
        global::Microsoft.UI.Xaml.Markup.IComponentConnector,
        IStartPage_Bindings
    {
        private partial class StartPage_obj1_BindingsTracking
        {
            public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                StartPage_obj1_Bindings bindings = TryGetBindingObject();

                if (bindings != null)
                {
                    string propName = e.PropertyName;

                    StartPage obj = sender as StartPage;
                    if (string.IsNullOrEmpty(propName))
                    {
                        if (obj != null)
                        {
                            bindings.Update_FocusLayoutSpacing(obj.FocusLayoutSpacing, DATA_CHANGED);
                            bindings.Update_FocusTopHandleVisibility(obj.FocusTopHandleVisibility, DATA_CHANGED);
                            bindings.Update_FocusFloatingButtonVisibility(obj.FocusFloatingButtonVisibility, DATA_CHANGED);
                            bindings.Update_CanContinueCurrentSession(obj.CanContinueCurrentSession, DATA_CHANGED);
                            bindings.Update_StartNewSessionText(obj.StartNewSessionText, DATA_CHANGED);
                            bindings.Update_ContinueCurrentSessionText(obj.ContinueCurrentSessionText, DATA_CHANGED);
                            bindings.Update_SessionStartChoiceTitleText(obj.SessionStartChoiceTitleText, DATA_CHANGED);
                            bindings.Update_SaveAudioPrimaryText(obj.SaveAudioPrimaryText, DATA_CHANGED);
                            bindings.Update_DeleteRecordingText(obj.DeleteRecordingText, DATA_CHANGED);
                            bindings.Update_SaveAudioTitleText(obj.SaveAudioTitleText, DATA_CHANGED);
                            bindings.Update_SaveAudioBodyText(obj.SaveAudioBodyText, DATA_CHANGED);
                            bindings.Update_SaveAudioHintText(obj.SaveAudioHintText, DATA_CHANGED);
                            bindings.Update_PrimaryActionText(obj.PrimaryActionText, DATA_CHANGED);
                            bindings.Update_CancelText(obj.CancelText, DATA_CHANGED);
                            bindings.Update_TranslationEnabledSetting(obj.TranslationEnabledSetting, DATA_CHANGED);
                            bindings.Update_TranslationTargetVisibility(obj.TranslationTargetVisibility, DATA_CHANGED);
                            bindings.Update_LiveTranslationText(obj.LiveTranslationText, DATA_CHANGED);
                            bindings.Update_LiveTranslationSubtitleText(obj.LiveTranslationSubtitleText, DATA_CHANGED);
                            bindings.Update_RecordingEnabledSetting(obj.RecordingEnabledSetting, DATA_CHANGED);
                            bindings.Update_SaveWavRecordingText(obj.SaveWavRecordingText, DATA_CHANGED);
                            bindings.Update_SaveWavRecordingSubtitleText(obj.SaveWavRecordingSubtitleText, DATA_CHANGED);
                            bindings.Update_StartWithMicrophoneSetting(obj.StartWithMicrophoneSetting, DATA_CHANGED);
                            bindings.Update_MicrophoneMixInText(obj.MicrophoneMixInText, DATA_CHANGED);
                            bindings.Update_MicrophoneMixInSubtitleText(obj.MicrophoneMixInSubtitleText, DATA_CHANGED);
                            bindings.Update_ListeningLanguageText(obj.ListeningLanguageText, DATA_CHANGED);
                            bindings.Update_ListeningLanguageSubtitleText(obj.ListeningLanguageSubtitleText, DATA_CHANGED);
                            bindings.Update_StartSessionTitleText(obj.StartSessionTitleText, DATA_CHANGED);
                            bindings.Update_StartSessionSubtitleText(obj.StartSessionSubtitleText, DATA_CHANGED);
                            bindings.Update_FocusModeButtonText(obj.FocusModeButtonText, DATA_CHANGED);
                            bindings.Update_FocusChromeVisibility(obj.FocusChromeVisibility, DATA_CHANGED);
                            bindings.Update_ErrorVisibility(obj.ErrorVisibility, DATA_CHANGED);
                            bindings.Update_FocusCardPadding(obj.FocusCardPadding, DATA_CHANGED);
                            bindings.Update_FocusTextPadding(obj.FocusTextPadding, DATA_CHANGED);
                            bindings.Update_TranslationPanelTitle(obj.TranslationPanelTitle, DATA_CHANGED);
                            bindings.Update_CanCopyTranslation(obj.CanCopyTranslation, DATA_CHANGED);
                            bindings.Update_CopyToClipboardText(obj.CopyToClipboardText, DATA_CHANGED);
                            bindings.Update_IsGeneratingDraft(obj.IsGeneratingDraft, DATA_CHANGED);
                            bindings.Update_DraftProgressVisibility(obj.DraftProgressVisibility, DATA_CHANGED);
                            bindings.Update_CanUseDraftActions(obj.CanUseDraftActions, DATA_CHANGED);
                            bindings.Update_SummarizeText(obj.SummarizeText, DATA_CHANGED);
                            bindings.Update_LiveTranscriptTitle(obj.LiveTranscriptTitle, DATA_CHANGED);
                            bindings.Update_CanCopyTranscript(obj.CanCopyTranscript, DATA_CHANGED);
                            bindings.Update_ErrorText(obj.ErrorText, DATA_CHANGED);
                            bindings.Update_PrimaryActionBackground(obj.PrimaryActionBackground, DATA_CHANGED);
                            bindings.Update_PrimaryActionForeground(obj.PrimaryActionForeground, DATA_CHANGED);
                            bindings.Update_CanToggleListening(obj.CanToggleListening, DATA_CHANGED);
                            bindings.Update_MicrophoneButtonBackground(obj.MicrophoneButtonBackground, DATA_CHANGED);
                            bindings.Update_MicrophoneButtonBorderBrush(obj.MicrophoneButtonBorderBrush, DATA_CHANGED);
                            bindings.Update_MicrophoneButtonForeground(obj.MicrophoneButtonForeground, DATA_CHANGED);
                            bindings.Update_CanChangeAudioSource(obj.CanChangeAudioSource, DATA_CHANGED);
                            bindings.Update_MicrophoneButtonVisibility(obj.MicrophoneButtonVisibility, DATA_CHANGED);
                            bindings.Update_CanStartNewSession(obj.CanStartNewSession, DATA_CHANGED);
                            bindings.Update_NewSessionText(obj.NewSessionText, DATA_CHANGED);
                            bindings.Update_NewSessionButtonVisibility(obj.NewSessionButtonVisibility, DATA_CHANGED);
                            bindings.Update_CanToggleFocusMode(obj.CanToggleFocusMode, DATA_CHANGED);
                            bindings.Update_AudioSourceText(obj.AudioSourceText, DATA_CHANGED);
                            bindings.Update_MicrophoneLevelOneBrush(obj.MicrophoneLevelOneBrush, DATA_CHANGED);
                            bindings.Update_MicrophoneLevelTwoBrush(obj.MicrophoneLevelTwoBrush, DATA_CHANGED);
                            bindings.Update_MicrophoneLevelThreeBrush(obj.MicrophoneLevelThreeBrush, DATA_CHANGED);
                            bindings.Update_PrimaryActionHoverColor(obj.PrimaryActionHoverColor, DATA_CHANGED);
                            bindings.Update_PrimaryActionPressedColor(obj.PrimaryActionPressedColor, DATA_CHANGED);
                            bindings.Update_PrimaryActionForegroundColor(obj.PrimaryActionForegroundColor, DATA_CHANGED);
                            bindings.Update_SystemLevelOneBrush(obj.SystemLevelOneBrush, DATA_CHANGED);
                            bindings.Update_SystemLevelTwoBrush(obj.SystemLevelTwoBrush, DATA_CHANGED);
                            bindings.Update_SystemLevelThreeBrush(obj.SystemLevelThreeBrush, DATA_CHANGED);
                        }
                    }
                    else
                    {
                        switch (propName)
                        {
                            case "FocusLayoutSpacing":
                                if (obj != null)
                                {
                                    bindings.Update_FocusLayoutSpacing(obj.FocusLayoutSpacing, DATA_CHANGED);
                                }
                                break;
                            case "FocusTopHandleVisibility":
                                if (obj != null)
                                {
                                    bindings.Update_FocusTopHandleVisibility(obj.FocusTopHandleVisibility, DATA_CHANGED);
                                }
                                break;
                            case "FocusFloatingButtonVisibility":
                                if (obj != null)
                                {
                                    bindings.Update_FocusFloatingButtonVisibility(obj.FocusFloatingButtonVisibility, DATA_CHANGED);
                                }
                                break;
                            case "CanContinueCurrentSession":
                                if (obj != null)
                                {
                                    bindings.Update_CanContinueCurrentSession(obj.CanContinueCurrentSession, DATA_CHANGED);
                                }
                                break;
                            case "StartNewSessionText":
                                if (obj != null)
                                {
                                    bindings.Update_StartNewSessionText(obj.StartNewSessionText, DATA_CHANGED);
                                }
                                break;
                            case "ContinueCurrentSessionText":
                                if (obj != null)
                                {
                                    bindings.Update_ContinueCurrentSessionText(obj.ContinueCurrentSessionText, DATA_CHANGED);
                                }
                                break;
                            case "SessionStartChoiceTitleText":
                                if (obj != null)
                                {
                                    bindings.Update_SessionStartChoiceTitleText(obj.SessionStartChoiceTitleText, DATA_CHANGED);
                                }
                                break;
                            case "SaveAudioPrimaryText":
                                if (obj != null)
                                {
                                    bindings.Update_SaveAudioPrimaryText(obj.SaveAudioPrimaryText, DATA_CHANGED);
                                }
                                break;
                            case "DeleteRecordingText":
                                if (obj != null)
                                {
                                    bindings.Update_DeleteRecordingText(obj.DeleteRecordingText, DATA_CHANGED);
                                }
                                break;
                            case "SaveAudioTitleText":
                                if (obj != null)
                                {
                                    bindings.Update_SaveAudioTitleText(obj.SaveAudioTitleText, DATA_CHANGED);
                                }
                                break;
                            case "SaveAudioBodyText":
                                if (obj != null)
                                {
                                    bindings.Update_SaveAudioBodyText(obj.SaveAudioBodyText, DATA_CHANGED);
                                }
                                break;
                            case "SaveAudioHintText":
                                if (obj != null)
                                {
                                    bindings.Update_SaveAudioHintText(obj.SaveAudioHintText, DATA_CHANGED);
                                }
                                break;
                            case "PrimaryActionText":
                                if (obj != null)
                                {
                                    bindings.Update_PrimaryActionText(obj.PrimaryActionText, DATA_CHANGED);
                                }
                                break;
                            case "CancelText":
                                if (obj != null)
                                {
                                    bindings.Update_CancelText(obj.CancelText, DATA_CHANGED);
                                }
                                break;
                            case "TranslationEnabledSetting":
                                if (obj != null)
                                {
                                    bindings.Update_TranslationEnabledSetting(obj.TranslationEnabledSetting, DATA_CHANGED);
                                }
                                break;
                            case "TranslationTargetVisibility":
                                if (obj != null)
                                {
                                    bindings.Update_TranslationTargetVisibility(obj.TranslationTargetVisibility, DATA_CHANGED);
                                }
                                break;
                            case "LiveTranslationText":
                                if (obj != null)
                                {
                                    bindings.Update_LiveTranslationText(obj.LiveTranslationText, DATA_CHANGED);
                                }
                                break;
                            case "LiveTranslationSubtitleText":
                                if (obj != null)
                                {
                                    bindings.Update_LiveTranslationSubtitleText(obj.LiveTranslationSubtitleText, DATA_CHANGED);
                                }
                                break;
                            case "RecordingEnabledSetting":
                                if (obj != null)
                                {
                                    bindings.Update_RecordingEnabledSetting(obj.RecordingEnabledSetting, DATA_CHANGED);
                                }
                                break;
                            case "SaveWavRecordingText":
                                if (obj != null)
                                {
                                    bindings.Update_SaveWavRecordingText(obj.SaveWavRecordingText, DATA_CHANGED);
                                }
                                break;
                            case "SaveWavRecordingSubtitleText":
                                if (obj != null)
                                {
                                    bindings.Update_SaveWavRecordingSubtitleText(obj.SaveWavRecordingSubtitleText, DATA_CHANGED);
                                }
                                break;
                            case "StartWithMicrophoneSetting":
                                if (obj != null)
                                {
                                    bindings.Update_StartWithMicrophoneSetting(obj.StartWithMicrophoneSetting, DATA_CHANGED);
                                }
                                break;
                            case "MicrophoneMixInText":
                                if (obj != null)
                                {
                                    bindings.Update_MicrophoneMixInText(obj.MicrophoneMixInText, DATA_CHANGED);
                                }
                                break;
                            case "MicrophoneMixInSubtitleText":
                                if (obj != null)
                                {
                                    bindings.Update_MicrophoneMixInSubtitleText(obj.MicrophoneMixInSubtitleText, DATA_CHANGED);
                                }
                                break;
                            case "ListeningLanguageText":
                                if (obj != null)
                                {
                                    bindings.Update_ListeningLanguageText(obj.ListeningLanguageText, DATA_CHANGED);
                                }
                                break;
                            case "ListeningLanguageSubtitleText":
                                if (obj != null)
                                {
                                    bindings.Update_ListeningLanguageSubtitleText(obj.ListeningLanguageSubtitleText, DATA_CHANGED);
                                }
                                break;
                            case "StartSessionTitleText":
                                if (obj != null)
                                {
                                    bindings.Update_StartSessionTitleText(obj.StartSessionTitleText, DATA_CHANGED);
                                }
                                break;
                            case "StartSessionSubtitleText":
                                if (obj != null)
                                {
                                    bindings.Update_StartSessionSubtitleText(obj.StartSessionSubtitleText, DATA_CHANGED);
                                }
                                break;
                            case "FocusModeButtonText":
                                if (obj != null)
                                {
                                    bindings.Update_FocusModeButtonText(obj.FocusModeButtonText, DATA_CHANGED);
                                }
                                break;
                            case "FocusChromeVisibility":
                                if (obj != null)
                                {
                                    bindings.Update_FocusChromeVisibility(obj.FocusChromeVisibility, DATA_CHANGED);
                                }
                                break;
                            case "ErrorVisibility":
                                if (obj != null)
                                {
                                    bindings.Update_ErrorVisibility(obj.ErrorVisibility, DATA_CHANGED);
                                }
                                break;
                            case "FocusCardPadding":
                                if (obj != null)
                                {
                                    bindings.Update_FocusCardPadding(obj.FocusCardPadding, DATA_CHANGED);
                                }
                                break;
                            case "FocusTextPadding":
                                if (obj != null)
                                {
                                    bindings.Update_FocusTextPadding(obj.FocusTextPadding, DATA_CHANGED);
                                }
                                break;
                            case "TranslationPanelTitle":
                                if (obj != null)
                                {
                                    bindings.Update_TranslationPanelTitle(obj.TranslationPanelTitle, DATA_CHANGED);
                                }
                                break;
                            case "CanCopyTranslation":
                                if (obj != null)
                                {
                                    bindings.Update_CanCopyTranslation(obj.CanCopyTranslation, DATA_CHANGED);
                                }
                                break;
                            case "CopyToClipboardText":
                                if (obj != null)
                                {
                                    bindings.Update_CopyToClipboardText(obj.CopyToClipboardText, DATA_CHANGED);
                                }
                                break;
                            case "IsGeneratingDraft":
                                if (obj != null)
                                {
                                    bindings.Update_IsGeneratingDraft(obj.IsGeneratingDraft, DATA_CHANGED);
                                }
                                break;
                            case "DraftProgressVisibility":
                                if (obj != null)
                                {
                                    bindings.Update_DraftProgressVisibility(obj.DraftProgressVisibility, DATA_CHANGED);
                                }
                                break;
                            case "CanUseDraftActions":
                                if (obj != null)
                                {
                                    bindings.Update_CanUseDraftActions(obj.CanUseDraftActions, DATA_CHANGED);
                                }
                                break;
                            case "SummarizeText":
                                if (obj != null)
                                {
                                    bindings.Update_SummarizeText(obj.SummarizeText, DATA_CHANGED);
                                }
                                break;
                            case "LiveTranscriptTitle":
                                if (obj != null)
                                {
                                    bindings.Update_LiveTranscriptTitle(obj.LiveTranscriptTitle, DATA_CHANGED);
                                }
                                break;
                            case "CanCopyTranscript":
                                if (obj != null)
                                {
                                    bindings.Update_CanCopyTranscript(obj.CanCopyTranscript, DATA_CHANGED);
                                }
                                break;
                            case "ErrorText":
                                if (obj != null)
                                {
                                    bindings.Update_ErrorText(obj.ErrorText, DATA_CHANGED);
                                }
                                break;
                            case "PrimaryActionBackground":
                                if (obj != null)
                                {
                                    bindings.Update_PrimaryActionBackground(obj.PrimaryActionBackground, DATA_CHANGED);
                                }
                                break;
                            case "PrimaryActionForeground":
                                if (obj != null)
                                {
                                    bindings.Update_PrimaryActionForeground(obj.PrimaryActionForeground, DATA_CHANGED);
                                }
                                break;
                            case "CanToggleListening":
                                if (obj != null)
                                {
                                    bindings.Update_CanToggleListening(obj.CanToggleListening, DATA_CHANGED);
                                }
                                break;
                            case "MicrophoneButtonBackground":
                                if (obj != null)
                                {
                                    bindings.Update_MicrophoneButtonBackground(obj.MicrophoneButtonBackground, DATA_CHANGED);
                                }
                                break;
                            case "MicrophoneButtonBorderBrush":
                                if (obj != null)
                                {
                                    bindings.Update_MicrophoneButtonBorderBrush(obj.MicrophoneButtonBorderBrush, DATA_CHANGED);
                                }
                                break;
                            case "MicrophoneButtonForeground":
                                if (obj != null)
                                {
                                    bindings.Update_MicrophoneButtonForeground(obj.MicrophoneButtonForeground, DATA_CHANGED);
                                }
                                break;
                            case "CanChangeAudioSource":
                                if (obj != null)
                                {
                                    bindings.Update_CanChangeAudioSource(obj.CanChangeAudioSource, DATA_CHANGED);
                                }
                                break;
                            case "MicrophoneButtonVisibility":
                                if (obj != null)
                                {
                                    bindings.Update_MicrophoneButtonVisibility(obj.MicrophoneButtonVisibility, DATA_CHANGED);
                                }
                                break;
                            case "CanStartNewSession":
                                if (obj != null)
                                {
                                    bindings.Update_CanStartNewSession(obj.CanStartNewSession, DATA_CHANGED);
                                }
                                break;
                            case "NewSessionText":
                                if (obj != null)
                                {
                                    bindings.Update_NewSessionText(obj.NewSessionText, DATA_CHANGED);
                                }
                                break;
                            case "NewSessionButtonVisibility":
                                if (obj != null)
                                {
                                    bindings.Update_NewSessionButtonVisibility(obj.NewSessionButtonVisibility, DATA_CHANGED);
                                }
                                break;
                            case "CanToggleFocusMode":
                                if (obj != null)
                                {
                                    bindings.Update_CanToggleFocusMode(obj.CanToggleFocusMode, DATA_CHANGED);
                                }
                                break;
                            case "AudioSourceText":
                                if (obj != null)
                                {
                                    bindings.Update_AudioSourceText(obj.AudioSourceText, DATA_CHANGED);
                                }
                                break;
                            case "MicrophoneLevelOneBrush":
                                if (obj != null)
                                {
                                    bindings.Update_MicrophoneLevelOneBrush(obj.MicrophoneLevelOneBrush, DATA_CHANGED);
                                }
                                break;
                            case "MicrophoneLevelTwoBrush":
                                if (obj != null)
                                {
                                    bindings.Update_MicrophoneLevelTwoBrush(obj.MicrophoneLevelTwoBrush, DATA_CHANGED);
                                }
                                break;
                            case "MicrophoneLevelThreeBrush":
                                if (obj != null)
                                {
                                    bindings.Update_MicrophoneLevelThreeBrush(obj.MicrophoneLevelThreeBrush, DATA_CHANGED);
                                }
                                break;
                            case "PrimaryActionHoverColor":
                                if (obj != null)
                                {
                                    bindings.Update_PrimaryActionHoverColor(obj.PrimaryActionHoverColor, DATA_CHANGED);
                                }
                                break;
                            case "PrimaryActionPressedColor":
                                if (obj != null)
                                {
                                    bindings.Update_PrimaryActionPressedColor(obj.PrimaryActionPressedColor, DATA_CHANGED);
                                }
                                break;
                            case "PrimaryActionForegroundColor":
                                if (obj != null)
                                {
                                    bindings.Update_PrimaryActionForegroundColor(obj.PrimaryActionForegroundColor, DATA_CHANGED);
                                }
                                break;
                            case "SystemLevelOneBrush":
                                if (obj != null)
                                {
                                    bindings.Update_SystemLevelOneBrush(obj.SystemLevelOneBrush, DATA_CHANGED);
                                }
                                break;
                            case "SystemLevelTwoBrush":
                                if (obj != null)
                                {
                                    bindings.Update_SystemLevelTwoBrush(obj.SystemLevelTwoBrush, DATA_CHANGED);
                                }
                                break;
                            case "SystemLevelThreeBrush":
                                if (obj != null)
                                {
                                    bindings.Update_SystemLevelThreeBrush(obj.SystemLevelThreeBrush, DATA_CHANGED);
                                }
                                break;
                        }
                    }
                }
            }

            public void UpdateChildListeners_(global::Lorrevex.App.Pages.StartPage obj)
            {
                global::Lorrevex.App.Pages.StartPage.StartPage_obj1_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    if (bindings.dataRoot != null)
                    {
                        ((global::System.ComponentModel.INotifyPropertyChanged)bindings.dataRoot).PropertyChanged -= (this.PropertyChanged_);

                    }
                    if (obj != null)
                    {
                        bindings.dataRoot = obj;
                        ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += (this.PropertyChanged_);
                    }
                }
            }

            public void RegisterTwoWayListener_18(global::Microsoft.UI.Xaml.Controls.ToggleSwitch sourceObject)
            {
                // IsOnProperty
                sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.ToggleSwitch.IsOnProperty, (sender, prop) =>
                {
                    global::Lorrevex.App.Pages.StartPage.StartPage_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        bindings.UpdateTwoWay_18_IsOn();
                    }
                });
            }
        }
    }
}
