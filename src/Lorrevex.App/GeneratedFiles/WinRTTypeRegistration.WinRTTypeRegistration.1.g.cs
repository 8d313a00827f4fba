namespace WinRT.Lorrevex_AppGenericHelpers
{
    internal static class GlobalVtableLookup
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }

        static System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] LookupVtableEntries(System.Type type)
        {
            switch (type.ToString())
            {
                case "System.Collections.Specialized.ReadOnlyList":
                case "System.Collections.Specialized.SingleItemReadOnlyList":
                    return new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
                    {
                        new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = ABI.System.Collections.IListMethods.IID,
                            Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr,
                        },
                        new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = ABI.System.Collections.IEnumerableMethods.IID,
                            Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr,
                        },

                    };
                case "Microsoft.Extensions.DependencyInjection.ServiceProvider":
                    return new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
                    {
                        new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = ABI.System.IServiceProviderMethods.IID,
                            Vtable = ABI.System.IServiceProviderMethods.AbiToProjectionVftablePtr,
                        },
                        new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = ABI.System.IDisposableMethods.IID,
                            Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr,
                        },

                    };
                case "NAudio.CoreAudioApi.WasapiCapture":
                case "NAudio.Wave.WasapiLoopbackCapture":
                    return new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
                    {
                        new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                        {
                            IID = ABI.System.IDisposableMethods.IID,
                            Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr,
                        },

                    };
            }

            return null;
        }

        static string LookupRuntimeClassName(System.Type type)
        {
            switch (type.ToString())
            {
                case "System.Collections.Specialized.ReadOnlyList":
                case "System.Collections.Specialized.SingleItemReadOnlyList":
                    return "Microsoft.UI.Xaml.Interop.IBindableVector";
                case "Microsoft.Extensions.DependencyInjection.ServiceProvider":
                    return "Microsoft.UI.Xaml.IXamlServiceProvider";
                case "NAudio.CoreAudioApi.WasapiCapture":
                case "NAudio.Wave.WasapiLoopbackCapture":
                    return "Windows.Foundation.IClosable";
            }

            return null;
        }
    }
}

namespace WinRT.Lorrevex_AppVtableClasses
{
    sealed class Lorrevex_App_Lorrevex_App_XamlTypeInfo_XamlUserTypeWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr,
                },

            };
        }
    }
}

namespace WinRT.Lorrevex_AppVtableClasses
{
    sealed class Lorrevex_App_Pages_SettingsPageWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr,
                },

            };
        }
    }
}

namespace WinRT.Lorrevex_AppVtableClasses
{
    sealed class Lorrevex_App_Pages_StartPageWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                    Vtable = ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.System.ComponentModel.INotifyPropertyChangedMethods.IID,
                    Vtable = ABI.System.ComponentModel.INotifyPropertyChangedMethods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr,
                },

            };
        }
    }
}

namespace WinRT.Lorrevex_AppVtableClasses
{
    sealed class Lorrevex_App_Auth_AuthWindowWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr,
                },

            };
        }
    }
}

namespace WinRT.Lorrevex_AppVtableClasses
{
    sealed class Lorrevex_App_ViewModels_ShellViewModelWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.System.ComponentModel.INotifyPropertyChangedMethods.IID,
                    Vtable = ABI.System.ComponentModel.INotifyPropertyChangedMethods.AbiToProjectionVftablePtr,
                },

            };
        }
    }
}

namespace WinRT.Lorrevex_AppVtableClasses
{
    sealed class Lorrevex_App_Lorrevex_App_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr,
                },

            };
        }
    }
}

namespace WinRT.Lorrevex_AppVtableClasses
{
    sealed class Lorrevex_App_AppWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr,
                },
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr,
                },

            };
        }
    }
}

namespace WinRT.Lorrevex_AppVtableClasses
{
    sealed class Lorrevex_App_Lorrevex_App_XamlTypeInfo_XamlMemberWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr,
                },

            };
        }
    }
}
