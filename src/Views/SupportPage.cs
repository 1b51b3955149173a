/*
 * Builds parts of the SupportPage Avalonia control: a static entry runs either a replaceable hook
 * or a default population given a new root service provider, and a nested closure creates a
 * StackPanel with 16-unit spacing inside a context whose root object comes from the caller's
 * provider when one is given.
 */
namespace TalriRia.Views
{
    public partial class SupportPage : global::Avalonia.Controls.UserControl
    {
        private static void abz(global::TalriRia.Views.SupportPage page)
        {
            // When abv is set it takes over entirely, and the return skips the default path, so
            // only one of the two runs for a page.
            if (abv != null)
            {
                abv.Invoke(page);
                return;
            }
            // The default path gets a root service provider created with no parent, then the page.
            aby(global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), page);
        }
        private static partial class XamlClosure_15
        {
            public static object Build_1(global::System.IServiceProvider serviceProvider)
            {
                // The context is made first so the panel can be recorded as its intermediate root
                // before any property is set.
                var context = CreateContext(serviceProvider);
                context.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
                var panel = (global::Avalonia.Controls.StackPanel)context.IntermediateRoot;
                // Spacing is set between BeginInit and EndInit so it is applied as one
                // initialisation, and at Template priority a local value can override it.
                panel.BeginInit();
                panel.SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 16d, global::Avalonia.Data.BindingPriority.Template);
                panel.EndInit();
                return panel;
            }
            public static global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TalriRia.Views.SupportPage> CreateContext(global::System.IServiceProvider serviceProvider)
            {
                var context = new global::CompiledAvaloniaXaml.XamlIlContext.Context<global::TalriRia.Views.SupportPage>(serviceProvider, new object[] {global::CompiledAvaloniaXaml.qc.rc.Singleton}, "avares://TalriRia/Views/SupportPage.axaml");
                // A null provider, or one without IRootObjectProvider, leaves RootObject unset.
                if (serviceProvider != null)
                {
                    var serviceProvider1 = serviceProvider.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider));
                    if (serviceProvider1 != null)
                    {
                        serviceProvider1 = ((global::Avalonia.Markup.Xaml.IRootObjectProvider)serviceProvider1).RootObject;
                        // This cast throws if the root object is not a SupportPage.
                        context.RootObject = (global::TalriRia.Views.SupportPage)serviceProvider1;
                    }
                }
                return context;
            }
        }
    }
}
