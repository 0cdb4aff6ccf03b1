namespace MiroTia.App.MiroTia_App_Windows_XamlTypeInfo
{
    /// <summary>
    /// XamlMetaDataProvider.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2605")]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IXamlMetadataProvider")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.CaldeFenVtableClasses.MiroTia_App_MiroTia_App_Windows_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails))]

    public sealed class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private XamlTypeInfoProvider _provider;

        private XamlTypeInfoProvider Provider
        {
            get
            {
                if (_provider == null)
                {
                    _provider = new XamlTypeInfoProvider();
                }
                return _provider;
            }
        }

        /// <summary>
        /// Must use the Windows.Foundation.Metadata.DefaultOverload tag if parameter can be null.
        /// For WinUI languages, parameter cannot be null. In this case, we can place checks 
        /// into the function body to handle null cases.
        /// Typically other languages (such as C#) use the overload that omits the nullable parameters.
        /// See XamlControlsXamlMetaDataProvider.cs in Microsoft.UI.Xaml.Controls as an example.
        /// </summary>
        [global::Windows.Foundation.Metadata.DefaultOverload]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return Provider.GetXamlTypeByType(type);
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return Provider.GetXamlTypeByName(fullName);
        }

        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return new global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[0];
        }
    }
}
