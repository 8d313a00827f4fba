namespace CommunityToolkit.Mvvm.ComponentModel.__Internals
{
    [global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.Obsolete("This type is not intended to be used directly by user code")]
    internal static class __KnownINotifyPropertyChangingArgs
    {
        /// <summary>The cached <see cref="global::System.ComponentModel.PropertyChangingEventArgs"/> instance for <see cref="global::Lorrevex.App.ViewModels.ShellViewModel.BrowserVisibility"/>.</summary>
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        [global::System.Obsolete("This field is not intended to be referenced directly by user code")]
        public static readonly global::System.ComponentModel.PropertyChangingEventArgs BrowserVisibility = new("BrowserVisibility");

        /// <summary>The cached <see cref="global::System.ComponentModel.PropertyChangingEventArgs"/> instance for <see cref="global::Lorrevex.App.ViewModels.ShellViewModel.ErrorText"/>.</summary>
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        [global::System.Obsolete("This field is not intended to be referenced directly by user code")]
        public static readonly global::System.ComponentModel.PropertyChangingEventArgs ErrorText = new("ErrorText");

        /// <summary>The cached <see cref="global::System.ComponentModel.PropertyChangingEventArgs"/> instance for <see cref="global::Lorrevex.App.ViewModels.ShellViewModel.IsBusy"/>.</summary>
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        [global::System.Obsolete("This field is not intended to be referenced directly by user code")]
        public static readonly global::System.ComponentModel.PropertyChangingEventArgs IsBusy = new("IsBusy");

        /// <summary>The cached <see cref="global::System.ComponentModel.PropertyChangingEventArgs"/> instance for <see cref="global::Lorrevex.App.ViewModels.ShellViewModel.IsAuthenticated"/>.</summary>
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        [global::System.Obsolete("This field is not intended to be referenced directly by user code")]
        public static readonly global::System.ComponentModel.PropertyChangingEventArgs IsAuthenticated = new("IsAuthenticated");

        /// <summary>The cached <see cref="global::System.ComponentModel.PropertyChangingEventArgs"/> instance for <see cref="global::Lorrevex.App.ViewModels.ShellViewModel.StatusText"/>.</summary>
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        [global::System.Obsolete("This field is not intended to be referenced directly by user code")]
        public static readonly global::System.ComponentModel.PropertyChangingEventArgs StatusText = new("StatusText");

        /// <summary>The cached <see cref="global::System.ComponentModel.PropertyChangingEventArgs"/> instance for <see cref="global::Lorrevex.App.ViewModels.ShellViewModel.AuthSummary"/>.</summary>
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        [global::System.Obsolete("This field is not intended to be referenced directly by user code")]
        public static readonly global::System.ComponentModel.PropertyChangingEventArgs AuthSummary = new("AuthSummary");
    }
}
