namespace Microsoft.Maui.Controls.Generated
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Maui.Controls.BindingSourceGen, Version=10.0.0.0, Culture=neutral, PublicKeyToken=null", "10.0.0.0")]
    internal static class GeneratedBindingInterceptors
    {
        private static bool ShouldUseSetter(Microsoft.Maui.Controls.BindingMode mode, Microsoft.Maui.Controls.BindableProperty bindableProperty)
            => mode == Microsoft.Maui.Controls.BindingMode.OneWayToSource ||
               mode == Microsoft.Maui.Controls.BindingMode.TwoWay ||
               (mode == Microsoft.Maui.Controls.BindingMode.Default &&
                (bindableProperty.DefaultBindingMode == Microsoft.Maui.Controls.BindingMode.OneWayToSource || bindableProperty.DefaultBindingMode == Microsoft.Maui.Controls.BindingMode.TwoWay));

        private static bool ShouldUseSetter(Microsoft.Maui.Controls.BindingMode mode)
            => mode == Microsoft.Maui.Controls.BindingMode.OneWayToSource ||
               mode == Microsoft.Maui.Controls.BindingMode.TwoWay ||
               mode == Microsoft.Maui.Controls.BindingMode.Default;
    }
}
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    internal class AutoInitialize
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", System.AppContext.BaseDirectory);
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
