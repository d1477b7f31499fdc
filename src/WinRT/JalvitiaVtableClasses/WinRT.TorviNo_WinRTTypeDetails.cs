#pragma warning disable CS0105, CS1574, CS1591, CS8669

namespace WinRT.JalvitiaVtableClasses
{
    /// <see cref="global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnector"/>
    /// <see cref="global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProvider"/>
    /// <see cref="global::ABI.Microsoft.UI.Xaml.IApplicationOverrides"/>
    internal sealed class LordeLia_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        /// <summary>
        /// Lists the COM interfaces the App object exposes to native callers, each IID paired with
        /// its vtable, so WinRT can call the application overrides, the XAML metadata lookup and the
        /// component connector that wires App markup.
        /// </summary>
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // The IID and the vtable in each entry must come from the same Methods class, because
            // a mismatch would send native calls through the wrong slots.
            return [
                new()
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
                },
                new()
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
                new()
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            ];
        }
    }

    /// <see cref="global::ABI.System.IDisposable"/>
    internal sealed class LordeLia_Devices_WindowsDeviceBackendWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        /// <summary>
        /// Only IDisposable is listed, and WinRT sees it as IClosable, so native callers can close
        /// the device backend through this entry.
        /// </summary>
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return [
                new()
                {
                    IID = global::ABI.System.IDisposableMethods.IID,
                    Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr
                },
            ];
        }
    }

    /// <see cref="global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnector"/>
    internal sealed class LordeLia_MainWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        /// <summary>
        /// The main window lists only the component connector, the interface XAML loading calls to
        /// hook named elements and events to the window.
        /// </summary>
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return [
                new()
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            ];
        }
    }

    /// <see cref="global::ABI.Microsoft.UI.Xaml.Markup.IXamlType"/>
    internal sealed class LordeLia_Jalvitia_XamlTypeInfo_XamlUserTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        /// <summary>
        /// Exposes a user type's description through IXamlType, so the XAML runtime can ask about
        /// the type's name, members and how to create it.
        /// </summary>
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return [
                new()
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
                },
            ];
        }
    }

    /// <see cref="global::ABI.Microsoft.UI.Xaml.Markup.IXamlMember"/>
    internal sealed class LordeLia_Jalvitia_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        /// <summary>
        /// Exposes one member's description through IXamlMember, the interface XAML uses to read
        /// and set a property on an instance.
        /// </summary>
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return [
                new()
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
                },
            ];
        }
    }

    /// <see cref="global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProvider"/>
    internal sealed class LordeLia_Jalvitia_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        /// <summary>
        /// Exposes type lookup through IXamlMetadataProvider, which XAML queries by type or by
        /// name; the App class lists the same interface in its own entries.
        /// </summary>
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return [
                new()
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            ];
        }
    }
}
